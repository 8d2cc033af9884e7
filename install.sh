#!/usr/bin/env bash
# Installs Mono (to run the net48 program and its tests) and Xvfb from Debian's packages where missing.
set -euo pipefail
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v xauth >/dev/null; then
  sudo=$([ "$(id -u)" = 0 ] || echo sudo)
  $sudo apt-get update
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y mono-complete xvfb xauth
fi

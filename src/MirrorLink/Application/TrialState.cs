/*
 * Defines four trial states, declared in order: Unavailable, Available, Active, Expired.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace MirrorLink.Application;

internal enum TrialState { Unavailable, Available, Active, Expired }

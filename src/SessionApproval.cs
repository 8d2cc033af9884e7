/*
 * Immutable value carrying a mode byte, size bounds, an audio flag and an optional ticket.
 */
using System.Drawing;

readonly internal record struct SessionApproval(byte Mode, Size Minimum, Size Maximum, bool Audio = false, ReconnectTicket? Ticket = null);

/*
 * Keeps what a peer needs to reconnect: a random 16-byte room id held as hex and a 32-byte secret,
 * which pack into the fixed 48-byte layout that Parse and CopyTo share, plus the relay reconnect
 * URL. RecentPeer makes a ticket available for 20 minutes, timed on the monotonic tick counter.
 */
using System.Security.Cryptography;

namespace RemoteLesson;

internal sealed record ReconnectTicket(string Room, byte[] Secret) {
    public const int Bytes = 48;

    public static ReconnectTicket Create() => new(
        Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
        RandomNumberGenerator.GetBytes(32));

    public static ReconnectTicket Parse(ReadOnlySpan<byte> data) => new(
        Convert.ToHexString(data[..16]),
        data[16..].ToArray());

    /// <summary>
    /// data must hold at least Bytes bytes; the room's 32 hex characters decode back into the first
    /// 16 bytes, and the secret fills the remaining 32.
    /// </summary>
    public void CopyTo(Span<byte> data) {
        Convert.FromHexString(Room).CopyTo(data);
        Secret.CopyTo(data[16..]);
    }

    public static string Address(string relay) {
        UriBuilder builder = new(relay);
        builder.Path = builder.Path.TrimEnd('/') + "/reconnect";
        builder.Query = SessionCode.Options;
        return builder.Uri.AbsoluteUri;
    }
}

internal sealed record RecentPeer(ReconnectTicket Ticket) {
    /// <summary>
    /// Fixed when the record is built, so Remaining counts down from 20:00 and clamps at zero.
    /// </summary>
    private readonly long expires = Environment.TickCount64 + (long)TimeSpan.FromMinutes(20).TotalMilliseconds;

    public TimeSpan Remaining => TimeSpan.FromMilliseconds(Math.Max(0, expires - Environment.TickCount64));
    public bool IsAvailable => Remaining > TimeSpan.Zero;
}

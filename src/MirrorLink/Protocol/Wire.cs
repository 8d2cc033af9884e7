/*
 * Carries a remote screen session between a host and a guest. Connect opens a WebSocket to a
 * relay, sends a one-line text command and checks a one-byte reply. OpenTls then runs a TLS 1.2
 * DHE-PSK handshake over that stream, keyed by a shared secret, in which the PSK identity also
 * tells each side whether the peer offers audio. The peers then exchange an approval packet,
 * followed by records that each start with a little-endian int32 tag: a positive tag is an image
 * length, -1 a command result, -2 an audio packet and -3 an empty audio marker. WebSocketStream
 * and SessionStream adapt the socket and the TLS stream to Stream.
 */
using System.Buffers.Binary;
using System.Drawing;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Security;

namespace MirrorLink.Protocol;

internal static class Wire
{
    public const int PointerStatePresent = 0x100;
    /// <summary>
    /// PSK identity, and host hint, that marks a peer as audio-capable; the plain identity
    /// "RemoteLesson" means no audio.
    /// </summary>
    private static ReadOnlySpan<byte> AudioIdentity => "RemoteLesson-extras-v1"u8;
    /// <summary>
    /// Upper bound on one image, 3,145,728 bytes; SendFrame refuses larger images and ReadFrame
    /// rejects larger length tags, so a bad header cannot force a huge allocation.
    /// </summary>
    public const int MaxImage = 3 * 1024 * 1024;
    /// <summary>
    /// One audio packet after tag -2: 10 ms of 48 kHz 16-bit stereo PCM.
    /// </summary>
    public const int AudioBytes = 1920;
    public const byte IncreaseResolution = 15;
    public const byte DecreaseResolution = 16;
    /// <summary>
    /// Layout: mode byte, then minimum width and height and maximum width and height as
    /// little-endian uint16 at offsets 1, 3, 5 and 7. ReadApproval must be told the same layout,
    /// because nothing in the packet says which one was sent.
    /// </summary>
    public static Task WriteApproval(Stream stream, byte mode, Size minimum, Size maximum, CancellationToken token, bool includesExtras = false, bool audio = false, ReconnectTicket? reconnect = null)
    {
        // Size is 9 bytes without extras, 10 with extras and no ticket, and 10 plus
        // ReconnectTicket.Bytes with a ticket.
        var packet = new byte[includesExtras ? 10 + (reconnect == null ? 0 : ReconnectTicket.Bytes) : 9];
        if (includesExtras)
        {
            // Flags byte: bit 0 means audio, bit 1 means a reconnect ticket follows from offset
            // 10.
            packet[9] = (byte)((audio ? 1 : 0) | (reconnect == null ? 0 : 2));
            reconnect?.CopyTo(packet.AsSpan(10));
        }
        packet[0] = mode;
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(1), (ushort)minimum.Width);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(3), (ushort)minimum.Height);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(5), (ushort)maximum.Width);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(7), (ushort)maximum.Height);
        return stream.WriteAsync(packet, token).AsTask();
    }
    /// <summary>
    /// Reads 10 bytes with extras, 9 with resolution only, or 1 with neither; includesExtras wins
    /// when both are set. The mode byte must be 1 or 2, otherwise it throws.
    /// </summary>
    public static async Task<SessionApproval> ReadApproval(Stream stream, bool includesResolution, CancellationToken token, bool includesExtras = false)
    {
        var packet = new byte[includesExtras ? 10 : includesResolution ? 9 : 1];
        await stream.ReadExactlyAsync(packet, token);
        if (packet[0] is not 1 and not 2) throw new IOException("Invalid approval / إذن المشاركة غير صحيح");
        // Mode-only layout: limits come back as Size.Empty, with audio off and no ticket.
        if (!includesResolution && !includesExtras) return new(packet[0], Size.Empty, Size.Empty, false, null);
        var minimum = new Size(BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(1)), BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(3)));
        var maximum = new Size(BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(5)), BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(7)));
        // Each axis must satisfy 1 ≤ minimum ≤ maximum, and maximum is capped at 3840×2400; e.g.
        // min 640×480 with max 1920×1080 passes, while max 4096×2160 throws.
        if (minimum.Width < 1 || minimum.Height < 1 || maximum.Width < minimum.Width || maximum.Height < minimum.Height || maximum.Width > 3840 || maximum.Height > 2400)
            throw new IOException("Invalid resolution limits");
        var flags = includesExtras ? packet[9] : (byte)0;
        ReconnectTicket? reconnect = null;
        // The ticket bytes sit after the fixed packet, so they are read separately, only once bit
        // 1 shows they exist.
        if ((flags & 2) != 0)
        {
            var ticket = new byte[ReconnectTicket.Bytes];
            await stream.ReadExactlyAsync(ticket, token);
            reconnect = ReconnectTicket.Parse(ticket);
        }
        // Bit 0 of the flags carries the host's audio choice.
        return new(packet[0], minimum, maximum, (flags & 1) != 0, reconnect);
    }
    /// <summary>
    /// Allows wss to any host but plain ws only to a loopback address. It sends the command as one
    /// ASCII line and, except for CHECK commands, reads one status byte: HOSTCODE, HOST and
    /// PRESENCE commands expect 'W', all others 'G'.
    /// </summary>
    public static async Task<Stream> Connect(string address, string command, CancellationToken token)
    {
        var uri = new Uri(address); if (uri.Scheme != "wss" && (uri.Scheme != "ws" || !uri.IsLoopback)) throw new FormatException("Invalid relay URL");
        // A 20-second keep-alive interval for the relay socket.
        var socket = new ClientWebSocket(); socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        var connection = new WebSocketStream(socket);
        try
        {
            // The 12-second deadline, linked to the caller's token, covers connect, command and
            // reply only; it is disposed on return, so later traffic has no deadline.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(TimeSpan.FromSeconds(12));
            await socket.ConnectAsync(uri, deadline.Token);
            await connection.WriteAsync(Encoding.ASCII.GetBytes(command + "\n"), deadline.Token);
            // CHECK commands get no status byte read here.
            if (!command.StartsWith("CHECK ", StringComparison.Ordinal))
            {
                var create = command == "HOSTCODE" || command.StartsWith("HOST ", StringComparison.Ordinal) || command.StartsWith("PRESENCE ", StringComparison.Ordinal);
                await Expect(connection, create ? (byte)'W' : (byte)'G', deadline.Token);
            }
            // On any failure the catch below disposes the socket before rethrowing, so no
            // half-open connection leaks.
            return connection;
        }
        catch { connection.Dispose(); throw; }
    }

    public static async Task<SessionStream> OpenTls(Stream connection, byte[] secret, bool host, CancellationToken token, bool supportsAudio = false)
    {
        // The BouncyCastle handshake blocks and takes no token, so cancelling disposes the
        // underlying connection to break it out; the registration is removed when this method
        // returns.
        using var registration = token.Register(connection.Dispose);
        return await Task.Run(() =>
        {
            var random = new SecureRandom();
            if (host)
            {
                // The host acts as TLS server and the guest as client, both using the secret as
                // the PSK.
                var server = new TlsServerProtocol(connection, random);
                var identity = new LessonIdentity(secret, supportsAudio);
                server.Accept(new LessonServer(identity));
                // PeerSupportsAudio is read after Accept returns, by which point GetPsk has seen
                // the guest's identity.
                return new SessionStream(server.Stream, identity.PeerSupportsAudio);
            }
            var client = new TlsClientProtocol(connection, random);
            var peer = new LessonGuestIdentity(secret, supportsAudio);
            client.Connect(new LessonClient(peer));
            // Here the flag was set by NotifyIdentityHint during Connect, or left false if the
            // host sent no hint.
            return new SessionStream(client.Stream, peer.PeerSupportsAudio);
        }, token);
    }

    /// <summary>
    /// Server side: the hint advertises audio with AudioIdentity, or is empty otherwise. GetPsk
    /// accepts either known identity; any other identity gets null and no key.
    /// </summary>
    private sealed class LessonIdentity(byte[] secret, bool supportsAudio) : TlsPskIdentityManager
    {
        public bool PeerSupportsAudio { get; private set; }
        public byte[]? GetHint() => supportsAudio ? AudioIdentity.ToArray() : [];
        public byte[]? GetPsk(byte[] identity)
        {
            // Audio is agreed only when the host supports it and the guest answered with
            // AudioIdentity.
            PeerSupportsAudio = supportsAudio && ((ReadOnlySpan<byte>)identity).SequenceEqual(AudioIdentity);
            // Hands out a copy, so the stored secret stays unchanged whatever the TLS code does
            // with the array.
            return (PeerSupportsAudio || ((ReadOnlySpan<byte>)identity).SequenceEqual("RemoteLesson"u8)) ? (byte[])secret.Clone() : null;
        }
    }

    /// <summary>
    /// Client side: it answers with AudioIdentity only if it supports audio and the host's hint was
    /// AudioIdentity, otherwise with the plain identity; with no hint, audio stays off.
    /// </summary>
    private sealed class LessonGuestIdentity(byte[] secret, bool supportsAudio) : TlsPskIdentity
    {
        public bool PeerSupportsAudio { get; private set; }
        public void SkipIdentityHint() { }
        public void NotifyIdentityHint(byte[] hint) => PeerSupportsAudio = supportsAudio && ((ReadOnlySpan<byte>)hint).SequenceEqual(AudioIdentity);
        public byte[]? GetPskIdentity() => PeerSupportsAudio ? AudioIdentity.ToArray() : "RemoteLesson"u8.ToArray();
        public byte[] GetPsk() => (byte[])secret.Clone();
    }
    /// <summary>
    /// Reads one status byte: 'R' (too many attempts) and 'E' (code unavailable) get their own
    /// messages, and any other mismatch is a general decline.
    /// </summary>
    public static async Task Expect(Stream stream, byte expected, CancellationToken token)
    {
        var value = new byte[1]; await stream.ReadExactlyAsync(value, token);
        if (value[0] == (byte)'R') throw new IOException("محاولات كثيرة. انتظر دقيقة وحاول مرة أخرى. | Too many attempts. Try again in a minute.");
        if (value[0] == (byte)'E') throw new IOException("الكود غير متاح أو انتهت صلاحيته | Code is unavailable or expired");
        if (value[0] != expected) throw new IOException("Session declined or unavailable / الجلسة مرفوضة أو غير متاحة");
    }
    /// <summary>
    /// Writes a 4-byte little-endian length and then the image in a single write; e.g. a 1000-byte
    /// image goes out as 1004 bytes starting E8 03 00 00.
    /// </summary>
    public static async Task SendFrame(Stream stream, byte[] image, CancellationToken token)
    {
        if (image.Length > MaxImage) throw new IOException("Frame exceeds limit");
        var payload = new byte[4 + image.Length]; BinaryPrimitives.WriteInt32LittleEndian(payload, image.Length); image.CopyTo(payload, 4);
        await stream.WriteAsync(payload, token);
    }
    public static async Task SendCommandResult(Stream stream, int request, bool success, CancellationToken token)
    {
        // Record: tag -1, the request id as int32 and a success byte, 9 bytes in all; ReadFrame
        // reads the 5 bytes that follow the tag.
        var payload = new byte[9]; BinaryPrimitives.WriteInt32LittleEndian(payload, -1); BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(4), request); payload[8] = success ? (byte)1 : (byte)0;
        await stream.WriteAsync(payload, token);
    }
    public static Task SendAudio(Stream stream, byte[]? samples, CancellationToken token)
    {
        // The reader consumes exactly AudioBytes after tag -2, so samples must be that length.
        // Null sends the bare -3 tag.
        var payload = new byte[4 + (samples?.Length ?? 0)];
        // Tag -2 carries samples; tag -3 is sent alone.
        BinaryPrimitives.WriteInt32LittleEndian(payload, samples == null ? -3 : -2);
        samples?.CopyTo(payload, 4);
        return stream.WriteAsync(payload, token).AsTask();
    }
    /// <summary>
    /// Wraps the TLS stream together with the negotiated audio flag. The async overloads move the
    /// blocking inner Read and Write onto the thread pool, so a read and a write can be pending at
    /// once.
    /// </summary>
    public sealed class SessionStream(Stream inner, bool supportsAudio) : Stream
    {
        public bool SupportsAudio { get; } = supportsAudio;
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
        /// <summary>
        /// The token only stops the task before it starts; a Read already blocked on the inner
        /// stream is not interrupted by it.
        /// </summary>
        public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default) => new(Task.Run(() => inner.Read(buffer.Span), token));
        public ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken token = default) => new(Task.Run(() => inner.Write(buffer.Span), token));
        /// <summary>
        /// Without these, net48's BeginRead/BeginWrite make a write wait for a pending read.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token) => ReadAsync(buffer.AsMemory(offset, count), token).AsTask();
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token) => WriteAsync(buffer.AsMemory(offset, count), token).AsTask();
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Teardown can hit a socket the relay already dropped; those three exception kinds
                // are swallowed so Dispose does not throw.
                try { inner.Dispose(); }
                catch (Exception exception) when (exception is IOException or ObjectDisposedException or WebSocketException) { }
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Both ends pin TLS 1.2 and the single DHE-PSK AES-128-GCM suite, so the only version and
    /// suite they can agree on are these.
    /// </summary>
    private sealed class LessonClient(TlsPskIdentity identity) : PskTlsClient(identity)
    {
        public override ProtocolVersion ClientVersion => ProtocolVersion.TLSv12;
        public override ProtocolVersion MinimumVersion => ProtocolVersion.TLSv12;
        public override int[] GetCipherSuites() => [CipherSuite.TLS_DHE_PSK_WITH_AES_128_GCM_SHA256];
    }
    /// <summary>
    /// Same version and suite limits as LessonClient, seen from the server side.
    /// </summary>
    private sealed class LessonServer(TlsPskIdentityManager identity) : PskTlsServer(identity)
    {
        protected override ProtocolVersion MinimumVersion => ProtocolVersion.TLSv12;
        protected override ProtocolVersion MaximumVersion => ProtocolVersion.TLSv12;
        protected override int[] GetCipherSuites() => [CipherSuite.TLS_DHE_PSK_WITH_AES_128_GCM_SHA256];
    }
    /// <summary>
    /// Consumes tagged records until it reaches an image. -1 reads 5 bytes and calls
    /// commandResult(request, success), -2 reads AudioBytes and calls audio, and -3 calls audio
    /// with null. A negative tag is handled only when its callback is supplied; otherwise it
    /// reaches the length check and throws.
    /// </summary>
    public static async Task<byte[]> ReadFrame(Stream stream, CancellationToken token, Action<int, bool>? commandResult = null, Action<byte[]>? audio = null)
    {
        var header = new byte[4];
        int length;
        while (true)
        {
            await stream.ReadExactlyAsync(header, token);
            length = BinaryPrimitives.ReadInt32LittleEndian(header);
            if (length == -1 && commandResult != null)
            {
                var result = new byte[5]; await stream.ReadExactlyAsync(result, token);
                commandResult(BinaryPrimitives.ReadInt32LittleEndian(result), result[4] == 1);
                continue;
            }
            if (audio != null && length == -2)
            {
                var packet = new byte[AudioBytes]; await stream.ReadExactlyAsync(packet, token); audio(packet); continue;
            }
            if (audio != null && length == -3) { audio(null!); continue; }
            break;
        }
        // Valid image lengths are 1 to MaxImage; e.g. 0, or -2 with no audio callback, throws
        // "Invalid frame".
        if (length is < 1 or > MaxImage) throw new IOException("Invalid frame");
        var image = new byte[length]; await stream.ReadExactlyAsync(image, token); return image;
    }
    /// <summary>
    /// Presents a client WebSocket as a byte stream. Each write is one complete binary message,
    /// while a read returns whatever part of a message fits the buffer, so message boundaries are
    /// not kept.
    /// </summary>
    private sealed class WebSocketStream(ClientWebSocket socket) : Stream
    {
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Flush() { }
        public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default)
        {
            // An empty buffer returns 0 at once; otherwise 0 means only a Close frame, which
            // stream readers treat as end of stream.
            if (buffer.IsEmpty) return 0;
            ValueWebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) return 0;
                if (result.MessageType != WebSocketMessageType.Binary) throw new IOException("Expected binary WebSocket data");
            } while (result.Count == 0);
            return result.Count;
        }
        public ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken token = default) => socket.SendAsync(buffer, WebSocketMessageType.Binary, true, token);
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token) => ReadAsync(buffer.AsMemory(offset, count), token).AsTask();
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token) => WriteAsync(buffer.AsMemory(offset, count), token).AsTask();
        /// <summary>
        /// Synchronous Read and Write block the calling thread on the async receive and send.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        /// <summary>
        /// Disposing the stream disposes the socket, which ends any pending receive.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) socket.Dispose(); base.Dispose(disposing); }
    }
}

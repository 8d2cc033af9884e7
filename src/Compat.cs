// The newer framework members that the program calls and that neither net48 nor the Polyfill
// package supplies, each with only what the files use.
using System.Diagnostics;
using System.Globalization;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

static class FrameworkExtensions
{
    extension(Environment)
    {
        /// <summary>Milliseconds from a monotonic clock.</summary>
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
    }

    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(WebSocket socket)
    {
        public async ValueTask<ValueWebSocketReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken token)
        {
            if (MemoryMarshal.TryGetArray<byte>(buffer, out var segment))
            {
                var direct = await socket.ReceiveAsync(segment, token).ConfigureAwait(false);
                return new(direct.Count, direct.MessageType, direct.EndOfMessage);
            }
            var copy = new byte[buffer.Length];
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(copy), token).ConfigureAwait(false);
            copy.AsSpan(0, result.Count).CopyTo(buffer.Span);
            return new(result.Count, result.MessageType, result.EndOfMessage);
        }

        public ValueTask SendAsync(ReadOnlyMemory<byte> buffer, WebSocketMessageType type, bool endOfMessage, CancellationToken token)
        {
            var segment = MemoryMarshal.TryGetArray(buffer, out var array) ? array : new ArraySegment<byte>(buffer.ToArray());
            return new(socket.SendAsync(segment, type, endOfMessage, token));
        }
    }
}

namespace System
{
    readonly struct DateOnly(DateTime date)
    {
        private readonly DateTime date = date.Date;

        public static DateOnly FromDateTime(DateTime dateTime) => new(dateTime);

        public static bool TryParseExact(string text, string format, IFormatProvider provider, DateTimeStyles style, out DateOnly result)
        {
            var parsed = DateTime.TryParseExact(text, format, provider, style, out var value);
            result = new(value);
            return parsed;
        }

        public static bool operator >=(DateOnly left, DateOnly right) => left.date >= right.date;
        public static bool operator <=(DateOnly left, DateOnly right) => left.date <= right.date;
    }
}

namespace System.Net.WebSockets
{
    readonly struct ValueWebSocketReceiveResult(int count, WebSocketMessageType messageType, bool endOfMessage)
    {
        public int Count { get; } = count;
        public WebSocketMessageType MessageType { get; } = messageType;
        public bool EndOfMessage { get; } = endOfMessage;
    }
}

namespace System.Security.Cryptography
{
    static class HKDF
    {
        /// <summary>RFC 5869 extract and expand; only SHA-256 is used.</summary>
        public static byte[] DeriveKey(HashAlgorithmName hashAlgorithmName, byte[] ikm, int outputLength, byte[]? salt, byte[]? info)
        {
            if (hashAlgorithmName != HashAlgorithmName.SHA256) throw new ArgumentOutOfRangeException(nameof(hashAlgorithmName));
            var generator = new HkdfBytesGenerator(new Sha256Digest());
            generator.Init(new HkdfParameters(ikm, salt, info));
            var output = new byte[outputLength];
            generator.GenerateBytes(output, 0, outputLength);
            return output;
        }
    }
}

/*
 * Turns a six-digit session code into a shared TLS key. The code, typed or assigned by the relay,
 * is normalized to ASCII digits and used as the password of a three-round J-PAKE exchange over the
 * raw stream, so both ends derive the same key only if they hold the same code. HKDF-SHA256
 * stretches that key into a 32-byte secret for Wire.OpenTls, and the secret is wiped afterwards.
 * Write and Read carry every exchanged value as a length-prefixed signed integer.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement.JPake;
using Org.BouncyCastle.Math;

namespace RemoteLesson;

internal static class SessionCode {
    public const int Length = 6;
    public const string Options = "clicks=2&minimize=1&sharingWindow=1&confirm=1&clickReply=1&keyReply=1";

    public static string Address(string relay) {
        UriBuilder builder = new(relay);
        builder.Path = builder.Path.TrimEnd('/') + "/code";
        builder.Query = Options;
        return builder.Uri.AbsoluteUri;
    }

    /// <summary>
    /// Any Unicode decimal digit is accepted, so Arabic-Indic ١٢٣٤٥٦ becomes "123456". Surrounding
    /// whitespace is trimmed first, and a wrong length or any non-digit gives null.
    /// </summary>
    public static string? Normalize(string input) {
        string value = input.Trim();
        if (value.Length != Length) return null;
        char[] digits = new char[Length];
        for (int i = 0; i < digits.Length; i++) {
            int digit = CharUnicodeInfo.GetDecimalDigitValue(value[i]);
            if (digit < 0) return null;
            digits[i] = (char)('0' + digit);
        }
        return new string(digits);
    }
    public static async Task<string> ReadAssignment(Stream stream, CancellationToken token) {
        byte[] payload = new byte[Length];
        await stream.ReadExactlyAsync(payload, token);
        return Normalize(Encoding.ASCII.GetString(payload)) ?? throw new IOException("تعذر قراءة كود الجلسة | Invalid session code from relay");
    }

    public static async Task<Wire.SessionStream> OpenSecureSession(
        Stream stream, string code, bool host, CancellationToken token, bool supportsAudio = true) {
        // Task.Run moves the synchronous big-number work in the J-PAKE calls off the caller's
        // context. The finally wipes the secret whether TLS setup succeeds or throws.
        byte[] secret = await Task.Run(() => Exchange(stream, code, host, token), token);
        try { return await Wire.OpenTls(stream, secret, host, token, supportsAudio); }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }

    private static async Task<byte[]> Exchange(Stream stream, string code, bool host, CancellationToken token) {
        // The remote identity is never sent. Each side supplies the opposite role name itself when
        // it rebuilds the payloads it receives.
        string me = host ? "RemoteLesson-host-v1" : "RemoteLesson-guest-v1";
        string remote = host ? "RemoteLesson-guest-v1" : "RemoteLesson-host-v1";
        char[] password = code.ToCharArray(); var participant = new JPakeParticipant(me, password); Array.Clear(password);
        try {
            var round1 = participant.CreateRound1PayloadToSend();
            BigInteger[] p1 = round1.KnowledgeProofForX1, p2 = round1.KnowledgeProofForX2;
            // Wire order is Gx1, Gx2, then the two proof values for x1 and the two for x2. The
            // reader, Read below, unpacks them in that order.
            await Write(stream, token, round1.Gx1, round1.Gx2, p1[0], p1[1],
                p2[0], p2[1]);
            // Six values of at most 385 bytes each, read in the order the other side wrote them.
            BigInteger[] r1 = await Read(stream, 6, 385, token);
            participant.ValidateRound1PayloadReceived(new(remote,
                r1[0], r1[1], new[] { r1[2], r1[3] }, new[] { r1[4], r1[5] }));
            var round2 = participant.CreateRound2PayloadToSend();
            var proof = round2.KnowledgeProofForX2s;
            await Write(stream, token, round2.A, proof[0], proof[1]);
            BigInteger[] r2 = await Read(stream, 3, 385, token);
            participant.ValidateRound2PayloadReceived(new(remote, r2[0], new[] { r2[1], r2[2] }));
            BigInteger key = participant.CalculateKeyingMaterial();
            var round3 = participant.CreateRound3PayloadToSend(key);
            await Write(stream, token, round3.MacTag);
            // Round three exchanges the key-confirmation MAC. If the two sides used different
            // codes, their keys differ and validation fails here.
            BigInteger[] r3 = await Read(stream, 1, 33, token);
            participant.ValidateRound3PayloadReceived(new(remote, r3[0]), key);
            byte[] shared = key.ToByteArrayUnsigned();
            try { return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, null, "Remote Lesson code v1 TLS PSK"u8.ToArray()); }
            finally { CryptographicOperations.ZeroMemory(shared); }
        } catch (CryptoException ex) {
            throw new IOException("تعذر التحقق من كود الجلسة | Could not verify session code", ex);
        }
    }

    /// <summary>
    /// All values go out in one WriteAsync. Each is a little-endian ushort length followed by the
    /// value's signed big-endian bytes, so 255 is sent as 02 00 00 FF, with a leading sign byte.
    /// </summary>
    private static async Task Write(Stream stream, CancellationToken token, params BigInteger[] values) {
        using var packet = new MemoryStream();
        using (var writer = new BinaryWriter(packet, Encoding.UTF8, true))
            foreach (BigInteger value in values) {
                byte[] bytes = value.ToByteArray();
                writer.Write((ushort)bytes.Length); writer.Write(bytes);
            }
        await stream.WriteAsync(packet.ToArray(), token);
    }

    private static async Task<BigInteger[]> Read(Stream stream, int count, int maxBytes, CancellationToken token) {
        BigInteger[] values = new BigInteger[count];
        byte[] header = new byte[2];
        for (int i = 0; i < values.Length; i++) {
            await stream.ReadExactlyAsync(header, token);
            int length = BinaryPrimitives.ReadUInt16LittleEndian(header);
            // Zero or oversized lengths are rejected before the buffer is allocated, which caps
            // how much a peer can make this read.
            if (length < 1 || length > maxBytes) throw new IOException("Invalid session key exchange");
            byte[] bytes = new byte[length]; await stream.ReadExactlyAsync(bytes, token);
            var value = new BigInteger(bytes);
            // The sign is checked only when several values are read, as in rounds one and two. The
            // single round-three tag is not checked.
            if (count > 1 && value.SignValue < 0) throw new IOException("Invalid session key exchange");
            values[i] = value;
        }
        return values;
    }
}

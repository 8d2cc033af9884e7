/*
 * Runs a Windows Forms window, or, when started with a test mode, a result path and an endpoint,
 * runs a transport check through a relay and writes PASS or the exception text to the result file.
 * The check opens a host and a client connection and pairs them by room or by numeric code. It
 * runs both secure handshakes at once, then exchanges approval, a JPEG frame, an input packet and,
 * in code mode, audio. Code mode also checks the capture resolution steps, that a code cannot be
 * reused, and that mismatched codes fail both handshakes.
 */
using System.Drawing;
using System.Drawing.Imaging;

static class Program {
    [STAThread]
    static void Main(string[] args) {
        // The list pattern matches exactly three arguments, so any other count falls through to
        // the window.
        if (args is [var mode, var result, var encoded] && (mode == "--test" || mode == "--test-code")) {
            try {
                TransportTest(encoded, mode == "--test-code").GetAwaiter().GetResult();
                File.WriteAllText(result, mode == "--test-code" ? "PASS: numeric code, single use, J-PAKE, approval, audio, reconnect ticket, JPEG, input and resolution steps" : "PASS: legacy relay, TLS-PSK, approval, JPEG and bidirectional input packet");
            } catch (Exception error) {
                File.WriteAllText(result, error.ToString());
                // A nonzero exit code lets the caller detect failure, while the result file
                // carries the full exception text.
                Environment.ExitCode = 1;
            }
            return;
        }
        ApplicationConfiguration.Initialize();
        Application.Run(new MainWindow());
    }

    static async Task TransportTest(string endpoint, bool useCode) {
        // Every step shares this one 30-second token, so a stalled read or handshake is cancelled
        // instead of hanging the test.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var token = deadline.Token;
        // The invitation goes through ToString and Parse, so its text format is tested too; the
        // room is 16 random bytes as hex and the secret is 32 random bytes.
        var invite = Invitation.Parse(new Invitation(endpoint, Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)), System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToString());
        using var host = await Wire.Connect(invite.Server, useCode ? "HOSTCODE" : "HOST " + invite.Room, token);
        var code = useCode ? await SessionCode.ReadAssignment(host, token) : null;
        using var client = await Wire.Connect(invite.Server, code is null ? "JOIN " + invite.Room : "JOINCODE " + code, token);
        // The host connection waits for a 'G' byte before either side starts its handshake.
        await Wire.Expect(host, (byte)'G', token);
        var hostHandshake = code is null ? Wire.OpenTls(host, invite.Secret, true, token, false) : SessionCode.OpenSecureSession(host, code, true, token, true);
        var clientHandshake = code is null ? Wire.OpenTls(client, invite.Secret, false, token, false) : SessionCode.OpenSecureSession(client, code, false, token, true);
        // Both handshakes run in this one process and each needs the other's messages, so awaiting
        // one alone would stall.
        await Task.WhenAll(hostHandshake, clientHandshake);
        using var hostTls = await hostHandshake;
        using var viewerTls = await clientHandshake;
        byte[]? expectedAudio = null;
        if (code is null) {
            // In legacy mode the host writes a single byte 1, which the viewer must read as mode 1
            // with no maximum size.
            await hostTls.WriteAsync(new byte[] { 1 }, token);
            var legacyApproval = await Wire.ReadApproval(viewerTls, false, token, false);
            if (legacyApproval.Mode != 1 || !legacyApproval.Maximum.IsEmpty) throw new InvalidDataException("Legacy approval mismatch");
        } else {
            var resolution = new CaptureResolution(new Size(1920, 1080));
            var baseline = resolution.Current;
            resolution.Change(1);
            // Starting from 1920 by 1080, one +1 step is expected to give 1720 by 968, and one -1
            // step from baseline a width of 1480 with a height within half a pixel of 832.5.
            if (resolution.Current != new Size(1720, 968)) throw new InvalidDataException("Resolution did not increase in one step");
            resolution.Change(-1);
            if (resolution.Current != baseline) throw new InvalidDataException("Resolution did not return to baseline");
            resolution.Change(-1);
            if (resolution.Current.Width != 1480 || Math.Abs(resolution.Current.Height - 832.5) > 0.5) throw new InvalidDataException("Resolution did not decrease below baseline");
            // Forty steps in either direction are enough to reach the clamp limits. The maximum
            // must equal the 1920 by 1080 screen.
            for (var step = 0; step < 40; step++) resolution.Change(-1);
            if (resolution.Current != resolution.Minimum) throw new InvalidDataException("Minimum resolution was not enforced");
            for (var step = 0; step < 40; step++) resolution.Change(1);
            if (resolution.Current != resolution.Maximum || resolution.Maximum != new Size(1920, 1080)) throw new InvalidDataException("Maximum resolution was not enforced");
            if (!hostTls.SupportsAudio || !viewerTls.SupportsAudio) throw new InvalidDataException("Audio and reconnect negotiation failed");
            // The read starts before any approval is written, and after 100 ms it must still be
            // pending, which shows the viewer gets nothing before approval.
            var awaitingApproval = Wire.ReadApproval(viewerTls, true, token, true);
            await Task.Delay(100, token);
            if (awaitingApproval.IsCompleted) throw new InvalidDataException("Peer received data before approval");
            var reconnect = ReconnectTicket.Create();
            await Wire.WriteApproval(hostTls, 1, resolution.Minimum, resolution.Maximum, token, true, true, reconnect);
            var approval = await awaitingApproval;
            if (approval.Mode != 1 || approval.Minimum != resolution.Minimum || approval.Maximum != resolution.Maximum || !approval.Audio || approval.Ticket?.Room != reconnect.Room || !approval.Ticket.Secret.AsSpan().SequenceEqual(reconnect.Secret)) throw new InvalidDataException("Approval, audio, or reconnect data mismatch");
            expectedAudio = System.Security.Cryptography.RandomNumberGenerator.GetBytes(Wire.AudioBytes);
            try {
                // Joining again with a used code must throw an IOException whose message says
                // unavailable or expired; any other exception propagates and fails the test.
                using var repeated = await Wire.Connect(endpoint, "JOINCODE " + code, token);
                throw new InvalidDataException("Code was reused");
            } catch (IOException error) when (error.Message.Contains("unavailable or expired", StringComparison.Ordinal)) {}
        }
        using var bitmap = new Bitmap(320, 180);
        using var buffer = new MemoryStream();
        bitmap.Save(buffer, ImageFormat.Jpeg);
        var frame = buffer.ToArray();
        var receivedInput = new byte[9];
        var sentInput = new byte[] { 2, 10, 0, 20, 0, 0, 0, 0, 0 };
        // The host's 9-byte read starts before the viewer writes, so the input packet is awaited
        // as it travels in the reverse direction.
        var pendingInput = hostTls.ReadExactlyAsync(receivedInput, token);
        byte[]? receivedAudio = null;
        var pendingFrame = Wire.ReadFrame(viewerTls, token, null, samples => receivedAudio = samples);
        // Audio is written before the frame, so ReadFrame can pass it to the callback before
        // returning the frame.
        if (expectedAudio is not null) await Wire.SendAudio(hostTls, expectedAudio, token);
        await Wire.SendFrame(hostTls, frame, token);
        await viewerTls.WriteAsync(sentInput, token);
        await pendingInput;
        if (!receivedInput.SequenceEqual(sentInput)) throw new InvalidDataException("Input mismatch");
        if (!(await pendingFrame).SequenceEqual(frame)) throw new InvalidDataException("Frame mismatch");
        if (expectedAudio is not null && !expectedAudio.AsSpan().SequenceEqual(receivedAudio)) throw new InvalidDataException("Audio samples changed in transport");
        if (code is not null) await TestIncorrectCode(endpoint, token);
    }

    static async Task TestIncorrectCode(string endpoint, CancellationToken token) {
        using var host = await Wire.Connect(endpoint, "HOSTCODE", token);
        var proper = await SessionCode.ReadAssignment(host, token);
        using var client = await Wire.Connect(endpoint, "JOINCODE " + proper, token);
        await Wire.Expect(host, (byte)'G', token);
        // Changes only the first digit: a leading 0 becomes 1 and anything else becomes 0, so 4821
        // turns into 0821.
        var wrong = (proper[0] == '0' ? "1" : "0") + proper[1..];
        var first = SessionCode.OpenSecureSession(host, proper, true, token, true);
        var second = SessionCode.OpenSecureSession(client, wrong, false, token, true);
        try {
            await Task.WhenAll(first, second);
            throw new InvalidDataException("Key exchange accepted two different codes");
        } catch (IOException error) when (error.Message.Contains("Could not verify session code", StringComparison.Ordinal) && first.IsFaulted && second.IsFaulted) {}
    }
}

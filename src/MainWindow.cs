/*
 * Runs both sides of a relay-brokered screen-sharing session from one Windows Forms window. As
 * sharer, WaitForCode or WaitForReconnect holds a relay connection open until a viewer pairs.
 * Share then completes the secure handshake, waits for the user to choose view-only or control,
 * and streams frames, optional audio and command results while ReadInput applies the viewer's
 * input. As viewer, Join and RequestAgain go through JoinSession, which checks licence access,
 * waits for approval and feeds a Viewer window. Run admits one session at a time through the
 * active token source. The waiting, reconnectWait, presence and peerMonitor sources each own one
 * background loop, so cancelling a field stops that loop.
 */
using System.Net.WebSockets;
using System.Reflection;
using System.Windows.Forms;

/// <summary>Provides the one-window experience and session flow.</summary>
internal sealed class MainWindow : Form
{
    /// <summary>Returns the window title for the current privilege level.</summary>
    private static string DefaultTitle => "Remote Lesson " + Application.ProductVersion + (IsAdministrator() ? " (Admin)" : "");
    private readonly TextBox invitation;
    private readonly Label codeDisplay;
    private readonly Button renew;
    private readonly Label codeStatus;
    private readonly Button join;
    private readonly Button copy, view, control, stop, install;
    private readonly CheckBox shareAudio;
    private readonly SessionClock sessionClock;
    private readonly Label status;
    /// <summary>
    /// waiting belongs to the current code wait. active is non-null only while Run is executing a
    /// session, and Run, WaitForCode and WaitForReconnect each return early while it is set.
    /// </summary>
    private CancellationTokenSource? waiting, active;
    /// <summary>
    /// closing is set once in FormClosing and locked follows session lock and unlock; both stop new
    /// loops and sessions from starting.
    /// </summary>
    private bool closing, locked;
    /// <summary>
    /// Created by Share for each incoming request and completed by Approve with 1 for view-only or
    /// 2 for control; Run's finally clears it.
    /// </summary>
    private TaskCompletionSource<byte>? approval;
    private readonly Button requestAgain;
    private readonly Label peerStatus;
    /// <summary>
    /// hostedPeer holds the ticket this machine issued as sharer, and viewedPeer the ticket it
    /// received as viewer; their IsAvailable and Remaining values gate the reconnect loops.
    /// </summary>
    private RecentPeer? hostedPeer, viewedPeer;
    /// <summary>
    /// Each source belongs to one loop: reconnectWait to WaitForReconnect, presence to
    /// RegisterPresence, peerMonitor to MonitorPeer.
    /// </summary>
    private CancellationTokenSource? reconnectWait, presence, peerMonitor;
    /// <summary>
    /// Read from the assembly's metadata entry keyed RelayAddress and null when that entry is
    /// absent. In that case CodeAddress throws InvalidOperationException, which WaitForCode catches
    /// and retries like a relay failure.
    /// </summary>
    private readonly static string? RelayAddress =
        typeof(MainWindow).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "RelayAddress")?.Value;
    private static string CodeAddress => SessionCode.Address(RelayAddress ?? throw new InvalidOperationException("عنوان الوسيط غير مضبوط | Relay address is missing"));
    /// <summary>
    /// Checks whether the current Windows identity is in the built-in Administrators role; the
    /// result only adds a suffix to the title.
    /// </summary>
    internal static bool IsAdministrator()
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        return new System.Security.Principal.WindowsPrincipal(identity)
            .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }

    /// <summary>Creates the top-level window and wires its controls.</summary>
    public MainWindow()
    {
        invitation = new() { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };
        this.Text = DefaultTitle;
        Font = new("Segoe UI", 10);
        AutoScaleMode = AutoScaleMode.Dpi;
        // Kept in a local so the FormClosed handler can dispose it after the label is gone.
        var codeFont = new Font("Segoe UI", 60, FontStyle.Bold);
        codeDisplay = new()
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(196, 0, 0),
            Font = codeFont,
            Text = "—",
            AccessibleName = "كود المشاركة | Sharing code",
            RightToLeft = RightToLeft.No
        };
        renew = new() { Text = "تجديد الكود | New code" };
        codeStatus = new() { AutoSize = true, Margin = new(8, 8, 3, 3) };
        join = new() { Text = "اتصال | Join" };
        copy = new() { Text = "نسخ الكود | Copy code", Enabled = false };
        view = new() { Text = "عرض فقط | View only", Enabled = false };
        control = new() { Text = "عرض وتحكم | Allow control", Enabled = false };
        stop = new() { Text = "إيقاف | Stop", Enabled = false, BackColor = Color.MistyRose };
        requestAgain = new() { Text = "طلب إعادة الاتصال", Enabled = false };
        peerStatus = new() { Text = "آخر جهاز —", AutoSize = true, Margin = new(8, 8, 3, 3) };
        install = new() { Text = "تثبيت | Install" };
        shareAudio = new() { Text = "مشاركة صوت الجهاز", AutoSize = true, Visible = false, Margin = new(8, 8, 3, 3) };
        sessionClock = new() { Visible = false };
        status = new() { Dock = DockStyle.Fill };
        ClientSize = new(680, 530);
        MinimumSize = new(575, 568);
        StartPosition = FormStartPosition.CenterScreen;

        // The 11 row styles line up with the 11 controls added below in order: caption, code, code
        // buttons, prompt, invitation box, join row, reconnect row, session buttons, audio and
        // clock, status in the stretching percent row, and footer.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 11,
            Padding = new(14)
        };
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        foreach (var height in new[] { 24, 104, 38, 25, 58, 39, 39, 38, 33 })
            layout.RowStyles.Add(new(SizeType.Absolute, height));
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.Absolute, 26));
        layout.Controls.Add(new Label {
            Text = "كود المشاركة عندك • صالح لدقيقتين | Your sharing code",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter
        });
        layout.Controls.Add(codeDisplay);
        var codeRow = Row(copy, renew);
        codeRow.Controls.Add(codeStatus);
        layout.Controls.Add(codeRow);
        layout.Controls.Add(new Label { Text = "كود صديقك أو رابط الدعوة | Friend's code or invitation", AutoSize = true });
        layout.Controls.Add(invitation);
        // The trial button and purchase link are shown only when ViewerLicense.Required is true.
        var trial = new Button { Text = "التجربة والتفعيل", Visible = ViewerLicense.Required };
        trial.Click += (_, _) => ViewerLicense.ShowDialog(this, default(TrialAccess));
        var purchase = new LinkLabel
        {
            Text = "شراء البرنامج",
            AutoSize = true,
            Visible = ViewerLicense.Required,
            Margin = new(8, 9, 3, 0)
        };
        purchase.LinkClicked += (_, _) => ViewerLicense.OpenPurchase(this);
        var joinRow = Row(join, install, trial);
        joinRow.Controls.Add(purchase);
        layout.Controls.Add(joinRow);
        var reconnectRow = Row(requestAgain);
        reconnectRow.Controls.Add(peerStatus);
        layout.Controls.Add(reconnectRow);
        var minimize = new Button { Text = "تصغير | Minimize" };
        minimize.Click += (_, _) => WindowState = FormWindowState.Minimized;
        layout.Controls.Add(Row(view, control, stop, minimize));
        var meta = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        meta.Controls.Add(shareAudio);
        meta.Controls.Add(sessionClock);
        layout.Controls.Add(meta);
        layout.Controls.Add(status);
        layout.Controls.Add(new Label {
            Text = "من اعداد م/ كريم ناصر",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            RightToLeft = RightToLeft.Yes
        });
        Controls.Add(layout);

        // The first code wait starts only when the window is first shown.
        Shown += (_, _) => WaitForCode();
        // Cancelling first is required: WaitForCode returns at once while waiting is non-null, so
        // it would not fetch a new code otherwise.
        renew.Click += (_, _) => { CancelWaiting(); WaitForCode(); };
        join.Click += async (_, _) =>
        {
            // Blank input only gets a prompt; no session is started and the current code stays
            // valid.
            if (string.IsNullOrWhiteSpace(invitation.Text))
            {
                status.Text = "اكتب كود صديقك أولًا | Enter your friend's code first";
                invitation.Focus();
            }
            else
            {
                CancelWaiting();
                await Run(Join);
            }
        };
        requestAgain.Click += async (_, _) => await RequestAgain();
        // Cancelling the session token surfaces in Run as OperationCanceledException, which
        // reports the session as stopped.
        stop.Click += (_, _) => active?.Cancel();
        // The byte passed to Approve is the session mode: 1 for view-only and 2 for control;
        // ReadInput and JoinSession test for 2.
        view.Click += (_, _) => Approve(1);
        control.Click += (_, _) => Approve(2);
        copy.Click += (_, _) =>
        {
            // Clipboard.SetText can throw ExternalException when another process holds the
            // clipboard, so that case only updates the status.
            if (!copy.Enabled)
                return;
            try { Clipboard.SetText(codeDisplay.Text); }
            catch (System.Runtime.InteropServices.ExternalException) { status.Text = "تعذر نسخ الكود | Could not copy the code"; }
        };
        install.Click += (_, _) => Install();
        // closing is set before anything is cancelled, so the finally blocks of the cancelled
        // loops and of Run do not start new ones.
        FormClosing += (_, _) => { closing = true; CancelWaiting(); CancelReconnectWait(); CancelPresence(); CancelPeerMonitor(); active?.Cancel(); };
        Microsoft.Win32.SystemEvents.SessionSwitch += SessionSwitch;
        // SystemEvents is static and keeps a reference to its handlers, so the handler is removed
        // once the form has closed.
        FormClosed += (_, _) => { Microsoft.Win32.SystemEvents.SessionSwitch -= SessionSwitch; codeFont.Dispose(); };
    }

    /// <summary>
    /// SystemEvents can raise this on a thread other than the UI thread, so all changes are
    /// marshalled with BeginInvoke; that call needs a window handle, hence the early return.
    /// </summary>
    private void SessionSwitch(object? sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        if (!IsHandleCreated)
            return;
        // Locking or a remote disconnect stops every loop and any session. Unlocking restarts each
        // loop, and each one returns at once if its own preconditions fail, such as no valid
        // ticket.
        if (e.Reason is Microsoft.Win32.SessionSwitchReason.SessionLock
            or Microsoft.Win32.SessionSwitchReason.RemoteDisconnect)
            BeginInvoke(() =>
            {
                locked = true;
                CancelWaiting();
                CancelReconnectWait();
                CancelPresence();
                CancelPeerMonitor();
                active?.Cancel();
            });
        else if (e.Reason is Microsoft.Win32.SessionSwitchReason.SessionUnlock
            or Microsoft.Win32.SessionSwitchReason.RemoteConnect)
            BeginInvoke(() => { locked = false; WaitForCode(); RegisterPresence(); WaitForReconnect(); MonitorPeer(); });
    }

    /// <summary>Creates a horizontal button row.</summary>
    private static FlowLayoutPanel Row(params Button[] buttons)
    {
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        foreach (var button in buttons)
        {
            // Width grows with the caption while the height is fixed at 32 pixels, so all rows
            // look the same.
            button.AutoSize = true;
            button.Height = 32;
            panel.Controls.Add(button);
        }
        return panel;
    }

    /// <summary>Completes the sharer's mode decision.</summary>
    private void Approve(byte mode)
    {
        // Both buttons are disabled so only the first choice counts; TrySetResult ignores later
        // results, and approval is null when no request is pending.
        view.Enabled = control.Enabled = false;
        approval?.TrySetResult(mode);
    }

    /// <summary>Runs one join or host session and restores the window state when it ends.</summary>
    private async Task Run(Func<CancellationToken, Task> action)
    {
        // A second session request is ignored rather than queued, including while the window is
        // closing or the session is locked.
        if (active is not null || closing || locked)
            return;
        CancelWaiting();
        CancelReconnectWait();
        // The source is disposed when Run returns, and active is cleared in finally before that,
        // so no other code keeps using it.
        using var session = new CancellationTokenSource();
        // Sets a hard 60-minute limit; at expiry the action sees cancellation, and the status
        // reads as stopped or timed out.
        session.CancelAfter(TimeSpan.FromMinutes(60));
        active = session;
        renew.Enabled = join.Enabled = install.Enabled = requestAgain.Enabled = false; stop.Enabled = true;
        invitation.ReadOnly = true;
        try
        {
            status.Text = "جارٍ الاتصال | Connecting";
            await action(session.Token);
            status.Text = "انتهت الجلسة | Session ended";
        }
        catch (OperationCanceledException) { status.Text = "توقفت الجلسة أو انتهت المهلة | Session stopped or timed out"; }
        catch (Org.BouncyCastle.Crypto.Tls.TlsNoCloseNotifyException)
        {
            // BouncyCastle raises this when the TLS stream ends without a close notification,
            // which here means the other side dropped the connection.
            status.Text = "الاتصال انقطع. راجع حالة البرنامج على جهاز المشاركة. | Connection closed unexpectedly.";
        }
        catch (Exception error) { status.Text = "انتهى الاتصال | Disconnected\r\n" + error.Message; }
        finally
        {
            // Resets every control to the idle state whatever way the session ended, including
            // approval, TopMost and the title changed by Share.
            invitation.Clear();
            approval = null;
            active = null;
            TopMost = false;
            Text = DefaultTitle;
            view.Enabled = control.Enabled = copy.Enabled = stop.Enabled = false;
            renew.Enabled = join.Enabled = install.Enabled = true;
            invitation.ReadOnly = false;
            shareAudio.Visible = false;
            sessionClock.Stop();
            // Offered only while the viewed peer's reconnect ticket is still valid; MonitorPeer
            // keeps updating this afterwards.
            requestAgain.Enabled = !closing && !locked && viewedPeer is { IsAvailable: true };
            // Starts a new code wait and, if a hosted ticket is still valid, a reconnect wait;
            // both methods check locked themselves.
            if (!closing)
            {
                WaitForCode();
                WaitForReconnect();
            }
        }
    }

    private void ClearCode()
    {
        codeDisplay.Text = "—";
        // Enable copying only while the displayed code belongs to an active wait.
        copy.Enabled = false;
    }

    /// <summary>Closes the current code without stopping an active shared session.</summary>
    private void CancelWaiting()
    {
        // The field is cleared before cancelling, so the cancelled WaitForCode's finally sees a
        // different value and leaves a newer wait alone.
        var pending = waiting;
        waiting = null;
        pending?.Cancel();
        ClearCode();
        codeStatus.Text = "";
    }

    /// <summary>Keeps a relay code available until a friend uses it.</summary>
    private async Task WaitForCode()
    {
        // Only one code wait may run, and never during a session, while closing, or while locked.
        if (waiting is not null || active is not null || closing || locked)
            return;
        using var pending = new CancellationTokenSource();
        waiting = pending;
        var token = pending.Token;
        // Retry delay doubles after each failure and is capped at 30 seconds: 3, 6, 12, 24, 30,
        // 30. It returns to 3 once a code is received.
        var retrySeconds = 3;
        codeStatus.Text = "جارٍ تجهيز الكود | Getting code";
        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The HOSTCODE request asks the relay to assign a code; CodeAddress can throw
                    // here when the relay address is missing.
                    using var connection = await Wire.Connect(CodeAddress, "HOSTCODE", token);
                    using var assignment = CancellationTokenSource.CreateLinkedTokenSource(token);
                    // The relay has 5 seconds to send the assignment; timing out surfaces as
                    // OperationCanceledException and is retried.
                    assignment.CancelAfter(TimeSpan.FromSeconds(5));
                    var code = await SessionCode.ReadAssignment(connection, assignment.Token);
                    // Renew or lock may have cancelled the wait while the code was being read;
                    // this keeps a stale code off the screen.
                    token.ThrowIfCancellationRequested();
                    codeDisplay.Text = code;
                    copy.Enabled = true;
                    codeStatus.Text = "";
                    retrySeconds = 3;
                    using var expiry = CancellationTokenSource.CreateLinkedTokenSource(token);
                    // Include a short reconnect jitter; do not pair during the final visible seconds.
                    expiry.CancelAfter(TimeSpan.FromSeconds(126));
                    // The relay sends one byte while the code is shown: 'T' means the code expired
                    // and a new one is fetched, and 'G' means a viewer paired. Any other byte is
                    // treated as a relay error and retried.
                    var result = new byte[1];
                    await connection.ReadExactlyAsync(result, expiry.Token);
                    token.ThrowIfCancellationRequested();
                    ClearCode();
                    if (result[0] == (byte)'T')
                    {
                        codeStatus.Text = "جارٍ تجديد الكود | Renewing code";
                        continue;
                    }
                    if (result[0] != (byte)'G')
                        throw new IOException("استجابة الوسيط غير صحيحة | Invalid relay response");
                    // Cleared before Run so that Run's CancelWaiting does not cancel this loop. It
                    // also lets Run's finally start a fresh wait, which this finally then leaves
                    // in place because waiting no longer equals pending.
                    waiting = null;
                    // The paired connection is handed to Share and disposed by the using block
                    // when Run returns; the session runs on Run's token, not on this loop's token.
                    await Run(session => Share(connection, code, null, session));
                    return;
                }
                catch (Exception cycle) when (cycle is IOException or OperationCanceledException or WebSocketException
                    or InvalidOperationException or FormatException)
                {
                    // Cancellation by renew, lock or close ends the loop quietly. Any other listed
                    // failure clears the code and waits before trying again.
                    if (token.IsCancellationRequested || closing)
                        return;
                    ClearCode();
                    codeStatus.Text = "تعذر الاتصال. جارٍ إعادة المحاولة | Retrying";
                    // Cancellation during the delay escapes to the outer catch, which swallows it
                    // only when this wait's own token was cancelled.
                    await Task.Delay(TimeSpan.FromSeconds(retrySeconds), token);
                    retrySeconds = Math.Min(30, retrySeconds * 2);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        finally
        {
            // Clears the field only if it still holds this wait's source, so a newer wait's state
            // is not lost.
            if (ReferenceEquals(waiting, pending))
                waiting = null;
        }
    }

    /// <summary>Completes End-to-End handshake before asking this machine to share.</summary>
    private async Task Share(Stream connection, string? code, byte[]? reconnectSecret, CancellationToken token)
    {
        // The handshake must finish within 20 seconds; later phases use the session token only.
        using var handshake = CancellationTokenSource.CreateLinkedTokenSource(token);
        handshake.CancelAfter(TimeSpan.FromSeconds(20));
        // A null code means a ticket reconnect, keyed by the ticket secret through Wire.OpenTls;
        // otherwise the pairing code keys the secure session.
        using var tls = code is null
            ? await Wire.OpenTls(connection, reconnectSecret!, host: true, handshake.Token, supportsAudio: true)
            : await SessionCode.OpenSecureSession(connection, code, host: true, handshake.Token, true);
        // Asynchronous continuations keep Approve's TrySetResult from running the rest of Share
        // inside the button click handler.
        approval = new(TaskCreationOptions.RunContinuationsAsynchronously);
        view.Enabled = control.Enabled = true;
        // The audio option is shown and pre-checked only when the peer reported audio support.
        shareAudio.Visible = shareAudio.Checked = tls.SupportsAudio;
        status.Text = code is null
            ? "صديقك يطلب إعادة الاتصال. اختر عرض فقط أو عرض وتحكم."
            : "صديقك يطلب الاتصال. اختر عرض فقط أو عرض وتحكم.";
        RevealSharingWindow();
        // The user has 60 seconds to choose. A timeout throws TimeoutException, which Run shows as
        // a disconnect with its message.
        var mode = await approval.Task.WaitAsync(TimeSpan.FromSeconds(60), token);
        var sendSound = shareAudio.Checked && tls.SupportsAudio;
        shareAudio.Visible = false;
        TopMost = false;
        Text = DefaultTitle + " | شاشتك تُشارك الآن";
        status.Text = mode == 2 ? "المشاركة والتحكم نشطان. اضغط إيقاف لإنهاء الجلسة."
            : "المشاهدة فقط نشطة. اضغط إيقاف لإنهاء الجلسة.";
        var sharingStatus = status.Text;
        // Bounds are taken once; SendImages ends the session if the primary screen changes later.
        var bounds = Screen.PrimaryScreen!.Bounds;
        var resolution = new CaptureResolution(bounds.Size);
        using var session = CancellationTokenSource.CreateLinkedTokenSource(token);
        // All writers to the single TLS stream take this one-slot semaphore: frames, audio and
        // command results. This keeps their packets from interleaving.
        using var outbound = new SemaphoreSlim(1);
        var capture = Task.CompletedTask;
        // A reconnect ticket is offered only when the peer supports extras, which here go together
        // with audio support.
        ReconnectTicket? nextTicket = tls.SupportsAudio ? ReconnectTicket.Create() : null;
        // Set only after WriteApproval succeeds, so the ticket is remembered only when the viewer
        // was sent it.
        bool sentApproval = false;
        try
        {
            var audio = sendSound ? SystemAudio.CreateQueue() : null;
            if (audio is not null)
            {
                // Waits until capture reports whether it started. On false, the approval tells the
                // viewer there is no audio and no audio sender starts.
                var started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                capture = SystemAudio.Capture(audio.Writer, started, session.Token);
                sendSound = await started.Task.WaitAsync(session.Token);
                sharingStatus += sendSound ? " صوت الجهاز يُشارك أيضًا." : " تعذر تشغيل مشاركة الصوت.";
                status.Text = sharingStatus;
            }
            await Wire.WriteApproval(tls, mode, resolution.Minimum, resolution.Maximum, token,
                includesExtras: tls.SupportsAudio, audio: sendSound, reconnect: nextTicket);
            sentApproval = true;
            sessionClock.Start();
            // Capture runs on the thread pool so screen grabbing does not block the UI thread,
            // where input packets are also read.
            var sendScreen = Task.Run(() => SendImages(tls, bounds, resolution, outbound, session.Token), session.Token);
            var readControl = ReadInput(tls, mode, resolution, outbound, message =>
            {
                if (!IsDisposed && !session.IsCancellationRequested) status.Text = message ?? sharingStatus;
            }, session.Token);
            var sendAudio = !sendSound ? null
                : SendAudio(tls, audio!.Reader, outbound, session.Token);
            await FinishPair(sendScreen, readControl, connection, session, sendAudio);
        }
        finally
        {
            // Cancelling first stops audio capture, so awaiting capture cannot hang when the
            // session ends by failure.
            session.Cancel();
            await capture;
            if (sentApproval && nextTicket is not null)
                SetHostedPeer(nextTicket);
        }
    }

    /// <summary>Sends bounded post-WASAPI audio packets until the peer stops the session.</summary>
    private static async Task SendAudio(Stream tls, System.Threading.Channels.ChannelReader<byte[]> reader,
        SemaphoreSlim outbound, CancellationToken token)
    {
        // Each captured chunk is sent under the shared write lock in capture order.
        await using var stream = reader.ReadAllAsync(token).GetAsyncEnumerator();
        while (await stream.MoveNextAsync())
        {
            await outbound.WaitAsync(token);
            try { await Wire.SendAudio(tls, stream.Current, token); }
            finally { outbound.Release(); }
        }
        // The reader ran out without cancellation, so capture has ended: a null packet tells the
        // viewer audio stopped. The infinite delay keeps this task open so FinishPair does not
        // treat the end of audio as the end of the session.
        if (token.IsCancellationRequested)
            return;
        await outbound.WaitAsync(token);
        try { await Wire.SendAudio(tls, null, token); }
        finally { outbound.Release(); }
        await Task.Delay(Timeout.Infinite, token);
    }
    /// <summary>Makes consent and sharing state visible above the host's window.</summary>
    private void RevealSharingWindow()
    {
        // TopMost and restoring from minimized put the consent prompt in front of the user; Share
        // turns TopMost off after the choice.
        TopMost = true;
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>Sends primary-screen images until cancellation, skipping unchanged ones.</summary>
    private static async Task SendImages(Stream tls, Rectangle bounds, CaptureResolution resolution,
        SemaphoreSlim outbound, CancellationToken token)
    {
        // previous holds the last frame sent and unchanged counts captures skipped since then.
        byte[]? previous = null;
        var unchanged = 0;
        while (!token.IsCancellationRequested)
        {
            var current = Screen.PrimaryScreen;
            if (current is null || current.Bounds != bounds)
                throw new IOException("Display configuration changed / تغير إعداد الشاشة");
            var image = Desktop.Capture(bounds, resolution.Current);
            // A frame is sent when it is the first one, when it differs, or after 14 identical
            // captures were skipped. On a still screen a refresh therefore goes out every 15th
            // capture, about 2.2 seconds at the 145 ms delay plus capture time.
            if (previous is null || unchanged >= 14 || !image.AsSpan().SequenceEqual(previous))
            {
                previous = image;
                unchanged = 0;
                await outbound.WaitAsync(token);
                try { await Wire.SendFrame(tls, image, token); }
                finally { outbound.Release(); }
            }
            else
                unchanged++;
            await Task.Delay(145, token);
        }
    }

    /// <summary>Receives and authorizes viewer input packets throughout the session.</summary>
    private async Task ReadInput(Stream tls, byte mode, CaptureResolution resolution, SemaphoreSlim outbound, Action<string?> feedback, CancellationToken token)
    {
        // Capacity 512 bounds memory.
        var queue = System.Threading.Channels.Channel.CreateBounded<byte[]>(512);
        // A separate source lets the finally stop the input worker even when the session token is
        // still live.
        using var workerStop = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Desktop input runs only in control mode; in view-only mode non-resolution packets are
        // read and dropped.
        var worker = mode == 2 ? StartDesktopInput(queue.Reader, tls, outbound,
            new Progress<string>(feedback), workerStop.Token) : Task.CompletedTask;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Every input packet is 9 bytes: a kind byte, then fields whose last four bytes at
                // offset 5 are a little-endian integer.
                var packet = new byte[9];
                await tls.ReadExactlyAsync(packet, token);
                token.ThrowIfCancellationRequested();
                var kind = packet[0];
                // Resolution changes are accepted in view-only mode too.
                if (kind is Wire.IncreaseResolution or Wire.DecreaseResolution)
                    resolution.Change(kind == Wire.IncreaseResolution ? 1 : -1);
                else if (mode == 2)
                {
                    // Kind 13 minimizes this sharing window and kind 11 the foreground window;
                    // both are handled here instead of on the input thread and confirmed with the
                    // request id from offset 5.
                    if (kind is 11 or 13)
                    {
                        var request = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(5));
                        bool minimized;
                        if (kind == 13)
                        {
                            WindowState = FormWindowState.Minimized;
                            minimized = WindowState == FormWindowState.Minimized;
                        }
                        else
                            minimized = Desktop.MinimizeForegroundWindow();
                        await ConfirmInput(tls, outbound, request, minimized, token);
                        continue;
                    }
                    // When the 512-slot queue is full, packets of kind 1 or 12 are dropped
                    // quietly; any other kind ends the session.
                    if (!queue.Writer.TryWrite(packet) && kind is not (1 or 12))
                        throw new IOException("Desktop input queue is full");
                }
            }
        }
        finally
        {
            // Completing the writer ends the worker's read loop. The worker gets one second to
            // exit, and a timeout is ignored so teardown cannot hang.
            queue.Writer.TryComplete();
            workerStop.Cancel();
            try { await worker.WaitAsync(TimeSpan.FromSeconds(1)); }
            catch (TimeoutException) { }
        }
    }

    /// <summary>Runs desktop input on its own STA thread with a message loop.</summary>
    private static Task StartDesktopInput(System.Threading.Channels.ChannelReader<byte[]> queue, Stream tls,
        SemaphoreSlim outbound, IProgress<string> feedback, CancellationToken token)
    {
        // Completes when the input thread's message loop exits, not when the input loop itself
        // returns.
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The input loop needs a thread with a message loop: the Forms recovery timer and the
        // RemoteInput instance are created and used on it.
        var thread = new Thread(() =>
        {
            using var context = new ApplicationContext();
            // Installing the Forms context before posting makes the awaits in RunDesktopInput
            // resume on this same thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // Posted so the work starts after Application.Run begins pumping. Transport and
            // cancellation errors end the loop quietly, and ExitThread always stops the message
            // loop.
            SynchronizationContext.Current!.Post(async _ =>
            {
                try { await RunDesktopInput(queue, tls, outbound, feedback, token); }
                catch (Exception error) when (error is IOException or OperationCanceledException or ObjectDisposedException or WebSocketException)
                {
                }
                finally { context.ExitThread(); }
            }, null);
            try { Application.Run(context); }
            finally { finished.TrySetResult(); }
        })
        { IsBackground = true, Name = "Remote Lesson input" };
        // The apartment must be set before Start; a background thread does not keep the process
        // alive at exit.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return finished.Task;
    }

    /// <summary>Consumes queued input from the STA thread that owns the device provider.</summary>
    private static async Task RunDesktopInput(System.Threading.Channels.ChannelReader<byte[]> queue, Stream tls,
        SemaphoreSlim outbound, IProgress<string> feedback, CancellationToken token)
    {
        // Created on the input thread and disposed there when the loop ends.
        using var input = new RemoteInput();
        string? lastError = null;
        // Shows a rejection only when its message differs from the last one shown, so repeated
        // failures do not flood the status.
        void Report(InputRejectedException error)
        {
            if (lastError == error.Message)
                return;
            lastError = error.Message;
            feedback.Report(lastError + "\r\n" + InputDiagnostics.Describe());
        }
        // Every 250 ms RecoverButtons runs on this thread, and its rejections are reported like
        // input errors.
        using var recovery = new System.Windows.Forms.Timer { Interval = 250 };
        recovery.Tick += (_, _) =>
        {
            try { input.RecoverButtons(); }
            catch (InputRejectedException error) { Report(error); }
        };
        recovery.Start();
        await foreach (var packet in queue.ReadAllAsync(token))
        {
            token.ThrowIfCancellationRequested();
            var kind = packet[0];
            // Kind 14 carries its request id at offset 5; other kinds have no id unless changed
            // below.
            var request = kind == 14 ? System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(5)) : 0;
            // Kinds 5, 9 and 10 pack the request id into the upper 24 bits and the value into the
            // low 8. For example, 0x00000301 gives request 3 and writes back value 1 before the
            // packet is applied.
            if (kind is 5 or 9 or 10)
            {
                var payload = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(5));
                request = payload >> 8;
                System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(5), payload & 255);
            }
            var success = true;
            try
            {
                // Kind 14 is applied as kind 7, while the local kind keeps 14 for the id and
                // feedback checks.
                if (kind == 14)
                    packet[0] = 7;
                await input.ApplyAsync(packet, token);
                // The pattern reads as kinds 2 to 6, 9, 10 or 14. A success of one of these clears
                // a shown error, and reporting null restores the sharing status text.
                if (lastError is not null && kind is >= 2 and <= 6 or 9 or 10 or 14)
                {
                    lastError = null;
                    feedback.Report(null);
                }
            }
            catch (InputRejectedException rejected)
            {
                success = false;
                Report(rejected);
            }
            // Every packet is answered with its outcome; ConfirmInput skips packets that carried
            // no request id.
            await ConfirmInput(tls, outbound, request, success, token);
        }
    }

    /// <summary>
    /// Request ids of zero or less mean the viewer wants no confirmation, and nothing is sent once
    /// the session is cancelled.
    /// </summary>
    private static async Task ConfirmInput(Stream tls, SemaphoreSlim outbound, int request, bool success, CancellationToken token)
    {
        if (request <= 0 || token.IsCancellationRequested)
            return;
        await outbound.WaitAsync(token);
        try { await Wire.SendCommandResult(tls, request, success, token); }
        finally { outbound.Release(); }
    }

    /// <summary>Connects to and reads images for the requested live room.</summary>
    private async Task Join(CancellationToken token)
    {
        // Normalize returns null when the text is not a short code. Text containing '|' is then
        // parsed as a full invitation, and anything else raises FormatException, which Run shows.
        var shortCode = SessionCode.Normalize(invitation.Text);
        // A short code uses the code relay with an empty secret, because the code itself keys the
        // session; a parsed invitation passes a null code, so the secret is used instead.
        var invite = shortCode is null
            ? (invitation.Text.Contains('|') ? Invitation.Parse(invitation.Text)
                : throw new FormatException("اكتب كودًا من ٦ أرقام | Enter a 6-digit code"))
            : new(CodeAddress, shortCode, []);
        await JoinSession(invite, shortCode, reconnecting: false, token);
    }

    /// <summary>
    /// Shared by fresh joins and ticket reconnects; code is null for invitations and reconnects.
    /// </summary>
    private async Task JoinSession(Invitation invite, string? code, bool reconnecting, CancellationToken token)
    {
        // Check at every join, including reconnects, immediately before reading the screen.
        using var accessLifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Without a current licence, the trial is checked and the licence dialog is offered when
        // it has run out. If still unlicensed, the session is cut off when the remaining trial
        // time ends: 10 minutes left means cancellation after 10 minutes.
        if (!ViewerLicense.IsCurrent())
        {
            status.Text = "جارٍ التحقق من التجربة المجانية…";
            var access = await ViewerTrial.CheckAsync(remoteAttempt: false, token);
            token.ThrowIfCancellationRequested();
            if (access.Remaining <= TimeSpan.Zero)
                access = ViewerLicense.ShowDialog(this, access);
            if (!ViewerLicense.IsCurrent())
            {
                var remaining = access.Remaining;
                if (remaining <= TimeSpan.Zero)
                    throw new InvalidOperationException("ابدأ التجربة المجانية أو فعّل رخصة المشاهدة.");
                accessLifetime.CancelAfter(remaining);
            }
        }
        // Replacing token means every later step, including the Viewer session, inherits the trial
        // limit.
        token = accessLifetime.Token;
        using var connection = await ConnectToPeer(invite, code, reconnecting, token);
        using var handshake = CancellationTokenSource.CreateLinkedTokenSource(token);
        handshake.CancelAfter(TimeSpan.FromSeconds(20));
        // Null code selects the secret-keyed TLS path, and the reconnecting flag is passed through
        // to it.
        using var tls = code is null
            ? await Wire.OpenTls(connection, invite.Secret, host: false, handshake.Token, reconnecting)
            : await SessionCode.OpenSecureSession(connection, code, host: false, handshake.Token, true);
        status.Text = "في انتظار موافقة صديقك | Waiting for your friend's approval";
        // Restarts the deadline at 65 seconds from now, which covers the sharer's 60-second
        // approval window.
        handshake.CancelAfter(TimeSpan.FromSeconds(65));
        SessionApproval permission;
        // Disposing the connection on timeout or cancellation unblocks ReadApproval even if the
        // read does not observe the token.
        using (handshake.Token.Register(connection.Dispose))
            permission = await Wire.ReadApproval(tls, code is not null || reconnecting, handshake.Token, tls.SupportsAudio);
        // Viewer features come from the invitation's flags, and control, resolution range and
        // audio from the sharer's approval.
        using var viewer = new Viewer(permission.Mode == 2, invite.SupportsCompleteClicks,
            invite.SupportsMinimize, invite.SupportsSharingWindowMinimize,
            invite.ConfirmsCommands, invite.ConfirmsClicks, invite.ConfirmsKeys,
            permission.Minimum, permission.Maximum, permission.Audio);
        using var session = CancellationTokenSource.CreateLinkedTokenSource(token);
        viewer.Text += permission.Mode == 2 ? " | Control" : " | View only";
        // Closing the viewer window ends the session through this token.
        viewer.FormClosed += (_, _) => session.Cancel();
        viewer.Show();
        sessionClock.Start();
        status.Text = "الجلسة نشطة | Session active";
        var audio = permission.Audio ? SystemAudio.CreateQueue() : null;
        // Progress captures the UI context here, so AudioUnavailable runs on the UI thread when
        // playback ends.
        IProgress<bool> playbackEnded = new Progress<bool>(_ =>
        {
            if (!viewer.IsDisposed) viewer.AudioUnavailable();
        });
        var playback = audio is null ? Task.CompletedTask
            : SystemAudio.Play(audio.Reader, () => playbackEnded.Report(true), session.Token);
        try
        {
            var receive = ReceiveImages(tls, viewer, audio?.Writer, session.Token);
            var send = viewer.WriteInput(tls, session.Token);
            await FinishPair(receive, send, connection, session);
        }
        finally
        {
            session.Cancel();
            if (!viewer.IsDisposed)
                viewer.Close();
            await playback;
            // A ticket is remembered only when the approval carried one; SetViewedPeer then starts
            // monitoring that sharer.
            if (permission.Ticket is { } ticket)
                SetViewedPeer(ticket);
        }
    }

    /// <summary>Connects through the relay to the invitation's room, or to the code's.</summary>
    private static async Task<Stream> ConnectToPeer(Invitation invite, string? code, bool reconnecting, CancellationToken token)
    {
        // Invitations and reconnects join a room by name, while short codes use the JOINCODE
        // request.
        try
        {
            return await Wire.Connect(invite.Server, code is null ? $"JOIN {invite.Room}" : $"JOINCODE {code}", token);
        }
        catch (EndOfStreamException error) when (reconnecting)
        {
            // During a reconnect the relay closing the stream means the sharer is not waiting, so
            // the error is rewrapped as an IOException with a user-facing message.
            throw new IOException("جهاز صديقك غير متاح لإعادة الاتصال حاليًا.", error);
        }
    }

    /// <summary>Receives frames, command results and audio until the session ends.</summary>
    private static async Task ReceiveImages(
        Stream tls, Viewer viewer, System.Threading.Channels.ChannelWriter<byte[]>? audio, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // ReadFrame passes command results and audio to callbacks and returns the next image.
            // Both callbacks check IsDisposed because the viewer may already be closed.
            var image = await Wire.ReadFrame(tls, token,
                (id, ok) => { if (!viewer.IsDisposed) viewer.ConfirmCommand(id, ok); },
                audio is null ? null : samples =>
                {
                    // A null sample packet is the sharer's end-of-audio marker; samples arriving
                    // while muted are dropped.
                    if (samples is null) { audio.TryComplete(); if (!viewer.IsDisposed) viewer.AudioUnavailable(); }
                    else if (!viewer.IsDisposed && !viewer.AudioMuted) audio.TryWrite(samples);
                });
            if (!viewer.IsDisposed)
                viewer.Display(image);
        }
    }

    /// <summary>Completes the session when either direction ends or faults.</summary>
    private static async Task FinishPair(Task first, Task second, IDisposable connection, CancellationTokenSource session, Task? audio = null)
    {
        // External cancellation, such as Stop or a timeout, also disposes the connection so
        // blocked reads fail instead of hanging.
        using var abort = session.Token.Register(connection.Dispose);
        var tasks = audio is null ? new[] { first, second } : new[] { first, second, audio };
        // Whichever direction finishes first, normally or by failure, ends the whole session.
        var finished = await Task.WhenAny(tasks);
        session.Cancel();
        // Disposing unblocks the other task's pending read or write so the WhenAll below can
        // finish.
        connection.Dispose();
        // Rethrows the first task's exception so Run can report it.
        try { await finished; }
        finally
        {
            try
            {
                // Errors that follow from the teardown itself are swallowed; other failures still
                // propagate.
                await Task.WhenAll(tasks.Where(task => task != finished));
            }
            catch (Exception cleanup) when (IsRelayError(cleanup))
            {
            }
        }
    }

    /// <summary>Copies the distributable into LocalAppData and creates a Start-menu shortcut.</summary>
    private void Install()
    {
        try
        {
            // Installs per user under LocalAppData, so no elevation is needed.
            var installDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemoteLesson");
            Directory.CreateDirectory(installDirectory);
            var executable = Path.Combine(installDirectory, "RemoteLesson.exe");
            var source = Environment.ProcessPath!;
            // Copying is skipped when already running from the install folder, since the file
            // would be its own source.
            if (!string.Equals(source, executable, StringComparison.OrdinalIgnoreCase))
                File.Copy(source, executable, overwrite: true);
            // The Start-menu shortcut is created through the WScript.Shell COM object. Any failure
            // is caught below and shown in the status.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            var shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Remote Lesson.lnk");
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = executable;
            shortcut.WorkingDirectory = installDirectory;
            shortcut.Save();
            status.Text = "تم التثبيت. افتح Remote Lesson من قائمة Start.\r\nInstalled. Open Remote Lesson from the Start menu.";
        }
        catch (Exception error)
        {
            status.Text = "تعذر التثبيت | Installation failed\r\n" + error.Message;
        }
    }

    /// <summary>Returns the hidden peer-only reconnect relay endpoint.</summary>
    private static string ReconnectAddress => ReconnectTicket.Address(RelayAddress ?? throw new InvalidOperationException("Relay address is missing"));

    /// <summary>Remembers the reconnect ticket this machine gave its viewer.</summary>
    private void SetHostedPeer(ReconnectTicket ticket)
    {
        // The new ticket replaces the old one, and presence restarts so the relay hears about the
        // new room.
        hostedPeer = new(ticket);
        CancelPresence();
        if (!closing && !locked)
            RegisterPresence();
    }

    /// <summary>Remembers the reconnect ticket the sharer gave this machine.</summary>
    private void SetViewedPeer(ReconnectTicket ticket)
    {
        // Monitoring restarts so the reconnect button follows the new ticket's room and lifetime.
        viewedPeer = new(ticket);
        CancelPeerMonitor();
        if (!closing && !locked)
            MonitorPeer();
    }

    /// <summary>Cancels one pending reconnect operation.</summary>
    private static void CancelPending(ref CancellationTokenSource? operation)
    {
        // The field is cleared before cancelling, so the loop's finally does not clear a newer
        // source and a new loop can start at once.
        var pending = operation;
        operation = null;
        if (pending is not null)
            pending.Cancel();
    }

    /// <summary>Cancels the sharer's wait for a reconnect, leaving a running session intact.</summary>
    private void CancelReconnectWait() => CancelPending(ref reconnectWait);

    /// <summary>Cancels a host's relay presence registration while leaving a local share intact.</summary>
    private void CancelPresence() => CancelPending(ref presence);

    /// <summary>Cancels the viewer's availability checks of the last sharer.</summary>
    private void CancelPeerMonitor() => CancelPending(ref peerMonitor);

    /// <summary>Requests another session from a remembered authorized share.</summary>
    private async Task RequestAgain()
    {
        if (viewedPeer is not { IsAvailable: true } peer)
            return;
        // The ticket's room and secret form an invitation on the reconnect relay, and the null
        // code selects the secret-keyed handshake.
        await Run(token => JoinSession(new(ReconnectAddress, peer.Ticket.Room, peer.Ticket.Secret), null, true, token));
    }

    /// <summary>Keeps a remembered sharer available as a new session arrives.</summary>
    private async Task WaitForReconnect()
    {
        // Only one reconnect wait may run, and only outside a session while a hosted ticket is
        // still valid.
        if (reconnectWait is not null || closing || locked || active is not null
            || hostedPeer is not { IsAvailable: true } peer)
            return;
        // The source expires with the ticket, so the wait ends when the reconnect window closes.
        using var operation = new CancellationTokenSource(peer.Remaining);
        reconnectWait = operation;
        var token = operation.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The HOST request registers this machine for the ticket's room. A 'G' byte
                    // signals that the viewer has arrived, and the connection then goes to Share
                    // without a code.
                    using var connection = await Wire.Connect(ReconnectAddress, $"HOST {peer.Ticket.Room}", token);
                    await Wire.Expect(connection, (byte)'G', token);
                    token.ThrowIfCancellationRequested();
                    reconnectWait = null;
                    await Run(session => Share(connection, null, peer.Ticket.Secret, session));
                    return;
                }
                catch (Exception wait) when (IsRelayError(wait) && !token.IsCancellationRequested)
                {
                    // Relay failures are retried every 2 seconds until the ticket expires.
                    await Task.Delay(TimeSpan.FromSeconds(2), token);
                }
            }
        }
        catch (Exception cleanup) when (IsRelayError(cleanup) && token.IsCancellationRequested) { }
        finally
        {
            // As in WaitForCode, the field is cleared only if no newer wait replaced it.
            if (ReferenceEquals(reconnectWait, operation))
                reconnectWait = null;
        }
    }

    /// <summary>Advertises a remembered share peer's availability without joining a session.</summary>
    private async Task RegisterPresence()
    {
        if (presence is not null || closing || locked || hostedPeer is not { IsAvailable: true } peer)
            return;
        // Presence lasts only while the hosted ticket is valid.
        using var operation = new CancellationTokenSource(peer.Remaining);
        presence = operation;
        var token = operation.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The PRESENCE connection stays open until the relay sends a byte or drops it;
                    // a new one is opened 3 seconds after either.
                    using var connection = await Wire.Connect(ReconnectAddress, $"PRESENCE {peer.Ticket.Room}", token);
                    var closed = new byte[1];
                    await connection.ReadExactlyAsync(closed, token);
                }
                catch (Exception wait) when (IsRelayError(wait) && !token.IsCancellationRequested) { }
                // This delay also follows a normal close, so reconnecting never turns into a tight
                // loop.
                await Task.Delay(TimeSpan.FromSeconds(3), token);
            }
        }
        catch (Exception cleanup) when (IsRelayError(cleanup) && token.IsCancellationRequested) { }
        finally
        {
            if (ReferenceEquals(presence, operation))
                presence = null;
        }
    }

    /// <summary>Shows whether the sharer that gave this machine a reconnect ticket is available.</summary>
    private async Task MonitorPeer()
    {
        if (peerMonitor is not null || closing || locked
            || viewedPeer is not { IsAvailable: true } peer)
            return;
        // The monitor stops by itself when the viewed ticket expires.
        using var operation = new CancellationTokenSource(peer.Remaining);
        peerMonitor = operation;
        var token = operation.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                var text = "آخر جهاز غير متاح";
                try
                {
                    using var probe = CancellationTokenSource.CreateLinkedTokenSource(token);
                    probe.CancelAfter(TimeSpan.FromSeconds(3));
                    // Each check gets 3 seconds. A timeout is an OperationCanceledException, which
                    // counts as a relay error and shows the check-failed text.
                    using var connection = await Wire.Connect(ReconnectAddress, $"CHECK {peer.Ticket.Room}", probe.Token);
                    var result = new byte[1];
                    await connection.ReadExactlyAsync(result, probe.Token);
                    // 'B' means the sharer is connected but busy, 'Y' connected and free; any
                    // other byte counts as unavailable.
                    text = result[0] switch
                    {
                        (byte)'B' => "آخر جهاز متصل ومشغول",
                        (byte)'Y' => "آخر جهاز متصل ومتاح",
                        _ => "آخر جهاز غير متاح"
                    };
                }
                catch (Exception check) when (IsRelayError(check) && !token.IsCancellationRequested)
                {
                    text = "تعذر التحقق من حالة آخر جهاز";
                }
                token.ThrowIfCancellationRequested();
                peerStatus.Text = text;
                // The button is enabled only outside a session and while the ticket is still
                // valid; checks repeat every 7 seconds.
                requestAgain.Enabled = active is null && peer.IsAvailable;
                await Task.Delay(TimeSpan.FromSeconds(7), token);
            }
        }
        catch (Exception cleanup) when (IsRelayError(cleanup) && token.IsCancellationRequested) { }
        finally
        {
            if (ReferenceEquals(peerMonitor, operation))
            {
                peerMonitor = null;
                // When a monitor still owns the field and ends because the ticket expired, the
                // expiry is shown and reconnecting is disabled.
                if (!closing && !peer.IsAvailable)
                {
                    peerStatus.Text = "انتهت صلاحية إعادة الاتصال";
                    requestAgain.Enabled = false;
                }
            }
        }
    }

    /// <summary>Identifies recoverable relay or transport failures during background coordination.</summary>
    private static bool IsRelayError(Exception error) =>
        error is IOException or OperationCanceledException or ObjectDisposedException
            or WebSocketException or HttpRequestException;
}

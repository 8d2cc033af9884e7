/*
 * Decides whether a commercial build of the Viewer may run by checking a signed license against
 * this machine's identity and today's Cairo date. It also offers a dialog for starting or resuming
 * a trial and for installing a license. IsCurrent reads the stored license file and passes it to
 * Verify. The machine ID is built once, from the SMBIOS firmware UUID or else the registry
 * MachineGuid, hashed into grouped hex. The dialog runs every entered code through the same Verify
 * before saving it. The dialog returns the TrialAccess obtained from ViewerTrial.CheckAsync, but
 * only when it closes with OK.
 */
using System.Diagnostics;
using System.Buffers.Binary;
using System.ComponentModel;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

/// <summary>Fail-closed, offline Ed25519 license check for the commercial Viewer.
/// Exactly three unpadded base64url segments carry a product tag, a signed license ID,
/// the local machine ID and an expiry date. A non-commercial build never verifies.</summary>
static class ViewerLicense {
    /// <summary>
    /// Assembly whose metadata attributes decide whether the build is commercial and which public
    /// key is used.
    /// </summary>
    private static readonly Assembly App = typeof(ViewerLicense).Assembly;
    /// <summary>
    /// Read once at type initialisation and may be null when the attribute is absent; Verify then
    /// rejects every code.
    /// </summary>
    private static readonly string Key = Metadata("RemoteLessonLicenseKey");
    /// <summary>
    /// The machine ID is computed on first access to MachineId and cached, including a null result,
    /// for the rest of the process.
    /// </summary>
    private static readonly Lazy<string?> Device = new(ReadMachineId);
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RemoteLesson");
    /// <summary>
    /// Fixed location of the installed license; ActivateLicenseCode writes it and IsCurrent reads
    /// it.
    /// </summary>
    private static string LicensePath => Path.Combine(Folder, "remote-lesson-license.lic");
    /// <summary>
    /// FirmwareIdentity calls this first with a null buffer and zero size to learn the table size,
    /// then again to fill the buffer.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern uint GetSystemFirmwareTable(
        uint provider,
        uint table,
        [Out] byte[]? data,
        uint size);

    /// <summary>Commercial verification is sealed during release publication.</summary>
    public static bool Required => Metadata("RemoteLessonCommercial") == "true";
    /// <summary>Stable, public machine identifier for the purchase form.</summary>
    public static string? MachineId => Device.Value;

    /// <summary>
    /// A non-commercial build always passes. A missing license file throws FileNotFoundException,
    /// which is an IOException, so it yields false.
    /// </summary>
    public static bool IsCurrent()
    {
        if (!Required) return true;
        try
        {
            // Checks the size before reading, so an oversized file is never loaded; 512 is the
            // same cap Verify applies.
            if (new FileInfo(LicensePath).Length > 512) return false;
            return Verify(File.ReadAllText(LicensePath), MachineId, Key, CairoToday());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Expects "RL1.payload.signature". The payload is the ASCII text
    /// "remote-lesson-viewer-v1|RL-id|machine|yyyy-MM-dd". The signature is checked before any
    /// field is parsed, so unsigned text never reaches the field tests. Expiry is inclusive: a code
    /// passes on its expiry day.
    /// </summary>
    internal static bool Verify(string code, string? machine, string publicKey, DateOnly today)
    {
        // A runtime gate fails closed instead of trusting corrupt or hostile state.
        if (code.Length > 512 || machine is null || string.IsNullOrEmpty(publicKey)) return false;
        // Trim lets a trailing newline from a file or a paste through; ActivateLicenseCode also
        // stores the trimmed form.
        var parts = code.Trim().Split('.');
        if (parts.Length != 3 || parts[0] != "RL1") return false;
        try
        {
            var message = Decode(parts[1]);
            var signature = Decode(parts[2]);
            // The public key uses standard base64, not base64url. A malformed key throws
            // FormatException, which is caught below.
            var key = Convert.FromBase64String(publicKey);
            // Ed25519 public keys are 32 bytes and signatures 64. Both lengths are checked before
            // a parameters object is built.
            if (key.Length != Ed25519PublicKeyParameters.KeySize || signature.Length != 64) return false;
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(key, 0));
            verifier.BlockUpdate(message, 0, message.Length);
            if (!verifier.VerifySignature(signature)) return false;
            var fields = Encoding.ASCII.GetString(message).Split('|');
            return fields.Length == 4 && fields[0] == "remote-lesson-viewer-v1"
                // A 64-bit number encoded in 16 uppercase hex letters.
                // Lowercase or another shape is rejected.
                && Regex.IsMatch(fields[1], @"\ARL-[0-9A-F]{16}\z", RegexOptions.CultureInvariant)
                && fields[2] == machine
                && DateOnly.TryParseExact(fields[3], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var expires)
                && expires >= today;
        }
        catch (ArgumentException) { return false; }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Converts unpadded base64url to bytes. "abc" becomes "abc=", since (3+3)/4*4 = 4. A length of
    /// 1 mod 4, such as "a" → "a===", makes FromBase64String throw FormatException, which Verify
    /// turns into false. The + in the pattern rejects an empty segment.
    /// </summary>
    private static byte[] Decode(string value)
    {
        if (!Regex.IsMatch(value, @"\A[A-Za-z0-9_-]+\z", RegexOptions.CultureInvariant))
            throw new FormatException();
        var padded = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(padded.PadRight((padded.Length + 3) / 4 * 4, '='));
    }

    /// <summary>
    /// Expiry is measured against the calendar date in Cairo, not the machine's own zone. "Egypt
    /// Standard Time" is the Windows zone ID.
    /// </summary>
    private static DateOnly CairoToday()
    {
        TimeZoneInfo zone;
        // Mono knows the zone only by its IANA id.
        try { zone = TimeZoneInfo.FindSystemTimeZoneById("Egypt Standard Time"); }
        catch (TimeZoneNotFoundException) { zone = TimeZoneInfo.FindSystemTimeZoneById("Africa/Cairo"); }
        // ConvertTime followed by .DateTime keeps Cairo's wall-clock time, so DateOnly takes the
        // Cairo date.
        return DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).DateTime);
    }

    /// <summary>
    /// Returns null when no attribute carries that key. Required compares the value
    /// case-sensitively with "true".
    /// </summary>
    private static string? Metadata(string name) =>
        App.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == name)?.Value;

    /// <summary>
    /// The "smbios|" or "registry|" prefix keeps the two sources apart in the hash. Only the first
    /// 20 uppercase hex characters of the SHA-256 are kept, in groups of five. A hash starting
    /// "0123456789ABCDEF0123" yields "01234-56789-ABCDE-F0123".
    /// </summary>
    private static string? ReadMachineId()
    {
        var identity = FirmwareIdentity();
        // The registry is only the fallback. Guid.Empty is refused, and format "N" gives 32
        // lowercase hex digits without hyphens.
        if (identity is null) try
        {
            // Used only where Windows does not expose a non-zero, non-all-ones
            // SMBIOS UUID.
            if (Guid.TryParse(Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                    "MachineGuid", null) as string, out var machineGuid)
                && machineGuid != Guid.Empty)
                identity = "registry|" + machineGuid.ToString("N");
        }
        catch (UnauthorizedAccessException) { }
        catch (System.Security.SecurityException) { }
        // A null ID makes the dialog show an error text and hide the trial button.
        if (identity is null) return null;
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("remote-lesson-viewer|" + identity))).AsSpan(0, 20).ToString();
        return $"{hash[..5]}-{hash[5..10]}-{hash[10..15]}-{hash[15..]}";
    }

    /// <summary>Returns the SMBIOS system UUID as identity source, which is preferred to the
    /// user-editable registry value, or null if the firmware data is unreadable.</summary>
    private static string? FirmwareIdentity()
    {
        const uint provider = 0x52_53_4D_42; // RSMB
        uint length;
        // Where the Windows call is not there, the firmware data counts as unreadable.
        try { length = GetSystemFirmwareTable(provider, 0, null, 0); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return null; }
        // Fewer than 8 bytes cannot hold the raw SMBIOS header. The 1 MiB ceiling bounds the
        // allocation.
        if (length < 8 || length > 1_048_576) return null;
        var buffer = new byte[length];
        // If the second call does not return the same length, the data is treated as unreadable.
        if (GetSystemFirmwareTable(provider, 0, buffer, length) != length) return null;
        // Bytes 4–7 of the header hold the table length, little-endian. It is clamped to the bytes
        // actually returned, so a bad header cannot push the walk past the buffer.
        var tableBytes = (int)Math.Min(length - 8, BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(4)));
        var end = 8 + tableBytes;
        // Each structure has a type byte, a length byte for its formatted area, and a string set
        // ending in two zero bytes. The loop's += 2 steps over that terminator, and the condition
        // demands a full 4-byte header.
        for (var offset = 8; offset + 4 <= end; offset += 2)
        {
            var size = buffer[offset + 1];
            // Type 127 marks the end of the table. A length below 4, or one running past the end,
            // stops the walk.
            if (size < 4 || offset + size > end || buffer[offset] == 0x7F) break;
            // A type 1 structure of at least 24 bytes contains the 16-byte UUID at offsets 8 to
            // 23.
            if (buffer[offset] == 1 && size >= 24)
            {
                // SMBIOS system information stores the UUID at structure offset 8.
                var uuid = Convert.ToHexString(buffer.AsSpan(offset + 8, 16));
                // ToHexString emits uppercase, so the 'F' test catches the all-ones placeholder;
                // the '0' test catches the all-zero one.
                if (uuid.Any(c => c != '0') && uuid.Any(c => c != 'F')) return "smbios|" + uuid;
            }
            // Skips the formatted area, then scans to the double zero; the loop increment then
            // moves past it.
            offset += size;
            while (offset + 1 < end && (buffer[offset] != 0 || buffer[offset + 1] != 0)) offset++;
        }
        return null;
    }

    /// <summary>Opens the product’s static purchase page in the system browser.</summary>
    public static void OpenPurchase(IWin32Window owner)
    {
        // Win32Exception covers the case where no handler opens the page; the user gets a message
        // instead of a crash.
        try
        {
            Process.Start(new ProcessStartInfo("https://vendor.example/remote-lesson-purchase.html") { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            MessageBox.Show(owner, "تعذر فتح صفحة الشراء.");
        }
    }

    /// <summary>Equal visual paths for trial activation and license entry.</summary>
    public static TrialAccess ShowDialog(IWin32Window owner, TrialAccess initial = default)
    {
        // Builds a right-to-left form. Any close other than OK returns default(TrialAccess)
        // instead of the state gathered in the dialog.
        using var window = new Form
        {
            Text = "التجربة وتفعيل الترخيص", StartPosition = FormStartPosition.CenterParent, Size = new(610, 420),
            MinimumSize = new(555, 365), Font = new Font("Segoe UI", 10), RightToLeft = RightToLeft.Yes,
            RightToLeftLayout = true, ShowInTaskbar = false
        };
        var content = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoScroll = true, Padding = new(16) };
        var machine = new TextBox { Width = 260, ReadOnly = true, RightToLeft = RightToLeft.No, Text = MachineId ?? "", AccessibleName = "رقم الكمبيوتر" };
        var code = new TextBox { Width = 465, Height = 74, Multiline = true, RightToLeft = RightToLeft.No, MaxLength = 512, AccessibleName = "كود التفعيل" };
        // Cancelled on FormClosed, so a pending trial request stops and its continuation does not
        // touch disposed controls.
        using var lifetime = new CancellationTokenSource();
        var trial = initial;
        var trialNotice = new Label { AutoSize = true, MaximumSize = new(460, 0) };
        var feedback = new Label { AutoSize = true, MaximumSize = new(460, 0),
            Text = MachineId is null ? "تعذر الحصول على رقم الكمبيوتر." :
                IsCurrent() ? "الرخصة مفعّلة على هذا الجهاز." : "انسخ رقم الكمبيوتر لطَلَب الرخصة من الموقع." };
        content.Controls.Add(trialNotice);
        var trialButton = new Button { AutoSize = true };
        // Computed once when the dialog opens. A successful activation closes the dialog, so this
        // value never needs refreshing.
        var paid = IsCurrent();
        void UpdateTrialUi()
        {
            var active = trial.Remaining > TimeSpan.Zero;
            // Case order matters: an Active state with no time left falls through to the expired
            // text. Hours round up, so 1.2 hours shows as 2.
            trialNotice.Text = paid ? "رخصة المشاهدة مفعّلة." :
                trial.State switch { TrialState.Available => "جرّب المشاهدة والتحكم مجانًا لمدة ٧ أيام تبدأ من ضغط زر بدء التجربة.",
                TrialState.Active when active => $"الوقت المتبقي من التجربة: {Math.Ceiling(trial.Remaining.TotalHours):0} ساعة.",
                TrialState.Expired or TrialState.Active => "انتهت التجربة المجانية. اشترِ رخصة للمشاهدة أو التحكم.",
                _ => "اتصل بالإنترنت للتحقق من حالة التجربة المجانية." };
            trialButton.Text = active ? "متابعة التجربة" : trial.State == TrialState.Unavailable ? "التحقق من التجربة" : "ابدأ التجربة المجانية";
            // Hidden when licensed, when there is no machine ID, when expired, and when an Active
            // trial has run out.
            trialButton.Visible = !paid && MachineId is not null && trial.State != TrialState.Expired &&
                (trial.State != TrialState.Active || active);
        }
        // The button stays disabled while the request runs. A cancellation caused by closing the
        // dialog returns without updating the UI. A successfully started trial closes the dialog
        // with OK.
        async Task CheckTrialAsync(bool start)
        {
            trialButton.Enabled = false;
            try { trial = await ViewerTrial.CheckAsync(start, lifetime.Token); }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
            if (window.IsDisposed || lifetime.IsCancellationRequested) return;
            trialButton.Enabled = true;
            UpdateTrialUi();
            if (start && trial.Remaining > TimeSpan.Zero) window.DialogResult = DialogResult.OK;
        }
        Button AddActionButton(string title, Action clicked)
        {
            var button = new Button { Text = title, AutoSize = true };
            button.Click += (_, _) => clicked();
            content.Controls.Add(button);
            return button;
        }
        // Verifies before any disk write. It writes a temp file in the same folder and then moves
        // it with overwrite, so the license file is replaced whole. On success the temp file is
        // gone, and the finally block deletes a missing path.
        void ActivateLicenseCode(string value)
        {
            if (!Verify(value, MachineId, Key, CairoToday()))
            {
                feedback.Text = "الكود غير صالح لهذا الجهاز أو انتهت مدته.";
                return;
            }
            var temp = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(temp, value.Trim());
                File.Move(temp, LicensePath, true);
                window.DialogResult = DialogResult.OK;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                feedback.Text = "تعذر حفظ الرخصة على هذا الجهاز.";
            }
            finally { try { File.Delete(temp); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }
        }
        // A trial with time left simply closes the dialog. Otherwise a new trial is started only
        // from the Available state; any other state is just queried.
        trialButton.Click += async (_, _) =>
        {
            if (trial.Remaining > TimeSpan.Zero) { window.DialogResult = DialogResult.OK; return; }
            await CheckTrialAsync(trial.State == TrialState.Available);
        };
        window.Shown += async (_, _) =>
        {
            // Silently check the trial state when the dialog opens, unless already licensed.
            if (!paid && MachineId is not null && trial.State == TrialState.Unavailable)
                await CheckTrialAsync(false);
        };
        window.FormClosed += (_, _) => lifetime.Cancel();
        content.Controls.Add(trialButton);
        // Sets the initial trial text and button state before the form is first shown.
        UpdateTrialUi();
        content.Controls.Add(new Label { Text = "رقم الكمبيوتر", AutoSize = true });
        content.Controls.Add(machine);
        AddActionButton("نسخ رقم الجهاز", () =>
        {
            // ExternalException is raised when the clipboard cannot be opened, so the user is told
            // to copy the ID manually.
            try { if (machine.TextLength > 0) Clipboard.SetText(machine.Text); }
            catch (ExternalException) { feedback.Text = "حدّد رقم الكمبيوتر وانسخه يدويًا."; }
        });
        AddActionButton("شراء البرنامج", () => OpenPurchase(window));
        content.Controls.Add(new Label { Text = "كود التفعيل", AutoSize = true });
        content.Controls.Add(code);
        AddActionButton("تفعيل الكود", () => ActivateLicenseCode(code.Text));
        AddActionButton("فتح ملف تفعيل", () =>
        {
            using var picker = new OpenFileDialog { Filter = "ملف التفعيل (*.lic)|*.lic" };
            if (picker.ShowDialog(window) != DialogResult.OK) return;
            // Applies the same 512-byte cap before reading the file.
            try { var info = new FileInfo(picker.FileName); if (info.Length > 512) { feedback.Text = "ملف التفعيل غير صالح."; return; }
                ActivateLicenseCode(File.ReadAllText(picker.FileName)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { feedback.Text = "تعذر قراءة ملف التفعيل."; }
        });
        content.Controls.Add(feedback);
        window.Controls.Add(content);
        return window.ShowDialog(owner) == DialogResult.OK ? trial : default;
    }
}

/// <summary>
/// CheckedAt is a Stopwatch timestamp, so Remaining is unaffected by changes to the wall clock.
/// With Granted = 7 h and 2 h elapsed, Remaining is 5 h. After expiry it turns negative, which is
/// why callers test &gt; TimeSpan.Zero.
/// </summary>
readonly record struct TrialAccess(TrialState State, TimeSpan Granted, long CheckedAt)
{
    /// <summary>Trial time left, measured against the monotonic timestamp of the check.</summary>
    public TimeSpan Remaining =>
        State == TrialState.Active ? Granted - Stopwatch.GetElapsedTime(CheckedAt) : TimeSpan.Zero;
}

static partial class ViewerTrial
{
    private static readonly Uri Endpoint = new("https://vendor.example/api/remote-lesson-trial");
    /// <summary>
    /// A single client is shared by all trial checks; a request that takes longer than 8 seconds is
    /// abandoned.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// The server reply carries a state name and the remaining trial time in milliseconds.
    /// </summary>
    private sealed record Reply(string State, long RemainingMs);
}

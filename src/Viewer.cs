/*
 * Shows remote screen frames in a Windows Forms window and, when control is allowed, turns local
 * mouse and keyboard input into fixed nine-byte frames for the remote side. The nested ScreenView
 * reads raw window messages and raises button, move, key and wheel events. The form's handlers map
 * positions into 0–65535, track pressed buttons, and hold back single left clicks so a second
 * press can still make a double click. Each outgoing frame goes through Send into a bounded
 * channel, which WriteInput drains and batches onto a stream. Display swaps the shown image, and
 * ConfirmCommand settles the request that StartConfirmation opened.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Threading.Channels;

sealed class Viewer : Form
{
    private readonly ScreenView screen = new() { Dock = DockStyle.Fill };
    private readonly Size minimumResolution;
    private readonly Size maximumResolution;
    private readonly Button increaseResolution = new() { Text = "زيادة الدقة", Enabled = false, AutoSize = true, TabStop = false };
    private readonly Button decreaseResolution = new() { Text = "تقليل الدقة", Enabled = false, AutoSize = true, TabStop = false };
    private readonly Label currentResolution = new() { AutoSize = true, Margin = new Padding(10, 7, 3, 3), AccessibleName = "دقة الصورة الحالية" };
    private readonly SessionClock sessionClock = new();
    private readonly Button audioButton = new() { Text = "كتم الصوت", AutoSize = true, TabStop = false };
    /// <summary>
    /// Outgoing input frames, at most 128 waiting; WriteInput is the reader, and Send drops
    /// optional frames when it is full but closes the window for any other frame.
    /// </summary>
    private readonly Channel<byte[]> queue = Channel.CreateBounded<byte[]>(128);
    /// <summary>
    /// Buttons held inside the view (0 left, 1 right, 2 middle, per ScreenView's message mapping);
    /// this can run ahead of what has been sent.
    /// </summary>
    private readonly HashSet<int> pressedButtons = [];
    private readonly System.Windows.Forms.Timer clickTimer = new();
    private readonly System.Windows.Forms.Timer buttonTimer = new() { Interval = 250 };
    private readonly System.Windows.Forms.Timer replyTimer = new() { Interval = 4000 };
    private readonly Label commandStatus = new() { Dock = DockStyle.Bottom, Height = 24, Padding = new Padding(6, 0, 6, 0), TextAlign = ContentAlignment.MiddleRight };
    /// <summary>
    /// Bit mask of buttons (1 &lt;&lt; button) the remote side has been told are down; it travels
    /// as the detail of kind 12 and pointer-move frames.
    /// </summary>
    private int sentButtons;
    private int nextRequest;
    /// <summary>
    /// Id of the request awaiting a reply, or 0 for none; only the newest is tracked, so a new
    /// request replaces the old one.
    /// </summary>
    private int pendingRequest;
    private string? pendingInputAction;
    private readonly bool confirmsClicks;
    /// <summary>
    /// A finished single left click held until the double-click window passes; FlushClick or the
    /// click timer sends it.
    /// </summary>
    private PointerClick? pendingClick;
    /// <summary>
    /// The press currently held; no button down has been sent for it until BeginDrag turns it into
    /// a drag.
    /// </summary>
    private PointerClick? activeClick;
    private bool dragging;
    private long lastMove;
    private long pressStarted;
    /// <summary>
    /// Minimum time a press must be held before pointer movement can start a drag.
    /// </summary>
    private const int DragHoldMilliseconds = 180;

    public bool AudioMuted { get; private set; }

    public void AudioUnavailable()
    {
        audioButton.Text = "الصوت غير متاح";
        audioButton.Enabled = false;
    }

    public Viewer(
        bool allowControl,
        bool completeClicks,
        bool canMinimizeRemote,
        bool canMinimizeSharingWindow,
        bool confirmsCommands,
        bool confirmsClicks,
        bool confirmsKeys,
        Size minimumResolution,
        Size maximumResolution,
        bool audio)
    {
        this.confirmsClicks = confirmsClicks;
        this.minimumResolution = minimumResolution;
        this.maximumResolution = maximumResolution;
        Text = $"Remote Lesson {Application.ProductVersion} | شاشة صديقك";
        Size = new Size(1100, 760);
        MinimizeBox = true;
        ShowInTaskbar = true;

        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Top,
            Height = 42,
            Padding = new Padding(4),
            WrapContents = false
        };
        Button minimize = new() { Text = "تصغير نافذتي | Minimize viewer", AutoSize = true, TabStop = false };
        Button close = new() { Text = "إنهاء | Disconnect", AutoSize = true, TabStop = false };
        buttons.Controls.Add(minimize);
        if (allowControl && canMinimizeRemote)
        {
            Button minimizeRemote = new() { Text = "تصغير النافذة النشطة عند الطرف الآخر", AutoSize = true, TabStop = false };
            // A held single click is flushed first so it reaches the remote side before the
            // command.
            minimizeRemote.Click += (_, _) => { FlushClick(); SendCommand(11, confirmsCommands); screen.Focus(); };
            buttons.Controls.Add(minimizeRemote);
        }
        if (allowControl && canMinimizeSharingWindow)
        {
            Button minimizeSharingWindow = new() { Text = "تصغير نافذة المشاركة", AutoSize = true, TabStop = false };
            minimizeSharingWindow.Click += (_, _) =>
            {
                ReleaseInput();
                SendCommand(13, confirmsCommands);
                screen.Focus();
            };
            buttons.Controls.Add(minimizeSharingWindow);
        }
        if (allowControl)
        {
            Button releaseMouse = new() { Text = "إفلات أزرار الماوس | Release mouse", AutoSize = true, TabStop = false };
            releaseMouse.Click += (_, _) =>
            {
                ReleaseInput();
                if (confirmsCommands)
                    SendCommand(14, confirm: true);
                screen.Focus();
            };
            buttons.Controls.Add(releaseMouse);
        }
        buttons.Controls.Add(close);
        // An empty maximum resolution means there are no resolution controls, so the clock sits in
        // the main button row instead.
        if (maximumResolution.IsEmpty)
            buttons.Controls.Add(sessionClock);
        Shown += (_, _) => sessionClock.Start();
        // After four seconds without a matching ConfirmCommand the request is abandoned; resetting
        // pendingRequest to 0 makes any late reply for it be ignored.
        replyTimer.Tick += (_, _) =>
        {
            replyTimer.Stop();
            pendingRequest = 0;
            commandStatus.Text = pendingInputAction is null
                ? "لم يصل تأكيد من جهاز المشاركة"
                : pendingInputAction + ": لم يصل تأكيد";
            pendingInputAction = null;
        };
        Controls.Add(screen);
        if (maximumResolution.IsEmpty)
        {
            Controls.Add(buttons);
        }
        else
        {
            Panel topBar = new() { Dock = DockStyle.Top, Height = 76 };
            FlowLayoutPanel resolutionBar = new()
            {
                Dock = DockStyle.Bottom,
                Height = 34,
                Padding = new Padding(4, 0, 4, 0)
            };
            resolutionBar.Controls.Add(increaseResolution);
            resolutionBar.Controls.Add(decreaseResolution);
            resolutionBar.Controls.Add(currentResolution);
            if (audio)
            {
                audioButton.Click += (_, _) =>
                {
                    AudioMuted = !AudioMuted;
                    audioButton.Text = AudioMuted ? "تشغيل الصوت" : "كتم الصوت";
                };
                resolutionBar.Controls.Add(audioButton);
            }
            resolutionBar.Controls.Add(sessionClock);
            increaseResolution.Click += (_, _) => Send(Wire.IncreaseResolution, optional: true);
            decreaseResolution.Click += (_, _) => Send(Wire.DecreaseResolution, optional: true);
            topBar.Controls.Add(buttons);
            topBar.Controls.Add(resolutionBar);
            Controls.Add(topBar);
        }
        if (allowControl && confirmsCommands) Controls.Add(commandStatus);
        minimize.Click += (_, _) => WindowState = FormWindowState.Minimized;
        close.Click += (_, _) => Close();
        // Completing the writer lets WriteInput's loop end once the queue is drained, and later
        // TryWrite calls fail.
        screen.Disposed += (_, _) =>
        {
            queue.Writer.TryComplete();
            clickTimer.Dispose();
            buttonTimer.Dispose();
            replyTimer.Dispose();
            screen.Image?.Dispose();
            screen.Image = null;
        };
        // Without control, only display features are set up: no input handlers are attached and
        // nothing is queued.
        if (!allowControl) return;

        Shown += (_, _) => screen.Focus();
        // An initial kind 12 frame with an empty button mask.
        Send(12);
        // Every 250 ms the physical button state is checked against the pressed set, which catches
        // releases the view never received.
        buttonTimer.Tick += (_, _) => SyncButtons(PhysicalButtons());
        buttonTimer.Start();
        // Timer intervals must be positive, so a zero double-click time still gives 1 ms.
        clickTimer.Interval = Math.Max(1, SystemInformation.DoubleClickTime);
        clickTimer.Tick += (_, _) => FlushClick();

        screen.InputKey += (down, key) =>
        {
            if (screen.Image is null)
                return;
            FlushClick();
            int detail = key;
            // With key confirmation on, an Enter press carries the request id above the low 8
            // bits; request 3 gives detail 0x30D.
            if (down && key == 0x0D && confirmsKeys)
            {
                StartConfirmation("Enter");
                detail |= pendingRequest << 8;
            }
            Send(down ? (byte)5 : (byte)6, detail: detail);
        };
        screen.ButtonInput += (down, button, location, doubleClick) =>
        {
            if (down)
            {
                ButtonDown(button, location, completeClicks, doubleClick);
            }
            else
            {
                ButtonUp(button, location, completeClicks);
            }
        };
        // Losing mouse capture while buttons are held must release the
        // remote buttons.
        screen.MouseCaptureChanged += (_, _) =>
        {
            if (!screen.Capture && pressedButtons.Count > 0)
                ReleaseInput();
        };
        screen.PointerMove += (location, mask) =>
        {
            SyncButtons(mask, location);
            // A held press turns into a drag only while its button is still down, after 180 ms,
            // and once the pointer moves at least half the drag size (at least 2 px) on either
            // axis.
            if (activeClick is { } pending && !dragging)
            {
                Size threshold = SystemInformation.DragSize;
                if ((mask & 1 << pending.Button) == 0 ||
                    Environment.TickCount64 - pressStarted < DragHoldMilliseconds ||
                    (Math.Abs(location.X - pending.Location.X) < Math.Max(2, threshold.Width / 2) &&
                     Math.Abs(location.Y - pending.Location.Y) < Math.Max(2, threshold.Height / 2)))
                {
                    return;
                }
                BeginDrag();
            }
            // Moves are throttled to one per 35 ms, and uncaptured moves outside the image are
            // dropped.
            long now = Environment.TickCount64;
            if (now - lastMove < 35 || (!screen.Capture && !screen.ImageBounds.Contains(location)))
                return;
            if (!TryMapPoint(location, out int x, out int y))
                return;
            lastMove = now;
            Send(1, x, y, detail: Wire.PointerStatePresent | sentButtons, optional: true);
        };
        // Wheel events outside the image are ignored; a held click is flushed before the wheel
        // frame.
        screen.Wheel += (_, e) =>
        {
            if (screen.ImageBounds.Contains(e.Location))
            {
                FlushClick();
                SendMouse(4, e, e.Delta);
            }
        };
        // Losing focus or activation releases everything, so no remote button stays stuck down.
        screen.LostFocus += (_, _) => ReleaseInput();
        Deactivate += (_, _) => ReleaseInput();
    }

    /// <summary>
    /// Starts a press. With complete clicks off, or with a second button already held, the button
    /// down is sent at once as a drag. Otherwise the press is held as activeClick. If it repeats
    /// the waiting click of the same button within the double-click time and half the double-click
    /// size (at least 2 px), it becomes a two-count click instead.
    /// </summary>
    private void ButtonDown(int button, Point location, bool completeClicks, bool doubleClick)
    {
        if (!screen.ImageBounds.Contains(location) || !TryMapPoint(location, out int mappedX, out int mappedY))
            return;
        screen.Focus();
        // A second down for a button already held is ignored.
        if (!pressedButtons.Add(button))
            return;
        // Capture keeps move and up messages coming while the pointer leaves the view.
        screen.Capture = true;
        if (!completeClicks || pressedButtons.Count > 1)
        {
            FlushClick();
            BeginDrag();
            SendButtonDown(button, mappedX, mappedY);
            return;
        }
        long now = Environment.TickCount64;
        pressStarted = now;
        Size threshold = SystemInformation.DoubleClickSize;
        if (pendingClick is { } pending && button == pending.Button &&
            (doubleClick ||
             now - pending.Started <= SystemInformation.DoubleClickTime &&
             Math.Abs(location.X - pending.Location.X) <= Math.Max(2, threshold.Width / 2) &&
             Math.Abs(location.Y - pending.Location.Y) <= Math.Max(2, threshold.Height / 2)))
        {
            clickTimer.Stop();
            pendingClick = null;
            activeClick = pending with { Count = 2 };
            return;
        }
        FlushClick();
        activeClick = new PointerClick(button, location, mappedX, mappedY, 1, now);
    }

    private void ButtonUp(int button, Point location, bool completeClicks)
    {
        if (!pressedButtons.Remove(button))
            return;
        // A plain click is released here without any button frames; CompleteClick decides when it
        // is sent.
        if (completeClicks && activeClick is { } click && click.Button == button && !dragging)
        {
            activeClick = null;
            CompleteClick(click);
        }
        else
        {
            // A drag or an immediate press ends with a kind 3 at the release point, when the point
            // maps, and the updated mask.
            sentButtons &= ~(1 << button);
            if (TryMapPoint(location, out int x, out int y))
                Send(3, x, y, button);
            Send(12, detail: sentButtons);
            if (activeClick?.Button == button)
                activeClick = null;
        }
        // Drag state and capture end only when the last held button is released.
        if (pressedButtons.Count == 0)
        {
            dragging = false;
            screen.Capture = false;
        }
    }

    /// <summary>
    /// Turns the held click into a real press. A held double click first sends one single click, so
    /// the second press arrives as the drag's button down.
    /// </summary>
    private void BeginDrag()
    {
        if (activeClick is not { } click || dragging)
            return;
        dragging = true;
        if (click.Count == 2)
            SendClick(click with { Count = 1 });
        SendButtonDown(click.Button, click.X, click.Y);
    }

    private void SendButtonDown(int button, int x, int y)
    {
        sentButtons |= 1 << button;
        Send(2, x, y, button);
        Send(12, detail: sentButtons);
    }

    /// <summary>
    /// Bits match ScreenView's move mask: left 1, right 2, middle 4.
    /// </summary>
    private static int PhysicalButtons()
    {
        MouseButtons buttons = MouseButtons;
        return ((buttons & MouseButtons.Left) != 0 ? 1 : 0) |
               ((buttons & MouseButtons.Right) != 0 ? 2 : 0) |
               ((buttons & MouseButtons.Middle) != 0 ? 4 : 0);
    }

    /// <summary>
    /// Drops pressed buttons that are missing from mask. If none were dropped, a timer call (no
    /// location) resends the mask as a refresh, and a move sends nothing. If some were dropped, a
    /// held click is completed, or a drag ends with a kind 3 at the pointer; then capture is
    /// released when nothing is pressed and the new mask is sent.
    /// </summary>
    private void SyncButtons(int mask, Point? location = null)
    {
        if (pressedButtons.Count == 0)
            return;
        if (pressedButtons.RemoveWhere(button => (mask & 1 << button) == 0) <= 0)
        {
            if (location is null && sentButtons != 0)
                Send(12, detail: sentButtons);
            return;
        }
        sentButtons &= mask;
        if (activeClick is { } click && !pressedButtons.Contains(click.Button))
        {
            if (!dragging)
            {
                CompleteClick(click);
            }
            else if (location is { } point && TryMapPoint(point, out int x, out int y))
            {
                Send(3, x, y, click.Button);
            }
            activeClick = null;
            dragging = false;
        }
        if (pressedButtons.Count == 0)
            screen.Capture = false;
        Send(12, detail: sentButtons);
    }

    /// <summary>
    /// Only single left clicks are held back; right, middle and double clicks are sent at once.
    /// </summary>
    private void CompleteClick(PointerClick click)
    {
        if (click.Button != 0 || click.Count != 1)
        {
            SendClick(click);
            return;
        }
        pendingClick = click;
        // A single left click waits slightly past the double-click time so
        // a second press can still turn it into a double click.
        clickTimer.Interval = Math.Max(1, (int)(SystemInformation.DoubleClickTime + 50 - (Environment.TickCount64 - click.Started)));
        clickTimer.Start();
    }

    private void SendClick(PointerClick click)
    {
        int button = click.Button;
        // With click confirmation on, double and right clicks carry a request id above the low 8
        // bits of the button.
        if (confirmsClicks && (click.Count == 2 || click.Button == 1))
        {
            StartConfirmation(click.Count == 2 ? "الدبل كليك" : "الكليك اليمين");
            button |= pendingRequest << 8;
        }
        Send(click.Count == 2 ? (byte)10 : (byte)9, click.X, click.Y, button);
    }

    /// <summary>
    /// Sends a waiting single click now; with nothing waiting, it only stops the timer.
    /// </summary>
    private void FlushClick()
    {
        clickTimer.Stop();
        if (pendingClick is not { } click)
            return;
        pendingClick = null;
        SendClick(click);
    }

    private void ReleaseInput()
    {
        // Focus/deactivate/capture release can arrive during disposal.
        // Never enqueue after the UI object starts shutting down.
        if (screen.IsDisposed) return;
        FlushClick();
        pressedButtons.Clear();
        sentButtons = 0;
        dragging = false;
        activeClick = null;
        screen.Capture = false;
        // All local press state is cleared before kind 7 and a kind 12 with an empty mask are
        // sent; the flushed click goes out ahead of them.
        Send(7);
        Send(12, detail: sentButtons);
    }

    /// <summary>
    /// Without confirmation the detail is 0, so the remote side gets no id to reply to.
    /// </summary>
    private void SendCommand(byte kind, bool confirm)
    {
        if (confirm)
            StartConfirmation();
        Send(kind, detail: confirm ? pendingRequest : 0);
    }

    private void StartConfirmation(string? action = null)
    {
        // Ids cycle through 1 to 0x7FFFFF: after 0x7FFFFF the next is 0 + 1 = 1. Zero is never
        // used, and shifting by 8 stays below the sign bit.
        nextRequest = nextRequest % 0x7FFFFF + 1;
        pendingRequest = nextRequest;
        pendingInputAction = action;
        commandStatus.Text = "في انتظار تأكيد جهاز المشاركة…";
        replyTimer.Stop();
        replyTimer.Start();
    }

    /// <summary>
    /// Replies for an older or abandoned request do nothing; 0 cannot match, because ids start at
    /// 1.
    /// </summary>
    public void ConfirmCommand(int request, bool success)
    {
        if (request != pendingRequest || request == 0)
            return;
        pendingRequest = 0;
        replyTimer.Stop();
        string? action = pendingInputAction;
        commandStatus.Text = action is null
            ? success ? "تم تنفيذ الأمر" : "وصل الأمر وتعذّر تنفيذه"
            : success ? action + ": ويندوز استلم الإدخال" : action + ": ويندوز رفض الإدخال";
        pendingInputAction = null;
    }

    public void Display(byte[] frame)
    {
        using var stream = new MemoryStream(frame);
        using var source = Image.FromStream(stream);
        Image? old = screen.Image;
        // The frame is copied into a new Bitmap so the stream can be disposed. The old image is
        // disposed only after the new one is in place, so painting never sees a disposed image.
        screen.Image = new Bitmap(source);
        old?.Dispose();
        if (!maximumResolution.IsEmpty)
        {
            currentResolution.Text = $"{source.Width} × {source.Height}";
            // Reaching the maximum or minimum size disables the matching button; the resolution
            // frames are optional and may be dropped when the queue is full.
            increaseResolution.Enabled = source.Size != maximumResolution;
            decreaseResolution.Enabled = source.Size != minimumResolution;
        }
        screen.Invalidate();
    }

    /// <summary>
    /// Runs until the token cancels or the writer is completed and drained. Each wake-up copies
    /// queued frames into one buffer and writes them together.
    /// </summary>
    public async Task WriteInput(Stream stream, CancellationToken token)
    {
        byte[] batch = new byte[1024 + 2];
        while (await queue.Reader.WaitToReadAsync(token).ConfigureAwait(false))
        {
            int count = 0;
            // Batching reduces small writes over high-latency links.
            while (count + 9 <= batch.Length && queue.Reader.TryRead(out byte[]? frame))
            {
                frame.CopyTo(batch, count);
                count += frame.Length;
            }
            if (count > 0)
                await stream.WriteAsync(batch.AsMemory(0, count), token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Maps a view point to 0–65535 across the image, clamping points outside it to the edges. With
    /// an image 801 px wide, an offset of 400 gives 400 × 65535 / 800 = 32767. Images under 2 px on
    /// either side give false.
    /// </summary>
    private bool TryMapPoint(Point location, out int x, out int y)
    {
        Rectangle mapped = screen.ImageBounds;
        if (mapped.Width < 2 || mapped.Height < 2)
        {
            x = y = 0;
            return false;
        }
        x = (int)(Math.Clamp(location.X - mapped.X, 0, mapped.Width - 1) * 65535L / (mapped.Width - 1));
        y = (int)(Math.Clamp(location.Y - mapped.Y, 0, mapped.Height - 1) * 65535L / (mapped.Height - 1));
        return true;
    }

    /// <summary>
    /// Count is 1 or 2; Started is the tick count of the press, used for the double-click window
    /// and the hold timer.
    /// </summary>
    private readonly record struct PointerClick(int Button, Point Location, int X, int Y, int Count, long Started);

    private void SendMouse(byte kind, MouseEventArgs e, int detail, bool optional = false)
    {
        if (TryMapPoint(e.Location, out int x, out int y))
            Send(kind, x, y, detail, optional);
    }

    /// <summary>
    /// Frame layout: byte 0 kind, bytes 1–4 x and y as unsigned 16-bit little endian, bytes 5–8
    /// detail as signed 32-bit little endian.
    /// </summary>
    private void Send(byte kind, int x = 0, int y = 0, int detail = 0, bool optional = false)
    {
        byte[] frame = new byte[9];
        frame[0] = kind;
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(1), (ushort)x);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(3), (ushort)y);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(5), detail);
        // A failed write of a required frame, on a full or completed queue, closes the window
        // rather than losing the input.
        if (!queue.Writer.TryWrite(frame) && !optional && !IsDisposed)
            Close();
    }

    /// <summary>
    /// A focusable control that draws the frame letterboxed and turns raw mouse and key messages
    /// into the events the form handles.
    /// </summary>
    private sealed class ScreenView : Control
    {
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Image? Image { get; set; }

        public ScreenView()
        {
            BackColor = Color.FromArgb(20, 26, 31);
            DoubleBuffered = true;
            SetStyle(ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
            TabStop = true;
        }

        /// <summary>
        /// Largest rectangle with the image's aspect ratio, centred in the control. A 1920×1080
        /// image in a 1000×600 control gives scale 0.5208, a size of 1000×562 and a top offset of
        /// 19.
        /// </summary>
        public Rectangle ImageBounds
        {
            get
            {
                if (Image is null)
                    return Rectangle.Empty;
                double scale = Math.Min((double)Width / Image.Width, (double)Height / Image.Height);
                int width = (int)(scale * Image.Width);
                int height = (int)(scale * Image.Height);
                return new Rectangle((Width - width) / 2, (Height - height) / 2, width, height);
            }
        }

        public event MouseEventHandler? Wheel;
        /// <summary>
        /// Arguments are down, button index, client point and whether the message was a
        /// double-click message.
        /// </summary>
        public event Action<bool, int, Point, bool>? ButtonInput;
        public event Action<Point, int>? PointerMove;
        public event Action<bool, int>? InputKey;

        /// <summary>
        /// Mouse moves still reach base handling after PointerMove, but handled button, key and
        /// wheel messages return early and skip it.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            if (message.Msg == 0x0200 && PointerMove is not null)
            {
                long raw = message.LParam.ToInt64();
                int native = message.WParam.ToInt32();
                // WM_MOUSEMOVE flags: MK_LBUTTON 1 and MK_RBUTTON 2 stay as they are, and
                // MK_MBUTTON 0x10 moves down to 4.
                int mask = (native & 3) | ((native & 0x10) >> 2);
                PointerMove(new Point((short)raw, (short)(raw >> 16)), mask);
            }
            if (message.Msg is >= 0x0201 and <= 0x0209 && ButtonInput is not null)
            {
                // Messages 0x0201–0x0209 come in threes per button (down, up, double click), so
                // action / 3 gives the button and action % 3 the kind; a double click counts as a
                // down.
                int action = message.Msg - 0x0201;
                long raw = message.LParam.ToInt64();
                ButtonInput(action % 3 != 1, action / 3,
                    new Point((short)raw, (short)(raw >> 16)), action % 3 == 2);
                return;
            }
            // Key down and up messages, including the system-key variants, pass on the virtual key
            // code.
            if (message.Msg is 0x0100 or 0x0101 or 0x0104 or 0x0105 && InputKey is not null)
            {
                InputKey(message.Msg is 0x0100 or 0x0104, message.WParam.ToInt32());
                return;
            }
            if (message.Msg == 0x020A && Wheel is not null)
            {
                long raw = message.LParam.ToInt64();
                // Wheel message coordinates are screen-relative, unlike button messages, so they
                // are converted to client points.
                Point location = PointToClient(new Point((short)raw, (short)(raw >> 16)));
                // The wheel delta is the signed high word of WParam.
                int delta = (short)(message.WParam.ToInt64() >> 16);
                Wheel(this, new MouseEventArgs(MouseButtons.None, 0, location.X, location.Y, delta));
                return;
            }
            base.WndProc(ref message);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                // Double clicks are recognized by the viewer itself.
                parameters.ClassStyle |= 0x0008; // CS_NODBLCLKS
                return parameters;
            }
        }

        /// <summary>
        /// Every key, including arrows and Tab, reaches the control as a key message instead of
        /// being used for dialog navigation.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) => true;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Image is not null)
                e.Graphics.DrawImage(Image, ImageBounds);
        }
    }
}

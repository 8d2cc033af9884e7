namespace RemoteLesson;

/// <summary>
/// The size the shared screen is sent at. Each step moves the width by 120 px and the height
/// follows the screen's aspect ratio.
/// </summary>
internal sealed class CaptureResolution {
    private const int Step = 120;
    private readonly Size screen;
    /// <summary>
    /// Change runs on the UI thread while frames are captured on the thread pool, so the state is
    /// the width alone, one field that is read whole.
    /// </summary>
    private volatile int width;

    public CaptureResolution(Size screen) {
        this.screen = screen;
        // Wire.ReadApproval on the viewer refuses more than 3840 by 2400.
        Maximum = Fit(3840, 2400);
        Minimum = SizeFor(Math.Min(640, screen.Width));
        width = Fit(1600, 900).Width;
    }

    public Size Current => SizeFor(width);
    public Size Minimum { get; }
    public Size Maximum { get; }

    public void Change(int steps) =>
        width = Math.Min(Maximum.Width, Math.Max(Minimum.Width, width + steps * Step));

    private Size SizeFor(int width) => new(width, (int)Math.Round((double)width * screen.Height / screen.Width));

    /// <summary>The screen scaled into the box at its own aspect, or the screen where it is smaller.</summary>
    private Size Fit(int boxWidth, int boxHeight) {
        if (screen.Width <= boxWidth && screen.Height <= boxHeight) return screen;
        double scale = Math.Min((double)boxWidth / screen.Width, (double)boxHeight / screen.Height);
        return SizeFor((int)Math.Round(screen.Width * scale));
    }
}

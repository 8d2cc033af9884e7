using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace RemoteLesson;

/// <summary>The sharer's desktop: screen capture and the window in front.</summary>
internal static class Desktop {
    private const int MinimizeCommand = 6; // SW_MINIMIZE

    [DllImport("user32.dll")]
    internal static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int command);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr window);

    /// <summary>Copies bounds of the screen, scaled to size, as a JPEG.</summary>
    public static byte[] Capture(Rectangle bounds, Size size) {
        using var screen = new Bitmap(bounds.Width, bounds.Height);
        using (var graphics = Graphics.FromImage(screen))
            graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        using var scaled = new Bitmap(size.Width, size.Height);
        using (var graphics = Graphics.FromImage(scaled)) {
            graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
            graphics.DrawImage(screen, new Rectangle(Point.Empty, size));
        }
        using var buffer = new MemoryStream();
        scaled.Save(buffer, ImageFormat.Jpeg);
        return buffer.ToArray();
    }

    /// <summary>
    /// Minimizes the window in front and says whether it is now minimized. False where nothing was
    /// minimized or the Windows call is not there.
    /// </summary>
    public static bool MinimizeForegroundWindow() {
        try {
            IntPtr window = GetForegroundWindow();
            if (window == IntPtr.Zero) return false;
            ShowWindow(window, MinimizeCommand);
            return IsIconic(window);
        } catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) {
            return false;
        }
    }
}

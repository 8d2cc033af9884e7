using System.Drawing.Imaging;
using System.Windows.Forms;

/// <summary>The parts of sharing, control and device audio that run on this machine (under Xvfb).</summary>
public class JobTests
{
    [Fact]
    public void DesktopCaptureReturnsJpegOfAskedSize()
    {
        var jpeg = Desktop.Capture(new Rectangle(0, 0, 320, 200), new Size(160, 90));
        using var image = Image.FromStream(new MemoryStream(jpeg));
        Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
        Assert.Equal(new Size(160, 90), image.Size);
    }

    [Fact]
    public async Task ControlViewerWritesNineByteFramesThroughWriteInput()
    {
        var output = new MemoryStream();
        Task writing;
        using (var viewer = new Viewer(true, true, true, true, true, true, true, new Size(640, 360), new Size(1920, 1080), false))
        {
            writing = viewer.WriteInput(output, CancellationToken.None);
            viewer.Show();
            var minimizeRemote = Descendants(viewer).OfType<Button>().Single(button => button.Text == "تصغير النافذة النشطة عند الطرف الآخر");
            minimizeRemote.PerformClick();
        }
        // Disposal completes the queue; WriteInput drains it and ends.
        await writing.WaitAsync(TimeSpan.FromSeconds(5));
        var frames = output.ToArray();
        Assert.Equal(0, frames.Length % 9);
        Assert.Equal(new byte[] { 12, 0, 0, 0, 0, 0, 0, 0, 0 }, frames.Take(9));
        // Kind 11 with the first confirmation id as its little-endian detail.
        var chunks = Enumerable.Range(0, frames.Length / 9).Select(i => frames.Skip(i * 9).Take(9).ToArray());
        Assert.Contains(chunks, frame => frame.SequenceEqual(new byte[] { 11, 0, 0, 0, 0, 1, 0, 0, 0 }));
    }

    [Fact]
    public async Task HeldClickIsSentWhenTheViewerIsDeactivated()
    {
        var output = new MemoryStream();
        Task writing;
        using (var viewer = new Viewer(true, true, false, false, false, false, false, new Size(640, 360), new Size(1920, 1080), false))
        {
            writing = viewer.WriteInput(output, CancellationToken.None);
            viewer.Show();
            viewer.Display(Desktop.Capture(new Rectangle(0, 0, 320, 200), new Size(320, 200)));
            var screen = viewer.Controls[0];
            var center = (IntPtr)((screen.Height / 2 << 16) | screen.Width / 2);
            // A single left click (WM_LBUTTONDOWN, WM_LBUTTONUP) is held for the double-click wait.
            foreach (var message in new[] { 0x0201, 0x0202 })
                typeof(Control).GetMethod("WndProc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                    .Invoke(screen, [Message.Create(screen.Handle, message, IntPtr.Zero, center)]);
            typeof(Form).GetMethod("OnDeactivate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(viewer, [EventArgs.Empty]);
        }
        await writing.WaitAsync(TimeSpan.FromSeconds(5));
        var kinds = output.ToArray().Where((_, i) => i % 9 == 0).ToList();
        // The click (kind 9) goes out before the release (kind 7).
        Assert.Contains((byte)9, kinds);
        Assert.True(kinds.IndexOf(9) < kinds.IndexOf(7));
    }

    [Fact]
    public async Task SystemAudioWithoutWindowsAudioReportsFailure()
    {
        var queue = SystemAudio.CreateQueue();
        var started = new TaskCompletionSource<bool>();
        await SystemAudio.Capture(queue.Writer, started, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(await started.Task);
        Assert.True(queue.Reader.Completion.IsCompleted);

        var ended = false;
        await SystemAudio.Play(SystemAudio.CreateQueue().Reader, () => ended = true, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(ended);
    }

    private static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
}

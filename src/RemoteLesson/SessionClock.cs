/*
 * Label that shows how long sharing has lasted. Start zeroes a stopwatch and a 500 ms UI timer
 * redraws the elapsed time from it, until Stop halts the timer, resets the stopwatch and hides the
 * label.
 */
using System.Diagnostics;

namespace RemoteLesson;

internal sealed class SessionClock : Label {
    private readonly System.Windows.Forms.Timer refresh = new() { Interval = 500 };
    private readonly Stopwatch clock = new();

    public SessionClock() {
        AutoSize = true;
        Margin = new Padding(8, 8, 3, 3);
        AccessibleName = "مدة المشاركة";
        Text = "مدة المشاركة  00:00:00";
        // The hh field shows only the hours component, so the display wraps after 24 hours.
        refresh.Tick += (_, _) => Text = $"مدة المشاركة  {clock.Elapsed:hh\\:mm\\:ss}";
    }

    public void Start() {
        Text = "مدة المشاركة  00:00:00";
        clock.Restart();
        refresh.Start();
        Visible = true;
    }

    public void Stop() {
        refresh.Stop();
        clock.Reset();
        Visible = false;
    }

    protected override void Dispose(bool disposing) {
        if (disposing) refresh.Dispose();
        base.Dispose(disposing);
    }
}

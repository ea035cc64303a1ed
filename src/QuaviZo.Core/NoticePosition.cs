namespace QuaviZo.Core;

public sealed record NoticeMonitor(string Name, bool Primary, int Left, int Top, int Width, int Height);

public sealed record NoticePosition(double X, double Y, string? Monitor = null)
{
    public static NoticePosition Default { get; } = new(1, 0);
    private const int Inset = 8;

    /// <summary>
    /// A name that matches no monitor falls back to the primary monitor, then the first; an empty
    /// list throws.
    /// </summary>
    public NoticeMonitor Resolve(IReadOnlyList<NoticeMonitor> monitors) =>
        monitors.FirstOrDefault(monitor => monitor.Name == Monitor) ?? Primary(monitors);

    public (int X, int Y) Place(IReadOnlyList<NoticeMonitor> monitors, int width, int height)
    {
        // Example: a 1920-wide monitor and a 300-wide window at X=1 give Left+8+1604, leaving 8px
        // on the right.
        var monitor = Resolve(monitors);
        // Users see screen-left as "left", so 0 is always the monitor's leftmost edge.
        // 8px inset keeps the compact notice just inside the screen instead of touching it.
        var x = monitor.Left + Inset + (int)Math.Round(Clamp(X) * Math.Max(0, monitor.Width - width - Inset * 2));
        // Y=0 is top, 1 is bottom; windows are top-anchored rather than bottom-anchored.
        var y = monitor.Top + Inset + (int)Math.Round(Clamp(Y) * Math.Max(0, monitor.Height - height - Inset * 2));
        return (x, y);
    }

    // Store a normalized position inside the nearest monitor's usable inset area.
    public static NoticePosition At(IReadOnlyList<NoticeMonitor> monitors, int left, int top, int width, int height)
    {
        var centerX = left + width / 2;
        var centerY = top + height / 2;
        // Squared distance is zero for any monitor containing the center; ties go to the earliest
        // monitor.
        var monitor = monitors.MinBy(candidate => DistanceTo(candidate, centerX, centerY));
        return new NoticePosition(
            Fraction(left - monitor.Left - Inset, monitor.Width - width - Inset * 2),
            Fraction(top - monitor.Top - Inset, monitor.Height - height - Inset * 2),
            monitor.Name);
    }

    private static long DistanceTo(NoticeMonitor monitor, int x, int y)
    {
        var dx = Math.Max(Math.Max(monitor.Left - x, x - (monitor.Left + monitor.Width - 1)), 0);
        var dy = Math.Max(Math.Max(monitor.Top - y, y - (monitor.Top + monitor.Height - 1)), 0);
        // Long arithmetic keeps large squared offsets from overflowing int.
        return (long)dx * dx + (long)dy * dy;
    }

    private static NoticeMonitor Primary(IReadOnlyList<NoticeMonitor> monitors) =>
        monitors.FirstOrDefault(monitor => monitor.Primary) ?? monitors[0];

    /// <summary>
    /// A window filling the usable area stores 0, matching Place's Math.Max(0, ...).
    /// </summary>
    private static double Fraction(int offset, int range) =>
        range > 0 ? Clamp((double)offset / range) : 0;

    private static double Clamp(double value) =>
        double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;
}

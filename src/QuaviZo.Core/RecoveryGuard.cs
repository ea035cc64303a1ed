/*
 * Detects stalls in a tick stream and times a grace period after each one, with all state guarded
 * by one lock; Resume restarts both timestamps as if a tick had just arrived.
 */
namespace QuaviZo.Core;

public sealed class RecoveryGuard(TimeProvider clock)
{
    private readonly object gate = new();
    private long lastTick = clock.GetTimestamp();
    private long graceStarted = clock.GetTimestamp();

    public bool ObserveTick()
    {
        lock (gate)
        {
            long now = clock.GetTimestamp();
            // A gap of more than five seconds since the previous tick (or since construction)
            // counts as a stall. For example, ticks at 0 s and 7 s restart the grace period at 7
            // s, so CanRecover turns true at 22 s.
            bool stalled = clock.GetElapsedTime(lastTick, now) > TimeSpan.FromSeconds(5);
            lastTick = now;
            if (stalled)
            {
                graceStarted = now;
            }

            return stalled;
        }
    }

    public void Resume()
    {
        lock (gate)
        {
            lastTick = clock.GetTimestamp();
            graceStarted = lastTick;
        }
    }

    public bool CanRecover
    {
        get
        {
            lock (gate)
            {
                return clock.GetElapsedTime(graceStarted) >= TimeSpan.FromSeconds(15);
            }
        }
    }
}

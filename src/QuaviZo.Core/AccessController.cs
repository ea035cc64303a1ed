namespace QuaviZo.Core;

/// <summary>
/// Decides whether the kiosk is locked. Everything is judged on the server's clock: the offset
/// between the state's ServerTime and its receipt is added to the local clock, so a wrong local
/// clock neither opens nor closes the kiosk.
/// </summary>
public sealed class AccessController(TimeProvider clock)
{
    private readonly object gate = new();
    private DeviceState? state;
    private TimeSpan offset;
    private DateTimeOffset? overrideUntil;
    private bool manuallyLocked;

    /// <summary>
    /// An invalid state throws before anything changes, so the previous state stays in force.
    /// </summary>
    public void Accept(DeviceState state)
    {
        DeviceStateJson.Validate(state);
        lock (gate) Adopt(state, clock.GetUtcNow());
    }

    /// <summary>
    /// Adopts a cached state only while it is still valid on the server's clock.
    /// </summary>
    public bool Restore(CachedState cached)
    {
        DeviceStateJson.Validate(cached.State);
        lock (gate)
        {
            if (clock.GetUtcNow() + (cached.State.ServerTime - cached.ReceivedAtUtc) >= cached.State.CacheValidUntil) return false;
            Adopt(cached.State, cached.ReceivedAtUtc);
            return true;
        }
    }

    public LockDecision Evaluate()
    {
        lock (gate) return Decide(Now());
    }

    /// <summary>
    /// Staff unlock; it clears a manual lock and works without a state, so an offline kiosk can be
    /// opened.
    /// </summary>
    public void Override(TimeSpan duration)
    {
        lock (gate) { manuallyLocked = false; overrideUntil = Now() + duration; }
    }

    public void LockNow()
    {
        lock (gate) { overrideUntil = null; manuallyLocked = true; }
    }

    public void ResumeBookings()
    {
        lock (gate) { overrideUntil = null; manuallyLocked = false; }
    }

    public LocalAccess ExportLocalAccess()
    {
        lock (gate) return new LocalAccess(overrideUntil, manuallyLocked);
    }

    public void RestoreLocalAccess(LocalAccess access)
    {
        lock (gate) { overrideUntil = access.OverrideUntil; manuallyLocked = access.ManuallyLocked; }
    }

    /// <summary>
    /// Drops the state and all staff access, so nothing stays unlocked.
    /// </summary>
    public void Revoke()
    {
        lock (gate) { state = null; offset = TimeSpan.Zero; overrideUntil = null; manuallyLocked = false; }
    }

    /// <summary>
    /// An update may install only while locked and with no access window active or starting within
    /// the lead time.
    /// </summary>
    public bool CanInstallUpdate(TimeSpan lead)
    {
        lock (gate)
        {
            var now = Now();
            return Decide(now).IsLocked && state?.AccessWindows.Any(window => window.StartsAt < now + lead && window.EndsAt > now) != true;
        }
    }

    private LockDecision Decide(DateTimeOffset now)
    {
        if (manuallyLocked) return new LockDecision(true, "manual", null, null);
        if (overrideUntil > now) return new LockDecision(false, "override", overrideUntil, overrideUntil - now);
        if (state is null) return new LockDecision(true, "no-state", null, null);
        if (now >= state.CacheValidUntil) return new LockDecision(true, "expired", null, null);
        // The window that holds now is carried through every window that overlaps or touches it,
        // so back-to-back bookings are one unlock.
        DateTimeOffset? until = null;
        foreach (var window in state.AccessWindows.OrderBy(window => window.StartsAt))
        {
            if (until is null ? window.StartsAt <= now && now < window.EndsAt : window.StartsAt <= until)
                until = until > window.EndsAt ? until : window.EndsAt;
        }
        return until is null
            ? new LockDecision(true, "no-booking", null, null)
            : new LockDecision(false, "booking", until, until - now);
    }

    private void Adopt(DeviceState value, DateTimeOffset receivedAt)
    {
        state = value;
        offset = value.ServerTime - receivedAt;
    }

    private DateTimeOffset Now() => clock.GetUtcNow() + offset;
}

using Microsoft.Extensions.Time.Testing;
using QuaviZo.Core;

namespace QuaviZo.Core.Tests;

public class AccessControllerTests
{
    private static readonly DateTimeOffset Noon = Samples.Noon;
    private readonly FakeTimeProvider clock = new(Noon);
    private readonly AccessController controller;

    public AccessControllerTests() => controller = new AccessController(clock);

    private static AccessWindow Window(int fromMinutes, int toMinutes) =>
        new(Noon.AddMinutes(fromMinutes), Noon.AddMinutes(toMinutes));

    [Fact]
    public void ABookingUnlocksUntilTheEndOfEveryWindowThatTouchesIt()
    {
        // Windows -10..20, 20..40 and 30..90 touch or overlap in a chain reaching +90 minutes, and
        // they are given out of order. The window 100..120 lies past a 10-minute gap and is left
        // out.
        controller.Accept(Samples.State(Noon, Window(30, 90), Window(-10, 20), Window(20, 40), Window(100, 120)));

        var decision = controller.Evaluate();

        Assert.Equal(new LockDecision(false, "booking", Noon.AddMinutes(90), TimeSpan.FromMinutes(90)), decision);
        Assert.Equal("unlocked", DevicePairing.ReportedState(decision));
    }

    [Fact]
    public void AGapBetweenWindowsLocksAndAnExpiredStateLocks()
    {
        controller.Accept(Samples.State(Noon, Window(-10, 20), Window(25, 40)));
        clock.Advance(TimeSpan.FromMinutes(22));
        // At +22 minutes, now falls in the gap between 20 and 25.
        Assert.Equal(new LockDecision(true, "no-booking", null, null), controller.Evaluate());

        controller.Accept(Samples.State(Noon.AddMinutes(22), Window(0, 600)));
        clock.Advance(TimeSpan.FromHours(4));
        // The window still runs for hours at this point, so "expired" comes from the state's age,
        // not from the bookings.
        Assert.Equal("expired", controller.Evaluate().Reason);
    }

    [Fact]
    public void StaffActionsTakePrecedenceUntilBookingsResume()
    {
        // Override works with no state at all.
        Assert.Equal("no-state", controller.Evaluate().Reason);
        controller.Override(TimeSpan.FromMinutes(10));
        Assert.Equal(new LockDecision(false, "override", Noon.AddMinutes(10), TimeSpan.FromMinutes(10)), controller.Evaluate());

        controller.Accept(Samples.State(Noon, Window(0, 60)));
        // A manual lock beats a booking that covers now.
        controller.LockNow();
        Assert.Equal(new LockDecision(true, "manual", null, null), controller.Evaluate());

        controller.Override(TimeSpan.FromMinutes(10));
        clock.Advance(TimeSpan.FromMinutes(11));
        // The new override replaced the manual lock. Once the override ends at +10 minutes, the
        // booking decides again.
        Assert.Equal("booking", controller.Evaluate().Reason);

        controller.LockNow();
        controller.ResumeBookings();
        Assert.Equal("booking", controller.Evaluate().Reason);
    }

    [Fact]
    public void RevokeDropsTheStateAndStaffAccess()
    {
        controller.Accept(Samples.State(Noon, Window(0, 60)));
        controller.Override(TimeSpan.FromMinutes(10));

        controller.Revoke();

        Assert.Equal(new LockDecision(true, "no-state", null, null), controller.Evaluate());
        Assert.Equal(new LocalAccess(null, false), controller.ExportLocalAccess());
    }

    [Fact]
    public void RestoreAdoptsOnlyAFreshCacheJudgedOnTheServerClock()
    {
        // The local clock runs three hours behind the server; receipt and now share that error.
        var skewed = new FakeTimeProvider(Noon.AddHours(-3).AddMinutes(30));
        var restored = new AccessController(skewed);
        // Received at local -3:00, 30 minutes before local now. Judged on the server clock, now is
        // +30 minutes, which leaves 30 minutes of the window ending at +60.
        var cached = new CachedState(Samples.State(Noon, Window(0, 60)), Noon.AddHours(-3));

        Assert.True(restored.Restore(cached));
        Assert.Equal(new LockDecision(false, "booking", Noon.AddMinutes(60), TimeSpan.FromMinutes(30)), restored.Evaluate());

        skewed.Advance(TimeSpan.FromHours(4));
        // Four hours later, the same cache is no longer fresh and is refused.
        Assert.False(new AccessController(skewed).Restore(cached));
    }

    [Fact]
    public void LocalAccessCarriesAcrossARestart()
    {
        controller.Accept(Samples.State(Noon));
        controller.Override(TimeSpan.FromMinutes(10));
        var saved = controller.ExportLocalAccess();

        var restarted = new AccessController(clock);
        restarted.Restore(new CachedState(Samples.State(Noon), Noon));
        restarted.RestoreLocalAccess(saved);

        Assert.Equal("override", restarted.Evaluate().Reason);
        // A manual lock outranks the saved override.
        restarted.RestoreLocalAccess(new LocalAccess(null, true));
        Assert.Equal("manual", restarted.Evaluate().Reason);
    }

    [Fact]
    public void UpdatesInstallOnlyWhileLockedWithNoBookingWithinTheLead()
    {
        controller.Accept(Samples.State(Noon, Window(5, 60)));
        // The next booking starts in 5 minutes, which is outside a 2-minute lead but inside a
        // 10-minute one.
        Assert.True(controller.CanInstallUpdate(TimeSpan.FromMinutes(2)));
        Assert.False(controller.CanInstallUpdate(TimeSpan.FromMinutes(10)));

        clock.Advance(TimeSpan.FromMinutes(6));
        // At +6 minutes the booking has unlocked the screen, so no lead allows an install.
        Assert.False(controller.CanInstallUpdate(TimeSpan.Zero));
    }

    [Fact]
    public void AnInvalidStateThrowsAndKeepsThePreviousOne()
    {
        controller.Accept(Samples.State(Noon, Window(0, 60)));

        // Rejected with an exception, and the earlier state still decides.
        Assert.Throws<InvalidDataException>(() => controller.Accept(Samples.State(Noon) with { StaffPin = "x" }));
        Assert.Equal("booking", controller.Evaluate().Reason);
    }
}

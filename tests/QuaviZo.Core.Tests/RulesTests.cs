using System.Globalization;
using Microsoft.Extensions.Time.Testing;
using QuaviZo.Core;

namespace QuaviZo.Core.Tests;

public class StaffPinTests
{
    [Theory]
    [InlineData("1234", "1234", true)]
    [InlineData("12345678", "12345678", true)]
    [InlineData("1235", "1234", false)]
    [InlineData("123", "123", false)]
    [InlineData("123456789", "123456789", false)]
    [InlineData("12a4", "12a4", false)]
    [InlineData("1234", null, false)]
    public void OnlyAWellFormedStoredPinMatches(string entered, string? expected, bool matches) =>
        Assert.Equal(matches, StaffPin.Matches(entered, expected));
}

public class NoticePositionTests
{
    private static readonly NoticeMonitor[] Monitors =
    [
        new("DISPLAY1", false, -1280, 0, 1280, 1024),
        new("DISPLAY2", true, 0, 0, 1920, 1080),
    ];

    [Fact]
    public void PlaceKeepsTheInsetAndAtStoresWhatPlaceGives()
    {
        var position = new NoticePosition(1, 0.5, "DISPLAY1");

        var (x, y) = position.Place(Monitors, 300, 100);

        Assert.Equal((-1280 + 8 + 964, 8 + 454), (x, y));
        Assert.Equal(position, NoticePosition.At(Monitors, x, y, 300, 100));
    }

    [Fact]
    public void AnUnknownMonitorFallsBackToThePrimary()
    {
        Assert.Equal((8, 8), new NoticePosition(0, 0, "DISPLAY9").Place(Monitors, 300, 100));
        Assert.Equal("DISPLAY2", NoticePosition.At(Monitors, 5000, 40, 300, 100).Monitor);
    }
}

public class ScreenLanguageTests
{
    [Theory]
    [InlineData("fi", "sv-SE", "fi")]
    [InlineData("xx", "sv-SE", "sv")]
    [InlineData(null, "de-DE", "en")]
    public void ASupportedSavedChoiceWinsThenTheSystemThenEnglish(string? saved, string system, string expected) =>
        Assert.Equal(expected, ScreenLanguage.Resolve(saved, new CultureInfo(system)));

    [Fact]
    public void OnlyNonEnglishPagesGetALanguagePrefix()
    {
        var page = new Uri("https://localhost:5081/display/?bay=1");

        Assert.Equal(page, ScreenLanguage.LocalizePageUrl(page, "en"));
        Assert.Equal(new Uri("https://localhost:5081/fi/display/?bay=1"), ScreenLanguage.LocalizePageUrl(page, "fi"));
    }
}

public class DevicePairingTests
{
    [Fact]
    public void CodesAreNormalised() => Assert.Equal("AB12CD", DevicePairing.NormalizeCode(" ab-12 cd\t"));

    [Theory]
    [InlineData(true, "manual", "staff-lock")]
    [InlineData(false, "override", "staff-unlock")]
    [InlineData(true, "expired", "locked")]
    [InlineData(false, "booking", "unlocked")]
    public void StaffReasonsAreReportedBeforeTheLockFlag(bool locked, string reason, string reported) =>
        Assert.Equal(reported, DevicePairing.ReportedState(new LockDecision(locked, reason, null, null)));
}

public class RecoveryGuardTests
{
    [Fact]
    public void RecoveryWaitsOutTheGraceAfterStartAndAfterEveryStall()
    {
        var clock = new FakeTimeProvider(Samples.Noon);
        var guard = new RecoveryGuard(clock);
        Assert.False(guard.CanRecover);

        for (var second = 0; second < 15; second++) { clock.Advance(TimeSpan.FromSeconds(1)); Assert.False(guard.ObserveTick()); }
        Assert.True(guard.CanRecover);

        clock.Advance(TimeSpan.FromSeconds(6));
        Assert.True(guard.ObserveTick());
        Assert.False(guard.CanRecover);

        clock.Advance(TimeSpan.FromSeconds(15));
        Assert.True(guard.CanRecover);
        guard.Resume();
        Assert.False(guard.CanRecover);
    }
}

public class UpdateScheduleTests
{
    [Fact]
    public void IdleTimeCountsFromTheFirstAvailableObservationAndResets()
    {
        var clock = new FakeTimeProvider(Samples.Noon);
        var schedule = new UpdateSchedule(clock);
        Assert.False(schedule.IsDue(TimeSpan.Zero));

        schedule.Observe(true);
        clock.Advance(TimeSpan.FromMinutes(3));
        schedule.Observe(true);
        clock.Advance(TimeSpan.FromMinutes(2));
        Assert.True(schedule.IsDue(TimeSpan.FromMinutes(5)));

        schedule.Observe(false);
        schedule.Observe(true);
        Assert.False(schedule.IsDue(TimeSpan.FromMinutes(5)));
    }
}

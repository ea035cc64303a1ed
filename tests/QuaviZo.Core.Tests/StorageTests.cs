using System.Text.Json;
using QuaviZo.Core;

namespace QuaviZo.Core.Tests;

public class DeviceStateJsonTests
{
    [Fact]
    public void AValidStatePasses() => DeviceStateJson.Validate(Samples.State(Samples.Noon));

    public static TheoryData<DeviceState> Invalid()
    {
        var valid = Samples.State(Samples.Noon);
        return new()
        {
            valid with { CacheValidUntil = valid.ServerTime },
            valid with { CacheValidUntil = valid.ServerTime.AddDays(2) },
            valid with { AccessWindows = [new AccessWindow(Samples.Noon, Samples.Noon)] },
            valid with { AccessWindows = [.. Enumerable.Repeat(new AccessWindow(Samples.Noon, Samples.Noon.AddHours(1)), 501)] },
            valid with { StaffPin = "12a4" },
            valid with { Display = valid.Display with { VenueName = " " } },
            valid with { Display = valid.Display with { BookingUrl = new Uri("http://book.example.com/") } },
        };
    }

    [Theory]
    [MemberData(nameof(Invalid))]
    public void InvalidStatesAreRefused(DeviceState state) =>
        Assert.Throws<InvalidDataException>(() => DeviceStateJson.Validate(state));

    [Fact]
    public void MissingRequiredMembersFailToDeserialise()
    {
        var json = JsonSerializer.Serialize(Samples.State(Samples.Noon), DeviceStateJson.Options);
        var withoutWindows = json.Replace("\"accessWindows\"", "\"ignored\"");
        Assert.Null(JsonSerializer.Deserialize<DeviceState>(json.Replace("\"staffPin\":\"1234\",", ""), DeviceStateJson.Options)!.StaffPin);
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<DeviceState>(withoutWindows, DeviceStateJson.Options));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<CachedState>($"{{\"state\":{json}}}", DeviceStateJson.Options));
    }
}

public class StateStoreTests
{
    [Fact]
    public void WrittenValuesReadBackAndMissingOrCorruptFilesReadAsNull()
    {
        var store = new StateStore(Samples.TemporaryDirectory());
        store.Write("position.json", new NoticePosition(0.25, 1, "DISPLAY2"));
        File.WriteAllText(Path.Combine(store.DirectoryPath, "corrupt.json"), "{\"x\":");

        Assert.Equal(new NoticePosition(0.25, 1, "DISPLAY2"), store.Read<NoticePosition>("position.json"));
        Assert.Null(store.Read<NoticePosition>("missing.json"));
        Assert.Null(store.Read<NoticePosition>("corrupt.json"));
        Assert.Single(Directory.GetFiles(store.DirectoryPath, "position.json*"));
    }
}

public class StaffEventQueueTests
{
    [Fact]
    public void EventsArePeekedOldestFirstAndOnlyTheNewest500AreKept()
    {
        var queue = new StaffEventQueue(new StateStore(Samples.TemporaryDirectory()));
        for (var index = 0; index < 502; index++) queue.Add("staff-lock", Samples.Noon.AddSeconds(index));

        var events = queue.Peek(1000);

        Assert.Equal(500, events.Length);
        Assert.Equal(Samples.Noon.AddSeconds(2), events[0].OccurredAt);
        Assert.Equal(Samples.Noon.AddSeconds(501), events[^1].OccurredAt);
    }

    [Fact]
    public void RemoveKeepsEventsAddedWhileUploading()
    {
        var queue = new StaffEventQueue(new StateStore(Samples.TemporaryDirectory()));
        queue.Add("staff-unlock", Samples.Noon);
        var uploading = queue.Peek(100);
        queue.Add("staff-lock", Samples.Noon.AddMinutes(1));

        queue.Remove(uploading);

        Assert.Equal("staff-lock", Assert.Single(queue.Peek(100)).Type);
    }
}

public class ProcessCoordinatorTests
{
    [Fact]
    public void StopRequestsMaintenanceAndPausesAreActiveOnlyUntilTheyExpire()
    {
        var store = new StateStore(Samples.TemporaryDirectory());
        Assert.False(ProcessCoordinator.StopRequested(store));
        Assert.False(ProcessCoordinator.RecoveryPaused(store));

        ProcessCoordinator.RequestStop(store);
        Assert.True(ProcessCoordinator.StopRequested(store));

        store.Write("stop-request.json", new StopRequest(DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddSeconds(-1)));
        Assert.False(ProcessCoordinator.StopRequested(store));

        store.Write("update-maintenance.json", new UpdateMaintenance(1, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddMinutes(5)));
        Assert.True(ProcessCoordinator.StopRequested(store));

        store.Write("lifecycle-pause.json", new LifecyclePause("Suspended", DateTimeOffset.UtcNow.AddMinutes(1)));
        Assert.True(ProcessCoordinator.RecoveryPaused(store));
        store.Write("lifecycle-pause.json", new LifecyclePause("Suspended", DateTimeOffset.UtcNow.AddSeconds(-1)));
        Assert.False(ProcessCoordinator.RecoveryPaused(store));
    }
}

public class LocalLogTests
{
    [Fact]
    public void AFilePast5MiBMovesToGenerationOne()
    {
        var directory = Samples.TemporaryDirectory();
        var path = Path.Combine(directory, "logs", "desktop.jsonl");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, new string('x', 5 * 1024 * 1024 + 1));

        new LocalLog(directory, "desktop").Write("desktop-started", new { pid = 1 });

        Assert.Equal(5 * 1024 * 1024 + 1, new FileInfo(path + ".1").Length);
        Assert.Contains("\"evt\":\"desktop-started\"", File.ReadAllText(path));
    }
}

using System.Diagnostics;
using QuaviZo.Core;

namespace QuaviZo.Core.Tests;

public class WatchdogTests
{
    [Fact]
    public async Task TheWatchdogReportsItsHealthRestartsAStaleDesktopAndStopsOnRequest()
    {
        var directory = Samples.TemporaryDirectory();
        var store = new StateStore(directory);
        var logPath = Path.Combine(directory, "logs", "watchdog.jsonl");
        var stale = DateTimeOffset.UtcNow.AddMinutes(-5);
        store.Write("desktop-health.json", new ProcessHealth(Environment.ProcessId, stale, stale, false));
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "QuaviZo.Watchdog.exe" : "QuaviZo.Watchdog"));
        foreach (var argument in ClientOptions.Parse(["--data-dir", directory]).ToArguments().Append("--watchdog-process"))
            start.ArgumentList.Add(argument);
        using var watchdog = Process.Start(start)!;
        try
        {
            await Until(() => store.Read<ProcessHealth>("watchdog-health.json")?.ProcessId == watchdog.Id, 10);
            Assert.DoesNotContain("desktop-restart", File.ReadAllText(logPath));

            // A new guard allows recovery after 15 seconds; no desktop executable exists here.
            await Until(() => File.ReadAllText(logPath).Contains("\"evt\":\"desktop-restart-failed\""), 30);

            ProcessCoordinator.RequestStop(store);
            Assert.True(watchdog.WaitForExit(TimeSpan.FromSeconds(5)));
            Assert.Contains("\"evt\":\"watchdog-stopped\"", File.ReadAllText(logPath));
        }
        finally
        {
            if (!watchdog.HasExited) watchdog.Kill();
        }
    }

    private static async Task Until(Func<bool> condition, int seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the watchdog.");
            await Task.Delay(200);
        }
    }
}

using System.Diagnostics;
using QuaviZo.Core;

namespace QuaviZo.Watchdog;

/// <summary>
/// Started beside the lock-test desktop. Once a second it writes its own health, which the desktop
/// checks, and restarts the desktop when it is gone or has stopped ticking, until a stop is
/// requested.
/// </summary>
internal static class Program
{
    private static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan SpawnInterval = TimeSpan.FromSeconds(5);

    private static void Main(string[] args)
    {
        var options = ClientOptions.Parse(args);
        var store = new StateStore(options.DataDirectory);
        var log = new LocalLog(options.DataDirectory, "watchdog");
        // A second watchdog for the same data directory exits at once.
        using var instance = ProcessCoordinator.AcquireInstance(options.DataDirectory, "watchdog", out var acquired);
        if (!acquired) return;
        try
        {
            log.Write("watchdog-started", new { pid = Environment.ProcessId });
            Watch(options, store, log);
            log.Write("watchdog-stopped", null);
        }
        finally
        {
            instance.ReleaseMutex();
        }
    }

    private static void Watch(ClientOptions options, StateStore store, LocalLog log)
    {
        using var current = Process.GetCurrentProcess();
        var startedAt = new DateTimeOffset(current.StartTime.ToUniversalTime());
        var desktopPath = Path.Combine(AppContext.BaseDirectory, "QuaviZo.Desktop.exe");
        var guard = new RecoveryGuard(TimeProvider.System);
        var lastSpawn = DateTimeOffset.MinValue;
        // A quit, an uninstall or an update in progress ends the loop.
        while (!ProcessCoordinator.StopRequested(store))
        {
            var now = DateTimeOffset.UtcNow;
            store.Write("watchdog-health.json", new ProcessHealth(Environment.ProcessId, startedAt, now, Debugger.IsAttached));
            guard.ObserveTick();
            // Nothing is restarted while the session closes or the machine sleeps, just after a
            // stall, or within five seconds of the last attempt.
            if (!ProcessCoordinator.RecoveryPaused(store) && guard.CanRecover && now - lastSpawn >= SpawnInterval)
            {
                var health = store.Read<ProcessHealth>("desktop-health.json");
                using var process = health is null
                    ? null
                    : ProcessCoordinator.FindProcess(health.ProcessId, health.ProcessStartedAtUtc);
                if (process is null || (!health!.DebuggerAttached && now - health.LastTickAtUtc > StaleAfter))
                {
                    lastSpawn = now;
                    try
                    {
                        process?.Kill();
                        ProcessCoordinator.Spawn(desktopPath, options, "--spawn-desktop");
                        log.Write("desktop-restart-requested", null);
                    }
                    catch (Exception error)
                    {
                        log.Write("desktop-restart-failed", new { error.Message });
                    }
                }
            }
            Thread.Sleep(TimeSpan.FromSeconds(1));
        }
    }
}

/*
 * Decides on each launch whether this process exits at once, only spawns another process, or runs
 * the desktop application, based on its arguments and on marker files in the data directory's
 * StateStore. Launches with --spawn-desktop or --spawn-watchdog start a child with
 * --desktop-process or --watchdog-process and then exit. A full run holds a named "desktop"
 * instance so a second copy exits. It records its launch arguments in client-launch.json for
 * StopInstalledClient, which the Velopack uninstall hook runs to request a stop and remove the
 * startup shortcut. SessionMessageFilter turns Windows end-of-session messages into lifecycle
 * events.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Sentry;
using QuaviZo.Core;
using QuaviZo.Windows;
using Velopack;
using Velopack.Locators;

namespace QuaviZo.Desktop;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Velopack hooks are set up before any option parsing; updates are not applied
        // automatically at startup, and uninstall runs StopInstalledClient.
        VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .OnBeforeUninstallFastCallback(_ => StopInstalledClient())
            .Run();
        var options = ClientOptions.Parse(args);
        var state = new StateStore(options.DataDirectory);
        // Main respawns this same executable with --desktop-process, so a missing process path is
        // fatal.
        var applicationPath = Environment.ProcessPath ?? throw new InvalidOperationException("Missing application path.");
        var watchdogPath = Path.Combine(AppContext.BaseDirectory, "QuaviZo.Watchdog.exe");
        // Only a stored Enabled of false stops an autostart launch; a missing file or a null
        // Enabled lets it continue.
        if (args.Contains("--autostart")
            && state.Read<AutostartSettings>("autostart-settings.json")?.Enabled == false)
        {
            return;
        }

        // After an update or at autostart, leftover maintenance, stop and pause markers are
        // cleared so they cannot block a fresh start; any other launch exits while the stored
        // maintenance window is still active at the current UTC time.
        if (args.Contains("--after-update") || args.Contains("--autostart"))
        {
            state.Delete("update-maintenance.json");
            state.Delete("stop-request.json");
            state.Delete("lifecycle-pause.json");
        }
        else if (state.Read<UpdateMaintenance>("update-maintenance.json")?.IsActive(DateTimeOffset.UtcNow) == true)
        {
            return;
        }

        // Coordinator-driven launches give up while recovery is paused, whereas any other launch
        // clears the pause marker.
        var launcherInvocation = args.Any(argument =>
            argument is "--spawn-desktop" or "--spawn-watchdog" or "--desktop-process");
        if (launcherInvocation && ProcessCoordinator.RecoveryPaused(state))
        {
            return;
        }

        if (!launcherInvocation)
        {
            state.Delete("lifecycle-pause.json");
        }

        // In launcher mode the process never takes the instance or starts the UI; it checks for a
        // stop request, starts the real desktop process and exits.
        if (args.Contains("--spawn-desktop"))
        {
            if (!ProcessCoordinator.StopRequested(state))
            {
                ProcessCoordinator.Spawn(applicationPath, options, "--desktop-process");
            }

            return;
        }

        if (args.Contains("--spawn-watchdog"))
        {
            if (!ProcessCoordinator.StopRequested(state))
            {
                ProcessCoordinator.Spawn(watchdogPath, options, "--watchdog-process");
            }

            return;
        }

        // In lock-test mode a direct launch clears the stop and maintenance markers, starts both
        // the desktop and watchdog processes, and exits.
        if (options.LockTest && !args.Contains("--desktop-process"))
        {
            state.Delete("stop-request.json");
            state.Delete("update-maintenance.json");
            ProcessCoordinator.Spawn(applicationPath, options, "--desktop-process");
            ProcessCoordinator.Spawn(watchdogPath, options, "--watchdog-process");
            return;
        }

        // A spawned --desktop-process keeps the markers, so a stop requested after it was spawned
        // is still seen by the check below.
        if (!args.Contains("--desktop-process"))
        {
            state.Delete("stop-request.json");
            state.Delete("update-maintenance.json");
        }

        // A second running copy gets acquired false and exits; the stop request is checked again
        // after the instance is held.
        using var instance = ProcessCoordinator.AcquireInstance(options.DataDirectory, "desktop", out var acquired);
        if (!acquired || ProcessCoordinator.StopRequested(state))
        {
            return;
        }

        // Saving the options as an argument array lets StopInstalledClient parse the same data
        // directory at uninstall time; nothing is written when Velopack reports no root directory.
        var velopack = VelopackLocator.Current;
        if (!string.IsNullOrEmpty(velopack.RootAppDir))
        {
            File.WriteAllText(
                Path.Combine(velopack.RootAppDir, "client-launch.json"),
                JsonSerializer.Serialize(options.ToArguments().ToArray()));
        }

        // Crash reporting starts only after the single-instance check. A zero init flush timeout
        // keeps startup from waiting on cached events, disposal waits at most two seconds, and the
        // cache lives under the data directory.
        using var diagnostics = SentrySdk.Init(configuration =>
        {
            configuration.Dsn = BuildConfiguration.Current.SentryDsn;
            configuration.Release = BuildInfo.SentryRelease;
            configuration.Environment = BuildConfiguration.Current.Environment;
            configuration.IsGlobalModeEnabled = true;
            configuration.AutoSessionTracking = true;
            configuration.SendDefaultPii = true;
            configuration.InitCacheFlushTimeout = TimeSpan.Zero;
            configuration.ShutdownTimeout = TimeSpan.FromSeconds(2);
            configuration.CacheDirectoryPath = Path.Combine(options.DataDirectory, "sentry-desktop");
        });
        SentrySdk.ConfigureScope(scope => scope.SetTag("component", "desktop"));

        var application = new DesktopApplication(options);
        // Handled is left unset, so WPF's default handling of the exception still follows the
        // report.
        application.DispatcherUnhandledException += (_, error) =>
        {
            application.ReportCrash(error.Exception);
        };
        try
        {
            application.Run();
        }
        finally
        {
            // Background tasks are awaited synchronously before the instance is released, so a new
            // instance cannot start while this one is still finishing work.
            application.WaitForBackgroundTasksAsync().GetAwaiter().GetResult();
            instance.ReleaseMutex();
        }
    }

    private static void StopInstalledClient()
    {
        // BaseDirectory ends with a separator, so it is trimmed before taking the parent; for
        // example, C:\App\current\ gives C:\App.
        var installation = Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))!;
        var launchConfiguration = Path.Combine(installation, "client-launch.json");
        // A missing file or a JSON null gives an empty argument list, so ClientOptions.Parse uses
        // its defaults.
        var launchArguments = File.Exists(launchConfiguration)
            ? JsonSerializer.Deserialize<string[]>(File.ReadAllText(launchConfiguration)) ?? []
            : [];
        var options = ClientOptions.Parse(launchArguments);
        // The stop is requested through the state store, where running processes check
        // StopRequested.
        ProcessCoordinator.RequestStop(new StateStore(options.DataDirectory));
        StartupRegistration.RemoveShortcut();
    }
}

/// <summary>
/// Only windows that exist on the constructing thread at construction time are subclassed; windows
/// created later are not hooked.
/// </summary>
internal sealed class SessionMessageFilter : IDisposable
{
    private const uint WindowsQueryEndSession = 0x0011;
    private const uint WindowsEndSession = 0x0016;
    private readonly SubclassProcedure procedure;
    private readonly Action<LifecycleEvent> notify;
    private readonly Action<Exception> report;
    private readonly List<nint> windows = [];

    public SessionMessageFilter(Action<LifecycleEvent> notify, Action<Exception> report)
    {
        this.notify = notify;
        this.report = report;
        // The delegate is held in a field so the same instance goes to SetWindowSubclass and
        // RemoveWindowSubclass, with subclass id 1, and stays reachable while native code holds
        // it.
        procedure = OnMessage;
        // Only windows subclassed successfully are recorded, so Dispose removes exactly those; the
        // callback returns true to keep enumerating.
        EnumThreadWindows(GetCurrentThreadId(), (window, _) =>
        {
            if (SetWindowSubclass(window, procedure, 1, 0))
            {
                windows.Add(window);
            }

            return true;
        }, 0);
    }

    private nint OnMessage(
        nint window,
        uint message,
        nuint wparam,
        nint lparam,
        nuint id,
        nuint data)
    {
        try
        {
            if (message == WindowsQueryEndSession)
            {
                // Returning 1 allows the session to end after Closing is signalled.
                notify(LifecycleEvent.Closing);
                return 1;
            }

            if (message == WindowsEndSession)
            {
                // A nonzero wparam means the session really ends; zero means the end was
                // cancelled.
                notify(wparam != 0
                    ? LifecycleEvent.SessionEnding
                    : LifecycleEvent.SessionEndCancelled);
                return 0;
            }
        }
        catch (Exception error)
        {
            // Exceptions from the callbacks are reported rather than thrown into native code, and
            // the same result is returned as on the normal path.
            report(error);
            return message == WindowsQueryEndSession ? 1 : 0;
        }

        // Every other message goes on to the next handler in the subclass chain.
        return DefSubclassProc(window, message, wparam, lparam);
    }

    public void Dispose()
    {
        foreach (var window in windows)
        {
            RemoveWindowSubclass(window, procedure, 1);
        }

        // Keeps the delegate alive until after all subclasses are removed.
        GC.KeepAlive(procedure);
    }

    private delegate nint SubclassProcedure(
        nint window,
        uint message,
        nuint wparam,
        nint lparam,
        nuint id,
        nuint data);

    private delegate bool WindowCallback(nint window, nint data);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    private static extern bool EnumThreadWindows(uint thread, WindowCallback callback, nint data);

    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(
        nint window,
        SubclassProcedure procedure,
        nuint id,
        nuint data);

    [DllImport("comctl32.dll")]
    private static extern bool RemoveWindowSubclass(
        nint window,
        SubclassProcedure procedure,
        nuint id);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(
        nint window,
        uint message,
        nuint wparam,
        nint lparam);
}

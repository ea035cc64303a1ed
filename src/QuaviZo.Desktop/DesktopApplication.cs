/*
 * Keeps full-screen lock windows in step with a booking-driven access decision, and gives staff a
 * way to override it. A 250 ms dispatcher timer evaluates the AccessController and shows or hides
 * the LockWindows. The same timer drives the booking-end warning, writes a health file each second
 * and restarts the watchdog process when it stops ticking. A background loop meanwhile polls the
 * device-state endpoint, caches the result through StateStore and sends heartbeats and queued
 * staff events. Staff reach their controls through a hotkey or tray icon behind a rate-limited
 * PIN, and their actions change controller state, which is then saved and re-evaluated. Quit tears
 * everything down once and cancels the shared token that ends the poll and update tasks.
 */
using Sentry;
using QuaviZo.Core;
using QuaviZo.Windows;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace QuaviZo.Desktop;

internal sealed partial class DesktopApplication : System.Windows.Application
{
    private readonly ClientOptions options;
    private readonly StateStore store;
    private readonly DeviceIdentity identity;
    /// <summary>
    /// Every lock decision in this class comes from this controller's Evaluate; the poll loop feeds
    /// it with Accept and Revoke, and staff actions change it directly.
    /// </summary>
    private readonly AccessController controller = new(TimeProvider.System);
    /// <summary>
    /// Each tick re-evaluates access; slower work inside Tick is throttled separately, to once per
    /// second for health and every 15 seconds for page retries.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Cancelled only by Quit; it is shared by the poll loop, the updater and every HTTP call, so
    /// cancelling it ends all background work.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// In LockTest mode this holds one window per monitor, in the same order as monitors, because
    /// Tick pairs them by index; otherwise it holds a single window.
    /// </summary>
    private readonly List<LockWindow> windows = [];
    private readonly StaffEventQueue staffEvents;
    private readonly LocalLog log;
    /// <summary>
    /// Written with the process id into the health and maintenance files, so this instance can be
    /// told apart from an earlier process that reused the id.
    /// </summary>
    private readonly DateTimeOffset startedAt = GetProcessStart();
    /// <summary>
    /// Starts empty, so the first RefreshMonitors call never matches it and always builds windows.
    /// </summary>
    private NoticeMonitor[] monitors = [];
    private DisplayInfo? display;
    private StaffHotkey? hotkey;
    private TrayIcon? tray;
    private KeyboardBlocker? keyboard;
    private StaffWindow? staff;
    private PairingWindow? pairing;
    private LanguageWindow? languageWindow;
    private NoticePositionWindow? noticePositionWindow;
    private NoticePosition noticePosition;
    private string screenLanguage;
    private WarningWindow? warning;
    private bool quitting;
    /// <summary>
    /// These timestamps start at their default value, so the first Tick passes every elapsed-time
    /// check at once.
    /// </summary>
    private DateTimeOffset lastHealthWrite;
    private DateTimeOffset lastWatchdogSpawn;
    private DateTimeOffset nextPageRetry;
    private DateTimeOffset blockedCodeUntil;
    /// <summary>
    /// Counts consecutive rejected PINs; VerifyCode sets it back to zero on success and when a
    /// block starts.
    /// </summary>
    private int failedCodes;
    private string connection = "Starting";
    /// <summary>
    /// Fingerprint of the last logged decision, so only real changes produce a log entry and a
    /// breadcrumb.
    /// </summary>
    private string? previousState;
    /// <summary>
    /// The booking end for which the warning was closed; the warning stays hidden until
    /// UnlockedUntil differs from it.
    /// </summary>
    private DateTimeOffset? dismissedWarningUntil;
    private DateTimeOffset simulatedWarningEnd;
    /// <summary>
    /// Maximum count of one, so any number of RequestPoll calls between two polls wake the loop
    /// only once.
    /// </summary>
    private readonly SemaphoreSlim pollRequested = new(0, 1);
    private Task polling = Task.CompletedTask;
    private ClientUpdater? updater;
    private Task updating = Task.CompletedTask;
    /// <summary>
    /// True from PrepareUpdateAsync until AbortUpdateAsync; while it is set, Tick and ShowStaff do
    /// nothing.
    /// </summary>
    private bool updateHandover;
    /// <summary>
    /// Unix seconds of the last accepted device state, written and read through Interlocked because
    /// the updater can check it from another thread.
    /// </summary>
    private long lastSuccessfulPoll;
    private DateTimeOffset lastHeartbeat;
    /// <summary>
    /// Volatile because it is written from the poll loop, the dispatcher and lifecycle callbacks
    /// and read by the updater's checks.
    /// </summary>
    private volatile bool apiOnline;
    private WindowsLifecycle? lifecycle;
    private SessionMessageFilter? sessionFilter;
    private StartupRegistration? autostart;

    /// <summary>
    /// Loads saved preferences before any window exists. Explicit shutdown mode means closing lock
    /// windows never ends the application; only Quit's Shutdown call does.
    /// </summary>
    public DesktopApplication(ClientOptions options)
    {
        this.options = options;
        store = new StateStore(options.DataDirectory);
        identity = new DeviceIdentity(store);
        LanguagePreference? savedLanguage = store.Read<LanguagePreference>("language.json");
        // A saved language preference wins; the current UI culture is only passed along as the
        // fallback input to ScreenLanguage.Resolve.
        screenLanguage = ScreenLanguage.Resolve(savedLanguage?.Language, CultureInfo.CurrentUICulture);
        noticePosition = store.Read<NoticePosition>("notice-position.json") ?? NoticePosition.Default;
        staffEvents = new StaffEventQueue(store);
        log = new LocalLog(options.DataDirectory, "desktop");
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/QuaviZo.Desktop;component/Theme.xaml") });
    }

    /// <summary>
    /// Converts the start time to UTC and disposes the Process handle right after reading it.
    /// </summary>
    private static DateTimeOffset GetProcessStart()
    {
        using var current = Process.GetCurrentProcess();
        return new DateTimeOffset(current.StartTime.ToUniversalTime());
    }

    /// <summary>
    /// Lifecycle observers come first so a suspend or resume during startup is seen. The cached
    /// state is restored before the windows are built so they start with the last known display. If
    /// staff or lock infrastructure fails, Quit has already run and timers never start.
    /// </summary>
    protected override void OnStartup(StartupEventArgs args)
    {
        base.OnStartup(args);
        log.Write("desktop-started", new { pid = Environment.ProcessId, options.LockTest });
        CreateLifecycleObservers();
        LoadStartupRegistration();
        RestoreInitialState();
        RefreshMonitors();
        if (!StartStaffInfrastructure() || !StartLockInfrastructure()) return;
        StartTimersAndBackgroundWork();
    }

    private void CreateLifecycleObservers()
    {
        lifecycle = new WindowsLifecycle(store, log, OnLifecycleChanged);
        sessionFilter = new SessionMessageFilter(lifecycle.Handle, error => ReportFailure("session-message-failed", error));
    }

    private void LoadStartupRegistration()
    {
        try
        {
            autostart = StartupRegistration.ForInstalledClient(options);
            if (autostart is not null)
                log.Write("autostart-setting", new { autostart.Enabled });
        }
        catch (Exception error) { ReportFailure("autostart-registration-failed", error); }
    }

    private void RestoreInitialState()
    {
        try
        {
            CachedState? cached = store.Read<CachedState>("booking-cache.json");
            // The cache is used only when a pairing token exists and the controller accepts the
            // cached state; the connection then reads Offline until a poll succeeds.
            if (identity.ReadToken() is not null && cached is not null && controller.Restore(cached))
            {
                SetDisplay(cached.State.Display);
                connection = "Offline";
                LocalAccess? saved = store.Read<LocalAccess>("local-access.json");
                // Staff overrides are restored after the booking cache, so they apply on top of
                // the restored booking state.
                if (saved is not null) controller.RestoreLocalAccess(saved);
            }
        }
        catch (Exception error) when (error is InvalidDataException or ArgumentException)
        {
            ReportFailure("cache-rejected", error);
        }
    }

    private bool StartStaffInfrastructure()
    {
        try
        {
            hotkey = new StaffHotkey(ShowStaff);
            tray = new TrayIcon(ShowStaff);
            return true;
        }
        catch (Exception error)
        {
            ReportFailure("staff-shortcut-or-tray-failed", error);
            // Without the hotkey and tray icon there is no route to the staff window, so the error
            // is shown and the application exits.
            MessageBox.Show(error.Message, UiText.Get("AppTitle"));
            Quit();
            return false;
        }
    }

    private bool StartLockInfrastructure()
    {
        // Keyboard blocking exists only in LockTest mode, and there a hook failure is fatal.
        if (options.LockTest)
        {
            try
            {
                keyboard = new KeyboardBlocker(error => ReportFailure("keyboard-hook-failed", error));
            }
            catch (Exception error)
            {
                ReportFailure("keyboard-hook-failed", error);
                Quit();
                return false;
            }
        }
        return true;
    }

    private void StartTimersAndBackgroundWork()
    {
        timer.Tick += (_, _) => Tick();
        timer.Start();
        // Runs once at once so the windows reflect the restored state without waiting for the
        // first timer interval.
        Tick();
        polling = Task.Run(PollAsync);
        // The updater gets callbacks instead of state, so each gating check and handover step runs
        // against live booking state.
        updater = new ClientUpdater(options, CanInstallUpdate, PrepareUpdateAsync, FinishUpdateAsync, AbortUpdateAsync, HasUpdateWindow, ReportFailure);
        updating = Task.Run(() => updater.RunAsync(stopping.Token));
    }

    /// <summary>
    /// Returns early when no monitors are reported or the set is unchanged. Outside LockTest, an
    /// existing window is kept unless rebuild is requested. For example, with three monitors
    /// LockTest builds three covering windows, while normal mode builds one window for the first
    /// monitor.
    /// </summary>
    private void RefreshMonitors(bool rebuild = false)
    {
        NoticeMonitor[] current = WindowsNative.GetMonitors();
        if (current.Length == 0 || monitors.SequenceEqual(current)) return;
        monitors = current;
        if (!rebuild && !options.LockTest && windows.Count > 0) return;
        // Old windows are closed before new ones are created, so no stale window stays on a
        // monitor that was removed.
        foreach (LockWindow window in windows) window.CloseForShutdown();
        windows.Clear();
        IEnumerable<NoticeMonitor> expected = options.LockTest ? monitors : monitors.Take(1);
        foreach (NoticeMonitor bounds in expected)
        {
            var window = new LockWindow(options, screenLanguage, Quit, ReportFailure);
            windows.Add(window);
            window.Show();
            if (options.LockTest) WindowsNative.CoverMonitor(window, bounds);
        }
        log.Write("monitor-coverage-changed", new { count = monitors.Length });
    }

    /// <summary>
    /// Runs on the dispatcher every 250 ms. It handles stop requests and resume detection,
    /// evaluates access, drives the windows and warning, and runs the throttled health, watchdog
    /// and page-retry work.
    /// </summary>
    private void Tick()
    {
        if (quitting || updateHandover) return;
        // Another process can ask this one to stop through the shared store; this check is how the
        // request is seen.
        if (ProcessCoordinator.StopRequested(store)) { Quit(); return; }
        if (lifecycle?.ObserveTick() == true) RefreshAfterResume();
        var now = DateTimeOffset.UtcNow;
        LockDecision decision = controller.Evaluate();
        keyboard?.SetBlocked(decision.IsLocked);
        foreach (LockWindow window in windows)
        {
            window.Update(connection, display);
            // In LockTest mode the windows hide while unlocked. In normal mode they are always
            // kept visible and only their content changes.
            if (options.LockTest && !decision.IsLocked) window.Hide();
            else if (!window.IsVisible) window.Show();
        }
        if (options.LockTest && decision.IsLocked)
        {
            // Coverage is reapplied every locked tick, not just once, which keeps each window
            // fitted over its monitor at the same index.
            for (int index = 0; index < windows.Count; index++)
                WindowsNative.CoverMonitor(windows[index], monitors[index]);
        }
        // Includes UnlockedUntil, so an extension of an unlocked period is also logged as a
        // change.
        string current = $"{decision.IsLocked}:{decision.Reason}:{decision.UnlockedUntil:O}";
        if (current != previousState)
        {
            previousState = current;
            log.Write("access-state-changed", decision);
            SentrySdk.AddBreadcrumb("Access state changed", "booking", data: new Dictionary<string, string>
            {
                ["locked"] = decision.IsLocked.ToString(),
                ["reason"] = decision.Reason
            });
        }
        UpdateWarning(decision, now);
        // Once a second: monitor changes are picked up, the health file and tray text are
        // refreshed and the watchdog is checked.
        if (now - lastHealthWrite >= TimeSpan.FromSeconds(1))
        {
            lastHealthWrite = now;
            RefreshMonitors();
            store.Write<DesktopHealth>("desktop-health.json", new(Environment.ProcessId, startedAt, now, Debugger.IsAttached, decision.IsLocked, decision.Reason, decision.UnlockedUntil, connection, monitors.Length, BuildInfo.Version, updater?.Status ?? "disabled", updater?.AvailableVersion));
            string? remaining = decision.Remaining?.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
            tray?.Update($"{BuildConfiguration.Current.ApplicationName}: {(decision.IsLocked ? UiText.Get("Locked") : UiText.Get("Unlocked"))} {remaining}");
            CheckWatchdog(now);
        }
        if (now >= nextPageRetry)
        {
            // Page retries are spaced 15 seconds apart, and each window's retry is started without
            // being awaited.
            nextPageRetry = now.AddSeconds(15);
            foreach (LockWindow window in windows) _ = window.RetryPageAsync();
        }
        updater?.ObserveIdle();
    }

    /// <summary>
    /// All conditions must hold: not quitting, a lifecycle observer that is not paused, the API
    /// online, and a successful poll within max(20, 3 × PollSeconds) seconds. With PollSeconds 5
    /// that limit is 20 s; with 10 it is 30 s. The controller must also allow an update with a
    /// two-minute margin.
    /// </summary>
    private bool HasUpdateWindow()
    {
        return !quitting && lifecycle?.IsRecoveryPaused == false && apiOnline &&
            DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Interlocked.Read(ref lastSuccessfulPoll) < Math.Max(20, options.PollSeconds * 3) &&
            controller.CanInstallUpdate(TimeSpan.FromMinutes(2));
    }

    private bool CanInstallUpdate() { return !updateHandover && HasUpdateWindow(); }
    /// <summary>
    /// Checks again on the dispatcher, because booking state can change between the updater's own
    /// check and this call; the exception tells the updater to stop. It then writes a maintenance
    /// record that expires after five minutes and stops the timer so Tick is idle during handover.
    /// </summary>
    private async Task PrepareUpdateAsync()
    {
        await Dispatcher.InvokeAsync(() =>
        {
            if (!CanInstallUpdate()) throw new InvalidOperationException("Booking state changed before update installation.");
            store.Write<UpdateMaintenance>("update-maintenance.json", new(Environment.ProcessId, startedAt, DateTimeOffset.UtcNow.AddMinutes(5)));
            updateHandover = true;
            timer.Stop();
        });
    }
    /// <summary>
    /// Quit(true) skips the stop request that Quit() sends through the store.
    /// </summary>
    private async Task FinishUpdateAsync() { await Dispatcher.InvokeAsync(() => Quit(true)); }
    /// <summary>
    /// Undoes PrepareUpdateAsync in reverse: the maintenance record is removed, the handover flag
    /// cleared and the timer restarted.
    /// </summary>
    private async Task AbortUpdateAsync()
    {
        await Dispatcher.InvokeAsync(() =>
        {
            store.Delete("update-maintenance.json");
            updateHandover = false;
            timer.Start();
        });
    }

    /// <summary>
    /// A simulation shows the warning whatever the decision is. The real warning needs an unlocked
    /// booking with at most five minutes left, for a booking end not already dismissed. For
    /// example, with 4:00 remaining and nothing dismissed it shows; a null Remaining fails the
    /// comparison.
    /// </summary>
    private void UpdateWarning(LockDecision decision, DateTimeOffset now)
    {
        TimeSpan? simulated = simulatedWarningEnd > now ? simulatedWarningEnd - now : null;
        bool shouldShow = simulated is not null
            || (!decision.IsLocked
                && decision.Reason == "booking"
                && decision.Remaining <= TimeSpan.FromMinutes(5)
                && dismissedWarningUntil != decision.UnlockedUntil);
        // The warning is also hidden while the position editor is open, because the editor shows
        // its own sample warning.
        if (!shouldShow || noticePositionWindow is not null)
        {
            warning?.Hide();
            return;
        }
        if (warning is null)
        {
            warning = new WarningWindow(false) { Position = noticePosition };
            warning.Closed += (_, _) =>
            {
                // Closing the real warning records the booking end it now belongs to; a later
                // extension changes UnlockedUntil and lets the warning show again. Closing a
                // simulation dismisses no booking.
                if (simulatedWarningEnd <= DateTimeOffset.UtcNow)
                    dismissedWarningUntil = controller.Evaluate().UnlockedUntil;
                warning = null;
            };
        }
        warning.Update(simulated ?? decision.Remaining,
            display?.BookingUrl, screenLanguage);
        if (!warning.IsVisible) warning.Show();
    }

    /// <summary>
    /// Runs only in LockTest mode, with a lifecycle observer that is not paused, and at most once
    /// every five seconds. A watchdog that is alive and has ticked within 15 s, or has a debugger
    /// attached, is left alone. Otherwise any stale process found is killed and a new one is
    /// spawned.
    /// </summary>
    private void CheckWatchdog(DateTimeOffset now)
    {
        if (!options.LockTest || lifecycle?.IsRecoveryPaused != false ||
            now - lastWatchdogSpawn < TimeSpan.FromSeconds(5)) return;
        ProcessHealth? health = store.Read<ProcessHealth>("watchdog-health.json");
        using Process? process = health is null
            ? null
            : ProcessCoordinator.FindProcess(health.ProcessId, health.ProcessStartedAtUtc);
        if (process is not null && (health!.DebuggerAttached || now - health.LastTickAtUtc < TimeSpan.FromSeconds(15))) return;
        try
        {
            process?.Kill();
            // Recorded after the kill but before the spawn, so a spawn that throws still waits
            // five seconds before the next attempt.
            lastWatchdogSpawn = now;
            ProcessCoordinator.Spawn(Environment.ProcessPath!, options, "--spawn-watchdog");
            log.Write("watchdog-restart-requested", null);
        }
        catch (Exception error)
        {
            ReportFailure("watchdog-restart-failed", error);
        }
    }

    /// <summary>
    /// One client serves the poll loop for its whole life. Pooled connections are renewed every two
    /// minutes, and redirects and cookies are off. Each request gets five seconds, and responses
    /// are buffered up to 512 KiB.
    /// </summary>
    private HttpClient CreateClient()
    {
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            AllowAutoRedirect = false,
            UseCookies = false
        };
        return new HttpClient(handler, disposeHandler: true)
        {
            BaseAddress = options.ApiUrl,
            Timeout = TimeSpan.FromSeconds(5),
            MaxResponseContentBufferSize = 512 * 1024,
            DefaultRequestHeaders = { UserAgent = { new ProductInfoHeaderValue("elnevan-simulator-lock", BuildInfo.Version) } }
        };
    }

    /// <summary>
    /// Adds the bearer token and serializes any body with the same JSON options used for device
    /// state.
    /// </summary>
    private static HttpRequestMessage Authorized(HttpMethod method, string path, string token, object? body = null)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = JsonContent.Create(body, options: DeviceStateJson.Options);
        return request;
    }

    /// <summary>
    /// Each pass either clears local state, when there is no token, or polls the server. Errors are
    /// sorted by kind: network failures and timeouts mean Offline, bad payloads mean InvalidState,
    /// and anything else is reported without changing the connection label. The loop then waits
    /// PollSeconds or until RequestPoll wakes it early.
    /// </summary>
    private async Task PollAsync()
    {
        using HttpClient client = CreateClient();
        while (!stopping.IsCancellationRequested)
        {
            string? token = identity.ReadToken();
            try
            {
                if (token is null)
                {
                    // Losing the token removes cached bookings and local overrides, so a restart
                    // cannot restore access from them.
                    controller.Revoke();
                    store.Delete("booking-cache.json");
                    store.Delete("local-access.json");
                    await SetConnectionAsync("PairingRequired");
                }
                else await PollStateAsync(client, token);
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested) { return; }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
            {
                await SetConnectionAsync("Offline");
            }
            catch (Exception error) when (error is JsonException or InvalidDataException)
            {
                await SetConnectionAsync("InvalidState");
                ReportFailure("invalid-device-state", error);
            }
            catch (Exception error)
            {
                apiOnline = false;
                ReportFailure("poll-failed", error);
            }
            try { await pollRequested.WaitAsync(TimeSpan.FromSeconds(options.PollSeconds), stopping.Token); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// A 401 or 403 is treated as a revoked pairing and clears the same local state as a missing
    /// token. On success the state is accepted, cached and its staff PIN saved before the display
    /// and poll time are updated on the dispatcher. Only then is the connection marked Online and
    /// reporting attempted.
    /// </summary>
    private async Task PollStateAsync(HttpClient client, string token)
    {
        using HttpResponseMessage response = await client.SendAsync(Authorized(HttpMethod.Get, "device/state", token), stopping.Token);
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            controller.Revoke();
            store.Delete("booking-cache.json");
            store.Delete("local-access.json");
            await SetConnectionAsync("Unauthorized");
            return;
        }
        response.EnsureSuccessStatusCode();
        string json = await response.Content.ReadAsStringAsync(stopping.Token);
        DeviceState state = JsonSerializer.Deserialize<DeviceState>(json, DeviceStateJson.Options)
            ?? throw new InvalidDataException("Empty device state.");
        controller.Accept(state);
        store.Write<CachedState>("booking-cache.json", new(state, DateTimeOffset.UtcNow));
        identity.SaveStaffPin(state.StaffPin);
        await Dispatcher.InvokeAsync(() =>
        {
            SetDisplay(state.Display);
            Interlocked.Exchange(ref lastSuccessfulPoll, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        });
        await SetConnectionAsync("Online");
        await ReportAsync(client, token);
    }

    /// <summary>
    /// Sends a heartbeat at most once a minute. It then sends up to 100 queued staff events and
    /// removes them only after the server accepts them, so a failed send retries the same batch on
    /// the next poll. Network failures are reported here and do not undo the Online state.
    /// </summary>
    private async Task ReportAsync(HttpClient client, string token)
    {
        try
        {
            if (DateTimeOffset.UtcNow - lastHeartbeat >= TimeSpan.FromMinutes(1))
            {
                var heartbeat = new HeartbeatRequest(BuildInfo.Version, DevicePairing.ReportedState(controller.Evaluate()));
                using HttpResponseMessage response = await client.SendAsync(Authorized(HttpMethod.Post, "device/heartbeat", token, heartbeat), stopping.Token);
                response.EnsureSuccessStatusCode();
                lastHeartbeat = DateTimeOffset.UtcNow;
            }
            StaffEvent[] events = staffEvents.Peek(100);
            if (events.Length > 0)
            {
                using HttpResponseMessage response = await client.SendAsync(Authorized(HttpMethod.Post, "device/events", token, new StaffEventBatch(events)), stopping.Token);
                response.EnsureSuccessStatusCode();
                staffEvents.Remove(events);
            }
        }
        catch (Exception error) when ((error is HttpRequestException or TaskCanceledException) && !stopping.IsCancellationRequested)
        {
            ReportFailure("device-report-failed", error);
        }
    }

    /// <summary>
    /// Releasing an already-signalled semaphore throws SemaphoreFullException; ignoring it folds
    /// repeated requests into one early poll.
    /// </summary>
    private void RequestPoll()
    {
        try { pollRequested.Release(); }
        catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// Waits at most two seconds for the poll and update tasks; timeouts and cancellation are
    /// expected during shutdown and are ignored.
    /// </summary>
    public async Task WaitForBackgroundTasksAsync()
    {
        try { await Task.WhenAll(polling, updating).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
        catch (Exception error) when (error is OperationCanceledException or TimeoutException) { }
        catch (Exception error) { ReportFailure("background-task-failed", error); }
    }

    /// <summary>
    /// apiOnline is refreshed on every call; the connection label and the log change only when the
    /// key differs.
    /// </summary>
    private async Task SetConnectionAsync(string key)
    {
        await Dispatcher.InvokeAsync(() =>
        {
            apiOnline = key == "Online";
            if (connection == key) return;
            connection = key;
            log.Write("connection-changed", new { status = key });
        });
    }

    /// <summary>
    /// An unpaired device gets the pairing window instead. At most one staff window exists, and its
    /// Closed handler clears the field so the next call creates a new one.
    /// </summary>
    private void ShowStaff()
    {
        if (quitting) return;
        if (updateHandover) return;
        if (identity.ReadToken() is null)
        {
            ShowPairing();
            return;
        }
        if (staff is not null) { staff.Activate(); return; }
        staff = new StaffWindow(VerifyCode, PerformStaffAction, autostart?.Enabled);
        staff.Closed += (_, _) => staff = null;
        staff.Show();
        staff.Activate();
    }

    private void ShowPairing()
    {
        if (pairing is not null) { pairing.Activate(); return; }
        // The quit callback is passed only while no token is stored; once paired, the window gets
        // null instead.
        pairing = new PairingWindow(PairAsync, identity.ReadToken() is null ? QuitUnpaired : null);
        pairing.Closed += (_, _) => pairing = null;
        pairing.Show();
        pairing.Activate();
    }

    private void QuitUnpaired()
    {
        log.Write("unpaired-exit", null);
        Quit();
    }

    private void ShowLanguage()
    {
        if (languageWindow is not null) { languageWindow.Activate(); return; }
        languageWindow = new LanguageWindow(screenLanguage, SetScreenLanguage);
        languageWindow.Closed += (_, _) => languageWindow = null;
        languageWindow.Show();
        languageWindow.Activate();
    }

    /// <summary>
    /// Opens a sample warning with a fixed 4:35 remaining next to the editor. Moving the sample
    /// saves the new position, the reset action restores the default on both, and closing either
    /// window closes the other.
    /// </summary>
    private void ShowNoticePosition()
    {
        if (noticePositionWindow is not null) { noticePositionWindow.Activate(); return; }
        var sample = new WarningWindow(true) { Position = noticePosition };
        sample.Update(TimeSpan.FromMinutes(4) + TimeSpan.FromSeconds(35),
            display?.BookingUrl ?? options.DisplayUrl, screenLanguage);
        sample.Moved += SetNoticePosition;
        noticePositionWindow = new NoticePositionWindow(() =>
        {
            SetNoticePosition(NoticePosition.Default);
            sample.Position = NoticePosition.Default;
        });
        noticePositionWindow.Closed += (_, _) =>
        {
            noticePositionWindow = null;
            if (sample.IsVisible) sample.Close();
        };
        sample.Closed += (_, _) => noticePositionWindow?.Close();
        sample.Show();
        noticePositionWindow.Show();
        noticePositionWindow.Activate();
    }

    /// <summary>
    /// Saves the position and applies it to a live warning, so the change shows without recreating
    /// it.
    /// </summary>
    private void SetNoticePosition(NoticePosition position)
    {
        noticePosition = position;
        store.Write("notice-position.json", position);
        log.Write("notice-position-changed", new { position.X, position.Y });
        if (warning is not null) warning.Position = position;
    }

    /// <summary>
    /// Clearing monitors gets past the unchanged-set check, and rebuild recreates the windows in
    /// the new language even outside LockTest. Tick then refreshes them at once.
    /// </summary>
    private void SetScreenLanguage(string language)
    {
        screenLanguage = language;
        store.Write("language.json", new LanguagePreference(language));
        log.Write("screen-language-changed", new { language });
        monitors = [];
        RefreshMonitors(rebuild: true);
        Tick();
    }

    /// <summary>
    /// Returns null on success, otherwise the message to show. Five consecutive failures block all
    /// codes, even correct ones, for 30 seconds and reset the count. For example, after a fifth
    /// wrong code at t, an attempt at t+10 s gets CodeRateLimited. Rate-limited attempts are
    /// neither logged nor queued as events.
    /// </summary>
    private string? VerifyCode(string code)
    {
        if (DateTimeOffset.UtcNow < blockedCodeUntil) return UiText.Get("CodeRateLimited");
        if (StaffPin.Matches(code, identity.ReadStaffPin())) { failedCodes = 0; return null; }
        if (++failedCodes >= 5) { blockedCodeUntil = DateTimeOffset.UtcNow.AddSeconds(30); failedCodes = 0; }
        log.Write("staff-code-rejected", null);
        staffEvents.Add("staff-pin-rejected", DateTimeOffset.UtcNow);
        return UiText.Get("InvalidCode");
    }

    /// <summary>
    /// Override, lock and resume change the controller and queue a staff event, then fall through
    /// so the local overrides are saved and Tick shows the result at once. Window, simulation,
    /// update, quit and autostart actions return early without saving. An unrecognised action also
    /// falls through to the save and Tick.
    /// </summary>
    private void PerformStaffAction(string action)
    {
        log.Write("staff-action", new { action });
        DateTimeOffset now = DateTimeOffset.UtcNow;
        switch (action)
        {
            case "override": controller.Override(TimeSpan.FromMinutes(10)); staffEvents.Add("staff-unlock", now); break;
            case "lock": controller.LockNow(); staffEvents.Add("staff-lock", now); break;
            case "resume": controller.ResumeBookings(); staffEvents.Add("staff-resume", now); break;
            case "pair": ShowPairing(); return;
            case "language": ShowLanguage(); return;
            case "notice": ShowNoticePosition(); return;
            // Starts a five-minute simulated warning that UpdateWarning shows regardless of the
            // booking state.
            case "simulate": simulatedWarningEnd = now.AddMinutes(5); Tick(); return;
            case "update": if (updater is not null) _ = updater.CheckAndInstallAsync(stopping.Token); return;
            case "quit":
                staffEvents.Add("staff-exit", now);
                Quit();
                return;
            case "autostart":
                try
                {
                    // Does nothing when no startup registration was loaded.
                    autostart?.SetEnabled(!autostart.Enabled);
                    log.Write("autostart-setting", new { autostart?.Enabled });
                }
                catch (Exception error)
                {
                    ReportFailure("autostart-setting-failed", error);
                    MessageBox.Show(UiText.Get("AutostartFailed"), UiText.Get("AppTitle"));
                }
                return;
        }
        store.Write<LocalAccess>("local-access.json", controller.ExportLocalAccess());
        Tick();
    }

    public void ReportCrash(Exception error)
    {
        log.Write("dispatcher-failed", new { error.Message });
        SentrySdk.CaptureException(error, false, true);
    }

    /// <summary>
    /// Skips the work when the value equals the current display; otherwise it tags later Sentry
    /// events with the venue and resource names.
    /// </summary>
    private void SetDisplay(DisplayInfo value)
    {
        if (display == value) return;
        display = value;
        SentrySdk.ConfigureScope(scope =>
        {
            scope.SetTag("venue", value.VenueName);
            scope.SetTag("resource", value.ResourceName);
        });
    }

    /// <summary>
    /// Every failure is written to the local log. Exceptions always go to Sentry, while events
    /// without one are sent as warnings only when their name contains "failed".
    /// </summary>
    public void ReportFailure(string name, Exception? error)
    {
        log.Write(name, error is null ? null : new { error.Message });
        if (error is not null) SentrySdk.CaptureException(error);
        else if (name.Contains("failed", StringComparison.Ordinal)) SentrySdk.CaptureMessage(name, SentryLevel.Warning);
    }

    private void Quit() { Quit(false); }
    /// <summary>
    /// The quitting flag makes repeated calls return at once. The timer stops and the token is
    /// cancelled first, so no tick or poll runs while hooks are disposed and windows closed;
    /// Shutdown comes last.
    /// </summary>
    private void Quit(bool forUpdate)
    {
        if (quitting) return;
        quitting = true;
        log.Write("desktop-stopping", null);
        if (!forUpdate) ProcessCoordinator.RequestStop(store);
        timer.Stop();
        stopping.Cancel();
        keyboard?.Dispose();
        hotkey?.Dispose();
        tray?.Dispose();
        staff?.Close();
        pairing?.Close();
        languageWindow?.Close();
        noticePositionWindow?.Close();
        warning?.Close();
        foreach (LockWindow window in windows) window.CloseForShutdown();
        Shutdown();
    }

    /// <summary>
    /// apiOnline is cleared and a suspend's stop request made at once, in the calling context.
    /// Quitting and resume handling are queued onto the dispatcher and skipped if the application
    /// is already quitting.
    /// </summary>
    private void OnLifecycleChanged(LifecycleEvent eventName)
    {
        apiOnline = false;
        if (eventName == LifecycleEvent.Suspended)
            ProcessCoordinator.RequestStop(store);
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (quitting) return;
            if (eventName == LifecycleEvent.Suspended) { Quit(); return; }
            if (eventName is LifecycleEvent.SessionUnlocked or LifecycleEvent.Resumed)
            { RefreshAfterResume(); Tick(); }
        }));
    }

    /// <summary>
    /// Setting the throttle timestamps to their minimum makes the next Tick write health and retry
    /// pages at once, and RequestPoll wakes the poll loop without waiting for its interval.
    /// </summary>
    private void RefreshAfterResume()
    {
        apiOnline = false;
        lastHealthWrite = DateTimeOffset.MinValue;
        nextPageRetry = DateTimeOffset.MinValue;
        RequestPoll();
        RefreshMonitors();
        log.Write("resume-state-refresh-requested", null);
    }

    /// <summary>
    /// Releases the session message filter and then the lifecycle observer it was built on.
    /// </summary>
    protected override void OnExit(ExitEventArgs args)
    {
        sessionFilter?.Dispose();
        lifecycle?.Dispose();
        base.OnExit(args);
    }
}

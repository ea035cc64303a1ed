using QuaviZo.Core;
using Velopack;

namespace QuaviZo.Desktop;

/// <summary>
/// Checks for and downloads releases on a schedule, and installs a downloaded one once the kiosk
/// has had an update window for the idle period. One check or install runs at a time.
/// </summary>
internal sealed class ClientUpdater(
    ClientOptions options,
    Func<bool> canInstall,
    Func<Task> prepare,
    Func<Task> finish,
    Func<Task> abort,
    Func<bool> hasUpdateWindow,
    Action<string, Exception?> report)
{
    private readonly SemaphoreSlim running = new(1, 1);
    private readonly UpdateSchedule schedule = new(TimeProvider.System);
    private UpdateManager? manager;
    private VelopackAsset? downloaded;
    private volatile string status = "idle";

    /// <summary>disabled, idle, checking, downloading, ready, installing or failed.</summary>
    public string Status => status;

    public string? AvailableVersion { get; private set; }

    public async Task RunAsync(CancellationToken token)
    {
        if (options.UpdateUrl is not null)
            manager = new UpdateManager(options.UpdateUrl.AbsoluteUri, new UpdateOptions { ExplicitChannel = BuildConfiguration.Current.Channel });
        // Without an update URL, or outside a Velopack installation, there is nothing to update.
        if (manager?.IsInstalled != true)
        {
            status = "disabled";
            return;
        }
        var nextCheck = DateTimeOffset.MinValue;
        while (!token.IsCancellationRequested)
        {
            if (DateTimeOffset.UtcNow >= nextCheck)
            {
                nextCheck = DateTimeOffset.UtcNow.AddSeconds(options.UpdateCheckSeconds);
                await CheckAsync(token);
            }
            bool due;
            lock (schedule) due = downloaded is not null && schedule.IsDue(TimeSpan.FromSeconds(options.UpdateIdleSeconds));
            if (due) await InstallAsync(token);
            try { await Task.Delay(TimeSpan.FromSeconds(1), token); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>The staff action: check and download, then install at once if allowed.</summary>
    public async Task CheckAndInstallAsync(CancellationToken token)
    {
        if (status == "disabled") return;
        await CheckAsync(token);
        await InstallAsync(token);
    }

    /// <summary>Called on every tick; idle time counts only while a downloaded release waits.</summary>
    public void ObserveIdle()
    {
        if (downloaded is null) return;
        lock (schedule) schedule.Observe(hasUpdateWindow());
    }

    private async Task CheckAsync(CancellationToken token)
    {
        if (manager is null) return;
        await running.WaitAsync(token);
        try
        {
            status = "checking";
            UpdateInfo? update = await manager.CheckForUpdatesAsync();
            if (update is not null)
            {
                AvailableVersion = update.TargetFullRelease.Version.ToString();
                status = "downloading";
                await manager.DownloadUpdatesAsync(update, null, token);
                downloaded = update.TargetFullRelease;
            }
            status = downloaded is null ? "idle" : "ready";
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            status = "failed";
            report("update-check-failed", error);
        }
        finally { running.Release(); }
    }

    private async Task InstallAsync(CancellationToken token)
    {
        if (manager is null) return;
        await running.WaitAsync(token);
        try
        {
            if (downloaded is null || !canInstall()) return;
            status = "installing";
            await prepare();
            try
            {
                manager.WaitExitThenApplyUpdates(downloaded, silent: true, restart: true, [.. options.ToArguments(), "--after-update"]);
                await finish();
            }
            catch (Exception error)
            {
                await abort();
                throw new InvalidOperationException("Update installation failed.", error);
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            status = "failed";
            // The release waits for another full idle period before it is tried again.
            lock (schedule) schedule.Observe(false);
            report("update-install-failed", error);
        }
        finally { running.Release(); }
    }
}

using Microsoft.Win32;
using QuaviZo.Core;

namespace QuaviZo.Windows;

internal enum LifecycleEvent
{
    Closing,
    SessionEnding,
    SessionEndCancelled,
    Suspended,
    Resumed,
    SessionUnlocked,
}

/// <summary>
/// Turns session and power changes into lifecycle events. While the session closes or the machine
/// sleeps, a pause marker stops the helper processes from respawning each other.
/// </summary>
internal sealed class WindowsLifecycle : IDisposable
{
    private const string PauseFile = "lifecycle-pause.json";
    private readonly StateStore store;
    private readonly LocalLog log;
    private readonly Action<LifecycleEvent> changed;
    private readonly RecoveryGuard guard = new(TimeProvider.System);

    public WindowsLifecycle(StateStore store, LocalLog log, Action<LifecycleEvent> changed)
    {
        this.store = store;
        this.log = log;
        this.changed = changed;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.SessionSwitch += OnSessionSwitch;
    }

    /// <summary>True while the pause marker is active or the guard waits out its grace after a stall.</summary>
    public bool IsRecoveryPaused => ProcessCoordinator.RecoveryPaused(store) || !guard.CanRecover;

    /// <summary>True when the tick came after a stall, such as waking from sleep.</summary>
    public bool ObserveTick() => guard.ObserveTick();

    public void Handle(LifecycleEvent value)
    {
        log.Write("lifecycle-event", new { lifecycle = value.ToString() });
        switch (value)
        {
            case LifecycleEvent.Closing or LifecycleEvent.SessionEnding or LifecycleEvent.Suspended:
                store.Write(PauseFile, new LifecyclePause(value.ToString(), DateTimeOffset.UtcNow.AddMinutes(2)));
                break;
            case LifecycleEvent.SessionEndCancelled or LifecycleEvent.Resumed:
                store.Delete(PauseFile);
                break;
        }
        if (value == LifecycleEvent.Resumed) guard.Resume();
        changed(value);
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs args)
    {
        if (args.Mode == PowerModes.Suspend) Handle(LifecycleEvent.Suspended);
        else if (args.Mode == PowerModes.Resume) Handle(LifecycleEvent.Resumed);
    }

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs args)
    {
        if (args.Reason == SessionSwitchReason.SessionUnlock) Handle(LifecycleEvent.SessionUnlocked);
    }

    public void Dispose()
    {
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.SessionSwitch -= OnSessionSwitch;
    }
}

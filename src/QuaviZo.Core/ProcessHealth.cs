/*
 * Immutable records hold health snapshots of a running process, giving its id, start time, last
 * tick and whether a debugger is attached.
 */
namespace QuaviZo.Core;

public sealed record ProcessHealth(
    int ProcessId,
    DateTimeOffset ProcessStartedAtUtc,
    DateTimeOffset LastTickAtUtc,
    bool DebuggerAttached);

/// <summary>
/// Copies every ProcessHealth field rather than wrapping one, then adds lock, connection, monitor
/// and version details; UpdateStatus defaults to "disabled" and AvailableVersion to null.
/// </summary>
public sealed record DesktopHealth(
    int ProcessId,
    DateTimeOffset ProcessStartedAtUtc,
    DateTimeOffset LastTickAtUtc,
    bool DebuggerAttached,
    bool IsLocked,
    string Reason,
    DateTimeOffset? UnlockedUntil,
    string Connection,
    int MonitorCount,
    string Version,
    string UpdateStatus = "disabled",
    string? AvailableVersion = null);

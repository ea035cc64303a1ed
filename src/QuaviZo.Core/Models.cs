/*
 * Immutable records for a device's server-sent state, its cached copy with receive time, local
 * overrides, credentials and the resulting lock decision. When System.Text.Json reads them, it
 * fails if a property marked JsonRequired is absent.
 */
using System.Text.Json.Serialization;

namespace QuaviZo.Core;

public sealed record AccessWindow(
    [property: JsonRequired] DateTimeOffset StartsAt,
    [property: JsonRequired] DateTimeOffset EndsAt);

public sealed record DisplayInfo(
    string VenueName,
    string ResourceName,
    Uri BookingUrl,
    Uri DisplayUrl);

/// <summary>
/// StaffPin carries no JsonRequired and is nullable, so JSON without it deserializes to null.
/// </summary>
public sealed record DeviceState(
    [property: JsonRequired] DateTimeOffset ServerTime,
    [property: JsonRequired] DateTimeOffset CacheValidUntil,
    [property: JsonRequired] AccessWindow[] AccessWindows,
    string? StaffPin,
    [property: JsonRequired] DisplayInfo Display);

public sealed record CachedState(
    [property: JsonRequired] DeviceState State,
    [property: JsonRequired] DateTimeOffset ReceivedAtUtc);

public sealed record LocalAccess(
    DateTimeOffset? OverrideUntil,
    bool ManuallyLocked);

public sealed record DeviceCredentials(string Token);

public sealed record StaffAccess(string Pin);

/// <summary>
/// UnlockedUntil and Remaining are nullable, so a decision can carry neither.
/// </summary>
public sealed record LockDecision(
    bool IsLocked,
    string Reason,
    DateTimeOffset? UnlockedUntil,
    TimeSpan? Remaining);

/*
 * Records a maintenance window tied to a process id and that process's start time.
 */
namespace QuaviZo.Core;

public sealed record UpdateMaintenance(
    int ProcessId,
    DateTimeOffset ProcessStartedAtUtc,
    DateTimeOffset ExpiresAtUtc)
{
    /// <summary>
    /// Only the expiry is checked; the process fields play no part here.
    /// </summary>
    public bool IsActive(DateTimeOffset now) => now < ExpiresAtUtc;
}

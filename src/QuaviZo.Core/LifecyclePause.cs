/*
 * Records a pause carrying a mode label, lasting until an expiry instant.
 */
namespace QuaviZo.Core;

public sealed record LifecyclePause(
    string Mode,
    DateTimeOffset ExpiresAtUtc)
{
    /// <summary>
    /// The end is exclusive and there is no start bound, so the pause is already inactive at
    /// ExpiresAtUtc itself.
    /// </summary>
    public bool IsActive(DateTimeOffset now) => now < ExpiresAtUtc;
}

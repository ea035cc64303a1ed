/*
 * Describes a stop request that holds within a half-open time window.
 */
namespace QuaviZo.Core;

public sealed record StopRequest(
    DateTimeOffset RequestedAtUtc,
    DateTimeOffset ExpiresAtUtc)
{
    /// <summary>
    /// The start is inclusive and the end exclusive; if RequestedAtUtc is not before ExpiresAtUtc,
    /// the request is never active.
    /// </summary>
    public bool IsActive(DateTimeOffset now) => now >= RequestedAtUtc && now < ExpiresAtUtc;
}

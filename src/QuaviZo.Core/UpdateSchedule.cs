/*
 * Records when an update first became available and reports it due once it has stayed available
 * for the given period. Any unavailable observation resets that start time.
 */
namespace QuaviZo.Core;

public sealed class UpdateSchedule(TimeProvider timeProvider)
{
    private long? idleSince;

    public void Observe(bool available)
    {
        if (!available)
        {
            idleSince = null;
            return;
        }

        idleSince ??= timeProvider.GetTimestamp();
    }

    public bool IsDue(TimeSpan idlePeriod) =>
        idleSince is { } idle && timeProvider.GetElapsedTime(idle) >= idlePeriod;
}

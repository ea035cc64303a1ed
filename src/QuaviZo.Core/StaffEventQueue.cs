/*
 * Persists pending staff events in one JSON file through StateStore. Add appends an event with a
 * fresh id, Peek returns the oldest batch and Remove drops uploaded events by id. Each call
 * rereads the file, and each change rewrites it whole under a lock.
 */
namespace QuaviZo.Core;

public sealed class StaffEventQueue(StateStore store)
{
    private const string FileName = "pending-staff-events.json";
    private const int Capacity = 500;
    private readonly object gate = new();

    public void Add(string type, DateTimeOffset occurredAt)
    {
        lock (gate)
        {
            StaffEvent[] events = Read()
                .Append(new StaffEvent(Guid.NewGuid(), type, occurredAt))
                .TakeLast(Capacity)
                .ToArray();
            store.Write(FileName, events);
        }
    }

    public StaffEvent[] Peek(int count)
    {
        lock (gate)
        {
            return Read().Take(count).ToArray();
        }
    }

    public void Remove(IEnumerable<StaffEvent> uploaded)
    {
        lock (gate)
        {
            HashSet<Guid> ids = uploaded.Select(staffEvent => staffEvent.EventId).ToHashSet();
            // Matching by id rather than by position keeps events that were added after the batch
            // was peeked.
            store.Write(FileName, Read().Where(staffEvent => !ids.Contains(staffEvent.EventId)).ToArray());
        }
    }

    private StaffEvent[] Read() => store.Read<StaffEvent[]>(FileName) ?? [];
}

/*
 * Appends one JSON line per event to logs/<component>.jsonl under the given directory. A
 * per-instance lock keeps concurrent writes from interleaving, and IO or access errors are
 * silently dropped.
 */
using System.Text.Json;

namespace QuaviZo.Core;

public sealed class LocalLog(string directory, string component)
{
    private readonly object gate = new();
    public void Write(string eventName, object? details = null)
    {
        lock (gate)
        {
            try
            {
                var logs = Path.Combine(directory, "logs");
                Directory.CreateDirectory(logs);
                var path = Path.Combine(logs, component + ".jsonl");
                // Once the file passes 5 MiB it is renamed to .jsonl.1, replacing any earlier
                // backup, so at most one older file is kept.
                if (File.Exists(path) && new FileInfo(path).Length > 5 * 1024 * 1024) File.Move(path, path + ".1", true);
                File.AppendAllText(path, JsonSerializer.Serialize(new { ts = DateTimeOffset.UtcNow, component, evt = eventName, details }, DeviceStateJson.Options) + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}

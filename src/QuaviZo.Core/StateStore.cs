/*
 * Saves and loads named JSON files in one directory. Each write goes to a uniquely named temporary
 * file that is then moved over the target, so readers open a complete earlier or later version
 * rather than a half-written one.
 */
using System.Text.Json;

namespace QuaviZo.Core;

public sealed class StateStore(string directory)
{
    public string DirectoryPath { get; } = Path.GetFullPath(directory);

    public T? Read<T>(string name)
    {
        try
        {
            using var file = new FileStream(
                Path.Combine(DirectoryPath, name),
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<T>(file, DeviceStateJson.Options);
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            return default;
        }
    }

    public void Write<T>(string name, T value)
    {
        Directory.CreateDirectory(DirectoryPath);
        string destination = Path.Combine(DirectoryPath, name);
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";

        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(value, DeviceStateJson.Options));
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            // The file exists here only if writing or the move failed; deleting it stops stray
            // .tmp files from piling up.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    public void Delete(string name)
    {
        string path = Path.Combine(DirectoryPath, name);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}

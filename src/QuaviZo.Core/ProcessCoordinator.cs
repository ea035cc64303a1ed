/*
 * Lets client processes coordinate: a named mutex admits one instance per component and directory,
 * and a recorded process is re-found by id and start time. Spawn launches the client with its
 * options plus a mode argument, and stop or pause requests pass through JSON files in a
 * StateStore.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace QuaviZo.Core;

public static class ProcessCoordinator
{
    public static System.Threading.Mutex AcquireInstance(string directory, string component, out bool acquired)
    {
        // GetFullPath and upper-casing make different spellings or casings of one directory hash
        // to the same mutex name.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(directory).ToUpperInvariant())));
        var mutex = new System.Threading.Mutex(false, "QuaviZo-" + component + "-" + hash);
        // WaitOne(0) tries once without blocking. An abandoned mutex passes to this caller, so it
        // counts as acquired.
        try { acquired = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { acquired = true; }
        return mutex;
    }

    public static Process? FindProcess(int id, DateTimeOffset startedAt)
    {
        Process? process = null;
        try
        {
            process = Process.GetProcessById(id);
            // Start times must match within one second, so a reused id held by another program is
            // rejected.
            if (!process.HasExited && (new DateTimeOffset(process.StartTime.ToUniversalTime()) - startedAt).Duration() < TimeSpan.FromSeconds(1)) return process;
            process.Dispose();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception) { process?.Dispose(); }
        return null;
    }

    public static void Spawn(string executable, ClientOptions options, string mode)
    {
        var psi = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(executable) };
        foreach (var arg in options.ToArguments().Append(mode)) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Unable to start client process.");
    }

    /// <summary>
    /// A missing file reads as null and therefore as not active.
    /// </summary>
    public static bool StopRequested(StateStore store) => store.Read<StopRequest>("stop-request.json")?.IsActive(DateTimeOffset.UtcNow) == true || store.Read<UpdateMaintenance>("update-maintenance.json")?.IsActive(DateTimeOffset.UtcNow) == true;
    /// <summary>
    /// The stop request expires 30 seconds after it is written.
    /// </summary>
    public static void RequestStop(StateStore store) { var now = DateTimeOffset.UtcNow; store.Write("stop-request.json", new StopRequest(now, now.AddSeconds(30))); }
    public static bool RecoveryPaused(StateStore store) => store.Read<LifecyclePause>("lifecycle-pause.json")?.IsActive(DateTimeOffset.UtcNow) == true;
}

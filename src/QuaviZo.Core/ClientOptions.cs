/*
 * Turns command-line switches into client settings, falling back to defaults from
 * BuildConfiguration.Current, and checks endpoints, polling interval and update schedule, throwing
 * ArgumentException when a rule fails. ToArguments turns the settings back into switches for
 * Parse. It writes endpoint switches only in development builds, because Parse in a production
 * build rejects them. The file also holds the records for pairing, heartbeat and staff event
 * payloads.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace QuaviZo.Core;

public sealed record ClientOptions(
    bool LockTest,
    Uri ApiUrl,
    Uri DisplayUrl,
    string DataDirectory,
    int PollSeconds,
    Uri? UpdateUrl,
    int UpdateCheckSeconds,
    int UpdateIdleSeconds)
{
    public static ClientOptions Parse(string[] args)
    {
        // Only the first occurrence of key counts. A missing key gives the fallback. A key that
        // comes last or is followed by another switch throws, so a value can never itself begin
        // with "--".
        string Value(string key, string fallback)
        {
            var index = Array.IndexOf(args, key);
            if (index < 0) return fallback;
            if (index + 1 >= args.Length || args[index + 1].StartsWith("--", StringComparison.Ordinal))
                throw new ArgumentException($"Missing value for {key}.");
            return args[index + 1];
        }
        var build = BuildConfiguration.Current;
        // Production builds refuse endpoint overrides even when the value equals the built-in one.
        if (!build.IsDevelopment && args.Any(argument => argument is "--api" or "--display-url" or "--update-url"))
            throw new ArgumentException("Production endpoints are selected at build time.");
        var api = new Uri(Value("--api", build.ApiUrl.AbsoluteUri));
        var display = new Uri(Value("--display-url", build.DisplayUrl.AbsoluteUri));
        var updateValue = Value("--update-url", build.UpdateUrl?.AbsoluteUri ?? "");
        // An empty or whitespace update URL, whether from the build or passed as a blank argument,
        // leaves updates disabled as null.
        var update = string.IsNullOrWhiteSpace(updateValue) ? null : new Uri(updateValue);
        foreach (var uri in new[] { api, display, update }.OfType<Uri>())
            if (!uri.IsAbsoluteUri || !string.IsNullOrEmpty(uri.UserInfo) ||
                (uri.Scheme != Uri.UriSchemeHttps && (!build.IsDevelopment || !uri.IsLoopback || uri.Scheme != Uri.UriSchemeHttp)))
                throw new ArgumentException("Endpoints require HTTPS; development also permits loopback HTTP.");
        // The default is 2 seconds in development and 10 in production. Non-numeric text makes
        // int.Parse throw FormatException rather than ArgumentException.
        var poll = int.Parse(Value("--poll-seconds", build.IsDevelopment ? "2" : "10"), CultureInfo.InvariantCulture);
        if (poll is < 1 or > 60) throw new ArgumentException("Polling interval must be between 1 and 60 seconds.");
        // A relative path resolves against the current working directory.
        var dataDirectory = Path.GetFullPath(Value("--data-dir", build.DataDirectory));
        var updateCheckSeconds = int.Parse(Value("--update-check-seconds", "3600"), CultureInfo.InvariantCulture);
        var updateIdleSeconds = int.Parse(Value("--update-idle-seconds", "300"), CultureInfo.InvariantCulture);
        // Development allows an idle time of 0, but production needs both values to be at least
        // 300, so "--update-check-seconds 60" fails there.
        if (updateCheckSeconds < 1 || updateIdleSeconds < 0 || (!build.IsDevelopment && (updateCheckSeconds < 300 || updateIdleSeconds < 300)))
            throw new ArgumentException("Invalid update schedule.");
        // Lock test is on with --lock-test. Otherwise it is on in production unless --windowed is
        // given, and off in development.
        return new ClientOptions(
            args.Contains("--lock-test") || (!build.IsDevelopment && !args.Contains("--windowed")),
            api,
            display,
            dataDirectory,
            poll,
            update,
            updateCheckSeconds,
            updateIdleSeconds);
    }

    /// <summary>
    /// Writes switches so that Parse, run by the same build, gives back these settings, with
    /// LockTest written as --lock-test or --windowed.
    /// </summary>
    public IEnumerable<string> ToArguments()
    {
        yield return LockTest ? "--lock-test" : "--windowed";
        foreach (var value in new[] {
            "--data-dir", DataDirectory,
            "--poll-seconds", PollSeconds.ToString(CultureInfo.InvariantCulture),
            "--update-check-seconds", UpdateCheckSeconds.ToString(CultureInfo.InvariantCulture),
            "--update-idle-seconds", UpdateIdleSeconds.ToString(CultureInfo.InvariantCulture),
        }) yield return value;
        // Production omits the endpoints because Parse there takes them from the build.
        if (BuildConfiguration.Current.IsDevelopment)
        {
            foreach (var value in new[] { "--api", ApiUrl.AbsoluteUri, "--display-url", DisplayUrl.AbsoluteUri })
                yield return value;
            // A missing update URL is passed on as a blank one, so the build's URL stays unused.
            yield return "--update-url";
            yield return UpdateUrl?.AbsoluteUri ?? "";
        }
    }
}

public sealed record PairingRequest(string Code, string Name);

public sealed record PairingResponse(
    [property: JsonRequired] string DeviceId,
    [property: JsonRequired] string Token,
    [property: JsonRequired] string VenueName,
    [property: JsonRequired] string ResourceName,
    [property: JsonRequired] Uri DisplayUrl);

public sealed record HeartbeatRequest(string AppVersion, string State);

public sealed record StaffEvent(Guid EventId, string Type, DateTimeOffset OccurredAt);

public sealed record StaffEventBatch(StaffEvent[] Events);

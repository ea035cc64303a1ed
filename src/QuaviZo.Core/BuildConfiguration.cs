/*
 * Reads a JSON resource embedded in the assembly into this record on first use of Current,
 * validates it, and derives package identity, update channel and local data folder from
 * Environment. Validation rejects unknown environments, URLs that are not HTTPS or that carry user
 * info, and production builds without an update URL.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaviZo.Core;

public sealed record BuildConfiguration(
    [property: JsonRequired] string Environment,
    [property: JsonRequired] Uri ApiUrl,
    [property: JsonRequired] Uri DisplayUrl,
    Uri? UpdateUrl,
    string? SentryDsn)
{
    /// <summary>
    /// Load runs in the static initializer, so a bad resource throws on first access to Current.
    /// </summary>
    public static BuildConfiguration Current { get; } = Load();

    public bool IsDevelopment => Environment is "development";
    public string PackageId => IsDevelopment ? "Elnevan.QuaviZo.Dev" : "Elnevan.QuaviZo";
    public string ApplicationName => IsDevelopment ? "QuaviZo Dev" : "QuaviZo";
    public string Channel => IsDevelopment ? "win-x64-dev" : "win-x64-stable";
    /// <summary>
    /// For production this yields LocalApplicationData\Elnevan\Elnevan.QuaviZo.
    /// </summary>
    public string DataDirectory => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "Elnevan", PackageId);

    public void Validate()
    {
        if (Environment is not ("development" or "production"))
            throw new InvalidDataException("Choose the development or production build environment.");
        ValidateUrl(ApiUrl);
        ValidateUrl(DisplayUrl);
        if (UpdateUrl is not null) ValidateUrl(UpdateUrl);
        if (!IsDevelopment && UpdateUrl is null)
            throw new InvalidDataException("Production builds require an update URL.");
    }

    private void ValidateUrl(Uri url)
    {
        if (url is null || !url.IsAbsoluteUri || !string.IsNullOrEmpty(url.UserInfo) ||
            (url.Scheme != Uri.UriSchemeHttps && !(IsDevelopment && url.IsLoopback && url.Scheme == Uri.UriSchemeHttp)))
            throw new InvalidDataException("Build URLs require HTTPS; development also permits loopback HTTP.");
    }

    private static BuildConfiguration Load()
    {
        using var stream = typeof(BuildConfiguration).Assembly.GetManifestResourceStream("QuaviZo.ClientConfiguration.json")
            ?? throw new InvalidOperationException("Missing client build configuration.");
        // JsonRequired makes a missing Environment, ApiUrl or DisplayUrl throw JsonException here,
        // before Validate runs.
        var value = JsonSerializer.Deserialize<BuildConfiguration>(
            stream,
            DeviceStateJson.Options) ?? throw new InvalidDataException("Empty client build configuration.");
        value.Validate();
        return value;
    }
}

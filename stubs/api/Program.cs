// Stand-in for the booking service's device API, which can't be had here. It pairs devices, serves
// their state from the venue file (venue.json, or the file --venue names, read on each request),
// keeps their heartbeats and staff events in memory, and serves the kiosk display page. It answers
// with Core's own records, serialised with DeviceStateJson.Options, so the contract matches the
// client's.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using QuaviZo.Core;

var builder = WebApplication.CreateBuilder(args);
// The client's development build names these two: the API and the display page's origin.
builder.WebHost.UseUrls("http://localhost:5080", "https://localhost:5081");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var venuePath = Path.GetFullPath(app.Configuration["venue"] ?? Path.Combine(app.Environment.ContentRootPath, "venue.json"));
var devices = new ConcurrentDictionary<string, Device>();

Venue ReadVenue() =>
    JsonSerializer.Deserialize<Venue>(File.ReadAllText(venuePath), DeviceStateJson.Options)
        ?? throw new InvalidDataException("Empty venue file.");

Device? Authorized(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) && devices.TryGetValue(header["Bearer ".Length..], out var device)
        ? device
        : null;
}

app.MapPost("/device/pair", async (HttpRequest request) =>
{
    var pairing = await request.ReadFromJsonAsync<PairingRequest>(DeviceStateJson.Options);
    var venue = ReadVenue();
    if (pairing?.Code is null || DevicePairing.NormalizeCode(pairing.Code) != DevicePairing.NormalizeCode(venue.PairingCode))
        return Results.BadRequest();
    var device = new Device(Guid.NewGuid().ToString(), pairing.Name);
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    devices[token] = device;
    app.Logger.LogInformation("Paired device {DeviceId} ({Name})", device.Id, device.Name);
    return Results.Json(new PairingResponse(device.Id, token, venue.VenueName, venue.ResourceName, venue.DisplayUrl), DeviceStateJson.Options);
});

app.MapGet("/device/state", (HttpRequest request) =>
{
    if (Authorized(request) is null) return Results.Unauthorized();
    var venue = ReadVenue();
    var now = DateTimeOffset.UtcNow;
    return Results.Json(new DeviceState(now, now.AddHours(4), venue.AccessWindows, venue.StaffPin,
        new DisplayInfo(venue.VenueName, venue.ResourceName, venue.BookingUrl, venue.DisplayUrl)), DeviceStateJson.Options);
});

app.MapPost("/device/heartbeat", async (HttpRequest request) =>
{
    if (Authorized(request) is not { } device) return Results.Unauthorized();
    device.LastHeartbeat = await request.ReadFromJsonAsync<HeartbeatRequest>(DeviceStateJson.Options);
    app.Logger.LogInformation("Heartbeat from {DeviceId}: {Heartbeat}", device.Id, device.LastHeartbeat);
    return Results.NoContent();
});

app.MapPost("/device/events", async (HttpRequest request) =>
{
    if (Authorized(request) is not { } device) return Results.Unauthorized();
    var batch = await request.ReadFromJsonAsync<StaffEventBatch>(DeviceStateJson.Options);
    // Events are kept by id, so one that the client sends again is kept once.
    foreach (var staffEvent in batch?.Events ?? [])
        if (device.Events.TryAdd(staffEvent.EventId, staffEvent))
            app.Logger.LogInformation("Staff event from {DeviceId}: {Event}", device.Id, staffEvent);
    return Results.NoContent();
});

IResult Display(string language)
{
    var venue = ReadVenue();
    var html = $"<!doctype html><html lang=\"{WebUtility.HtmlEncode(language)}\"><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(venue.VenueName)}</title>"
        + "<body style=\"font-family:sans-serif;background:#101418;color:#f4f6f8;text-align:center;padding-top:20vh\">"
        + $"<h1>{WebUtility.HtmlEncode(venue.VenueName)}</h1><p>{WebUtility.HtmlEncode(venue.ResourceName)}</p></body></html>";
    return Results.Content(html, "text/html; charset=utf-8");
}

app.MapGet("/display", () => Display("en"));
app.MapGet("/{language}/display", (string language) => Display(language));

app.Run();

internal sealed record Venue(
    string PairingCode,
    string? StaffPin,
    string VenueName,
    string ResourceName,
    Uri BookingUrl,
    Uri DisplayUrl,
    AccessWindow[] AccessWindows);

internal sealed class Device(string id, string name)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public HeartbeatRequest? LastHeartbeat { get; set; }
    public ConcurrentDictionary<Guid, StaffEvent> Events { get; } = new();
}

/*
 * Provides shared JSON options with web defaults, and checks a DeviceState field by field,
 * throwing InvalidDataException at the first rule it breaks; IsSafeHttpsUrl checks both display
 * URLs.
 */
using System.Text.Json;

namespace QuaviZo.Core;

public static class DeviceStateJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);

    public static void Validate(DeviceState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // ServerTime must be set, and CacheValidUntil must be after it by at most one day: a
        // 23-hour gap passes, 25 hours fails.
        if (state.ServerTime == default
            || state.CacheValidUntil <= state.ServerTime
            || state.CacheValidUntil - state.ServerTime > TimeSpan.FromDays(1)) throw new InvalidDataException("Invalid device-state validity window.");
        // An empty array passes, but null or over 500 entries fails; each window needs a set start
        // and an end after it.
        if (state.AccessWindows is null || state.AccessWindows.Length > 500 || state.AccessWindows.Any(window => window is null || window.StartsAt == default || window.EndsAt <= window.StartsAt)) throw new InvalidDataException("Invalid device access windows.");
        // A missing PIN is allowed; only a present one is checked.
        if (state.StaffPin is not null && !StaffPin.IsValid(state.StaffPin)) throw new InvalidDataException("Invalid staff PIN.");
        if (state.Display is null || string.IsNullOrWhiteSpace(state.Display.VenueName) || state.Display.VenueName.Length > 200 || string.IsNullOrWhiteSpace(state.Display.ResourceName) || state.Display.ResourceName.Length > 200 || !IsSafeHttpsUrl(state.Display.BookingUrl) || !IsSafeHttpsUrl(state.Display.DisplayUrl)) throw new InvalidDataException("Invalid device display information.");
    }

    /// <summary>
    /// Null or relative URLs return false, as do URLs with user info or over 2000 characters.
    /// </summary>
    public static bool IsSafeHttpsUrl(Uri? url) => url is { IsAbsoluteUri: true } && string.IsNullOrEmpty(url.UserInfo) && url.AbsoluteUri.Length <= 2000 && url.Scheme == Uri.UriSchemeHttps;
}

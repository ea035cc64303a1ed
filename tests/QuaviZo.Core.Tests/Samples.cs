using QuaviZo.Core;

namespace QuaviZo.Core.Tests;

internal static class Samples
{
    public static readonly DateTimeOffset Noon = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    public static DeviceState State(DateTimeOffset serverTime, params AccessWindow[] windows) => new(
        serverTime,
        serverTime.AddHours(4),
        windows,
        "1234",
        new DisplayInfo("Venue", "Bay 1", new Uri("https://book.example.com/"), new Uri("https://localhost:5081/display/")));

    public static string TemporaryDirectory() =>
        Directory.CreateTempSubdirectory("quavizo-tests-").FullName;
}

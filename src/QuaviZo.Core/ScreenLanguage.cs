/*
 * Picks the screen language from six supported codes: a saved choice first, then the system
 * culture's two-letter name, then English. It also prefixes page paths with any code other than
 * English.
 */
using System.Globalization;

namespace QuaviZo.Core;

public static class ScreenLanguage
{
    public static IReadOnlyList<(string Code, string Name)> Supported { get; } =
    [
        ("en", "English"),
        ("fi", "Suomi"),
        ("sv", "Svenska"),
        ("et", "Eesti"),
        ("lv", "Latviešu"),
        ("lt", "Lietuvių"),
    ];

    public static string Resolve(string? saved, CultureInfo system)
    {
        if (saved is not null && IsSupported(saved))
        {
            return saved;
        }

        return IsSupported(system.TwoLetterISOLanguageName)
            ? system.TwoLetterISOLanguageName
            : "en";
    }

    /// <summary>
    /// The comparison is exact and case-sensitive, so "FI" is not supported while "fi" is.
    /// </summary>
    public static bool IsSupported(string language) =>
        Supported.Any(entry => entry.Code == language);

    /// <summary>
    /// For "fi", a path /menu becomes /fi/menu; scheme, host, query and fragment carry over through
    /// UriBuilder.
    /// </summary>
    public static Uri LocalizePageUrl(Uri page, string language) =>
        language == "en"
            ? page
            : new UriBuilder(page) { Path = $"/{language}{page.AbsolutePath}" }.Uri;
}

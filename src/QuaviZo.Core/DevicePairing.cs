/*
 * Normalizes typed pairing codes and maps lock decisions to reported state names.
 */
namespace QuaviZo.Core;

public static class DevicePairing
{
    /// <summary>
    /// Drops whitespace and hyphens and upper-cases the rest, so " ab-12 cd " becomes "AB12CD".
    /// </summary>
    public static string NormalizeCode(string code) =>
        new([.. code.Where(character => !char.IsWhiteSpace(character) && character != '-')
            .Select(char.ToUpperInvariant)]);

    /// <summary>
    /// Staff reasons win over IsLocked.
    /// </summary>
    public static string ReportedState(LockDecision decision) => decision.Reason switch
    {
        "manual" => "staff-lock",
        "override" => "staff-unlock",
        _ => decision.IsLocked ? "locked" : "unlocked",
    };
}

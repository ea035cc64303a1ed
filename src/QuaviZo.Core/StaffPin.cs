/*
 * Accepts staff PINs of four to eight ASCII digits. It compares an entered PIN with the stored one
 * by hashing both with SHA-256 and comparing the hashes in fixed time; a missing or malformed
 * stored PIN rejects every entry.
 */
using System.Security.Cryptography;
using System.Text;

namespace QuaviZo.Core;

public static class StaffPin
{
    public static bool IsValid(string pin) =>
        pin.Length is >= 4 and <= 8 && pin.All(char.IsAsciiDigit);

    public static bool Matches(string entered, string? expected)
    {
        if (expected is null || !IsValid(expected))
        {
            return false;
        }

        byte[] enteredHash = SHA256.HashData(Encoding.UTF8.GetBytes(entered));
        byte[] expectedHash = SHA256.HashData(Encoding.UTF8.GetBytes(expected));
        return CryptographicOperations.FixedTimeEquals(enteredHash, expectedHash);
    }
}

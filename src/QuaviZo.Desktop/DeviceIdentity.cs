/*
 * Keeps the device token and the staff PIN as JSON files in the store's directory, encrypted with
 * Windows DPAPI for the current user. Read and Write do the decryption, encryption and JSON
 * handling, and the public methods build on them. ReadToken falls back to an older plain file when
 * no encrypted token exists: it saves that token encrypted and then deletes the old file.
 */
using QuaviZo.Core;
using System.Security.Cryptography;
using System.Text.Json;

namespace QuaviZo.Desktop;

/// <summary>Secure machine identity and the locally cached staff PIN.</summary>
internal sealed class DeviceIdentity(StateStore store)
{
    private const string CredentialsFile = "credentials.dat";
    private const string StaffAccessFile = "staff-access.dat";
    private const string LegacyCredentialsFile = "credentials.json";

    /// <summary>
    /// Returns null when the file is missing, cannot be read, fails to decrypt or holds bad JSON,
    /// so callers treat each of those cases as nothing stored.
    /// </summary>
    private T? Read<T>(string name) where T : class
    {
        var path = Path.Combine(store.DirectoryPath, name);
        try
        {
            // Only the current Windows account can decrypt; another account on the same machine cannot.
            var encrypted = File.ReadAllBytes(path);
            var plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<T>(plain, DeviceStateJson.Options);
        }
        catch (Exception exception) when (exception is IOException or CryptographicException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The data goes to a uniquely named temporary file and is then moved over the target with
    /// overwrite, so a failure while writing leaves the previous file as it was. The finally block
    /// deletes the temporary file only when the move did not happen.
    /// </summary>
    private void Write<T>(string name, T value)
    {
        Directory.CreateDirectory(store.DirectoryPath);
        var path = Path.Combine(store.DirectoryPath, name);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var plain = JsonSerializer.SerializeToUtf8Bytes(value, DeviceStateJson.Options);
            File.WriteAllBytes(temporary, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    public string? ReadToken()
    {
        var token = Read<DeviceCredentials>(CredentialsFile)?.Token;
        if (!string.IsNullOrWhiteSpace(token))
            return token;

        // A token saved in the older unencrypted file is moved into the encrypted one.
        var legacy = store.Read<DeviceCredentials>(LegacyCredentialsFile)?.Token;
        if (string.IsNullOrWhiteSpace(legacy))
            return null;
        // The encrypted copy is saved before the legacy file is deleted, so if saving throws, the
        // old token is still there for the next call.
        SaveToken(legacy);
        store.Delete(LegacyCredentialsFile);
        return legacy;
    }

    public void SaveToken(string token) => Write(CredentialsFile, new DeviceCredentials(token));
    public string? ReadStaffPin() => Read<StaffAccess>(StaffAccessFile)?.Pin;

    /// <summary>Keeps only the latest PIN, or clears it when none is given.</summary>
    public void SaveStaffPin(string? pin)
    {
        if (pin is null)
        {
            store.Delete(StaffAccessFile);
            return;
        }
        // An unchanged PIN is not rewritten. If the current file cannot be read, it reads as null,
        // so any non-null PIN, including an empty one, is written again.
        if (pin != ReadStaffPin())
            Write(StaffAccessFile, new StaffAccess(pin));
    }
}

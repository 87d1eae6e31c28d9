/*
 * Detects a system clock that has been set back by keeping a per-user high-water timestamp for
 * active, non-trial licenses. Apply loads the last saved state, first from an encrypted file under
 * the local application data folder and otherwise from a registry value, and compares it with the
 * current UTC time. If the saved mark is too far ahead for the same machine and license, it
 * returns an expired result. Otherwise it writes the later of now and the saved mark back to both
 * stores, so the mark never moves backward.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace EAEnhancer.Licensing;

[SupportedOSPlatform("windows")]
public static class LicenseClockHighWater
{
    /// <summary>
    /// Tolerance for small clock corrections: a saved mark up to this many minutes ahead of the
    /// current time is still accepted.
    /// </summary>
    public const int SkewMinutes = 15;
    private const string RegistryValueName = "LicenseClockV1";

    public static LicenseValidationResult Apply(
        LicenseValidationResult result,
        string productFolderName,
        string registryKeyPath,
        string machineFingerprint)
    {
        // Any other status, and any trial, passes through unchanged, and neither store is read or
        // written.
        if (result.Status != LicenseStatus.Active || result.IsTrial)
        {
            return result;
        }

        var now = DateTimeOffset.UtcNow;
        var fingerprint = machineFingerprint ?? string.Empty;
        var licenseKey = result.LicenseKey ?? string.Empty;
        var filePath = GetFilePath(productFolderName);
        // A missing, unreadable or undecryptable state yields null, which is handled like a first
        // run.
        var state = Load(filePath, registryKeyPath);

        if (state is not null)
        {
            // An empty saved fingerprint or key counts as a match, as does an empty current key,
            // so state without these fields still enforces the check.
            var sameMachine = string.IsNullOrEmpty(state.MachineFingerprint)
                || FixedEqual(state.MachineFingerprint, fingerprint);
            var sameLicense = string.IsNullOrEmpty(state.LicenseKey)
                || FixedEqual(state.LicenseKey, licenseKey)
                || string.IsNullOrEmpty(licenseKey);

            if (sameMachine && sameLicense)
            {
                // With a mark of 12:00, a current time of 11:50 passes and 11:40 fails, since the
                // mark lies more than SkewMinutes ahead.
                if (state.HighWaterUtc > now.AddMinutes(SkewMinutes) ||
                    now < state.HighWaterUtc.AddMinutes(-SkewMinutes))
                {
                    return result with
                    {
                        Status = LicenseStatus.Expired,
                        Message = "System clock was rolled back after a later license check. Restore the correct date/time or contact support.",
                        Features = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                        AllowSourceExport = false
                    };
                }
            }
        }

        // Taking the later value keeps a rollback within the skew from lowering the mark: a
        // current time of 11:50 against a mark of 12:00 saves 12:00.
        var effectiveNow = now;
        if (state is not null && state.HighWaterUtc > effectiveNow)
        {
            effectiveNow = state.HighWaterUtc;
        }

        Save(filePath, registryKeyPath, new State(
            fingerprint,
            licenseKey,
            effectiveNow,
            result.IsLifetime ? null : result.LicenseExpiresAt));

        return result;
    }

    private static string GetFilePath(string productFolderName)
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GARRADEX",
            productFolderName,
            "license_clock.dat");
    }

    private static State? Load(string filePath, string registryKeyPath)
    {
        // The file copy wins whenever it can be read, and the registry copy is only a fallback.
        return LoadFromFile(filePath) ?? LoadFromRegistry(registryKeyPath);
    }

    private static void Save(string filePath, string registryKeyPath, State state)
    {
        // Both copies are written on each call so that deleting one store does not reset the mark.
        SaveToFile(filePath, state);
        SaveToRegistry(registryKeyPath, state);
    }

    private static State? LoadFromFile(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            // Data protected with CurrentUser scope can only be decrypted by the same Windows
            // user, so another account's copy reads as null.
            var raw = ProtectedData.Unprotect(
                File.ReadAllBytes(filePath),
                optionalEntropy: null,
                DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<State>(raw);
        }
        catch
        {
            return null;
        }
    }

    private static void SaveToFile(string filePath, State state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            var protectedData = ProtectedData.Protect(
                JsonSerializer.SerializeToUtf8Bytes(state),
                optionalEntropy: null,
                DataProtectionScope.CurrentUser);
            // Writing to a uniquely named temp file and then moving it over the target means a
            // failed write leaves the previous file intact.
            var tempPath = $"{filePath}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllBytes(tempPath, protectedData);
                File.Move(tempPath, filePath, overwrite: true);
                try
                {
                    // Hiding the file is best-effort, and a failure here does not undo the write.
                    File.SetAttributes(filePath, FileAttributes.Hidden);
                }
                catch
                {
                }
            }
            finally
            {
                try
                {
                    // Removes the temp file only when the move did not consume it.
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    private static State? LoadFromRegistry(string registryKeyPath)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(registryKeyPath);
            // A missing key or a value that is not a string reads as no state.
            if (key?.GetValue(RegistryValueName) is not string encrypted)
            {
                return null;
            }

            var raw = ProtectedData.Unprotect(
                Convert.FromBase64String(encrypted),
                optionalEntropy: null,
                DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<State>(raw);
        }
        catch
        {
            return null;
        }
    }

    private static void SaveToRegistry(string registryKeyPath, State state)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(registryKeyPath);
            var protectedData = ProtectedData.Protect(
                JsonSerializer.SerializeToUtf8Bytes(state),
                optionalEntropy: null,
                DataProtectionScope.CurrentUser);
            // The registry value holds the same protected JSON as the file, encoded as Base64
            // text.
            key.SetValue(RegistryValueName, Convert.ToBase64String(protectedData));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Treats null as empty and compares UTF-8 bytes with FixedTimeEquals, so equal-length inputs
    /// take the same time whatever their content.
    /// </summary>
    private static bool FixedEqual(string? a, string? b)
    {
        var aBytes = Encoding.UTF8.GetBytes(a ?? string.Empty);
        var bBytes = Encoding.UTF8.GetBytes(b ?? string.Empty);
        return aBytes.Length == bBytes.Length && CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
    }

    /// <summary>
    /// The serialized payload stored in both places; HighWaterUtc is the latest time this user and
    /// license has been seen.
    /// </summary>
    private sealed record State(
        string? MachineFingerprint,
        string? LicenseKey,
        DateTimeOffset HighWaterUtc,
        DateTimeOffset? LicenseExpiresUtc);
}

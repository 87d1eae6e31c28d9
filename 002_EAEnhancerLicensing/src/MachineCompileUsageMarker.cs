/*
 * Keeps a per-machine count of successful compiles for each usage key in one hidden file under the
 * common application data folder, shared by every install using the same product folder name. The
 * file holds JSON encrypted with Windows DPAPI at machine scope. Write reads the current file,
 * merges in the new count so that stored counts never fall, and swaps in a temp copy. Both public
 * methods swallow every exception, so failures show only as a null count or a skipped write.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EAEnhancer.Licensing;

/// <summary>
/// Cross-install machine compile marker (not stored inside the per-install license directory).
/// </summary>
[SupportedOSPlatform("windows")]
public static class MachineCompileUsageMarker
{
    public static string MarkerPath(string productFolderName)
    {
        string root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(root, "GARRADEX", productFolderName, "compile_usage_machine.dat");
    }

    public static int? TryGetCount(string productFolderName, string machineFingerprint, string usageKey)
    {
        try
        {
            MarkerFile? marker = Read(productFolderName);
            if (marker is null)
                return null;

            // A mismatch is enforced only when both fingerprints are non-empty; if either is empty
            // the stored counts are returned anyway.
            if (!string.IsNullOrEmpty(marker.MachineFingerprint) && !string.IsNullOrEmpty(machineFingerprint) &&
                !FixedEqual(marker.MachineFingerprint, machineFingerprint))
                return null;

            if (string.IsNullOrEmpty(usageKey))
                return null;

            return marker.Counts.TryGetValue(usageKey, out int count) ? count : null;
        }
        catch
        {
            return null;
        }
    }

    public static void Write(string productFolderName, string machineFingerprint, string usageKey, int count)
    {
        try
        {
            if (string.IsNullOrEmpty(usageKey))
                return;

            string markerPath = MarkerPath(productFolderName);
            Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);

            // If an existing file can't be read or decrypted, the exception reaches the outer
            // catch and nothing is written.
            MarkerFile? existing = Read(productFolderName);
            Dictionary<string, int> counts = existing?.Counts is not null
                ? new Dictionary<string, int>(existing.Counts, StringComparer.Ordinal)
                : new Dictionary<string, int>(StringComparer.Ordinal);

            int prior = counts.TryGetValue(usageKey, out int c) ? c : 0;
            // Counts only rise: stored 5 and new 3 keeps 5; no entry and new -2 stores 0.
            counts[usageKey] = Math.Max(prior, Math.Max(0, count));

            // A non-null new fingerprint replaces the stored one; null keeps the old one, or empty
            // when no file exists.
            MarkerFile updated = new(machineFingerprint ?? existing?.MachineFingerprint ?? string.Empty, counts, DateTimeOffset.UtcNow);
            byte[] plain = JsonSerializer.SerializeToUtf8Bytes(updated);
            byte[] protectedBlob = ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine);

            // The random suffix keeps concurrent writers off the same temp file; the overwriting
            // move then replaces the marker whole.
            string tempPath = markerPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(tempPath, protectedBlob);
                File.Move(tempPath, markerPath, true);

                try
                {
                    // This sets the attributes to Hidden alone, replacing any others.
                    File.SetAttributes(markerPath, FileAttributes.Hidden);
                }
                catch
                {
                    // best effort
                }
            }
            finally
            {
                try
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch
                {
                    // best effort
                }
            }
        }
        catch
        {
            // best effort
        }
    }

    private static MarkerFile? Read(string productFolderName)
    {
        string path = MarkerPath(productFolderName);
        if (!File.Exists(path))
            return null;

        byte[] blob = File.ReadAllBytes(path);
        // Machine scope lets any account on this machine decrypt, while a copy moved to another
        // machine fails here.
        byte[] plain = ProtectedData.Unprotect(blob, null, DataProtectionScope.LocalMachine);
        return JsonSerializer.Deserialize<MarkerFile>(plain);
    }

    private static bool FixedEqual(string a, string b)
    {
        byte[] aBytes = Encoding.UTF8.GetBytes(a);
        byte[] bBytes = Encoding.UTF8.GetBytes(b);
        return aBytes.Length == bBytes.Length && CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
    }

    private sealed record MarkerFile(
        string MachineFingerprint,
        Dictionary<string, int> Counts,
        DateTimeOffset UpdatedUtc);
}

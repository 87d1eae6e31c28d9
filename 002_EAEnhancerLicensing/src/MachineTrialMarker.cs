using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EAEnhancer.Licensing;

/// <summary>
/// Persistent machine-level trial marker stored in
/// <c>%ProgramData%\NHS\&lt;product&gt;</c>, next to the per-user
/// <c>%LocalAppData%\NHS\&lt;product&gt;</c> trial.dat. Like the per-user
/// trial.dat it stores <c>FirstRunUtc</c> and <c>TrialDays</c>, together with
/// the machine fingerprint and the time of the last write.
/// </summary>
[SupportedOSPlatform("windows")]
public static class MachineTrialMarker
{
    private sealed record Marker(
        string MachineFingerprint,
        DateTimeOffset FirstRunUtc,
        DateTimeOffset ConsumedUtc,
        int TrialDays);

    /// <summary>
    /// Returns the absolute path to the <c>trial_machine.dat</c> marker for the
    /// given product folder name. Lives under the all-users ProgramData root,
    /// which is independent of any single user account.
    /// </summary>
    public static string MarkerPath(string productFolderName) =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "GARRADEX", productFolderName, "trial_machine.dat");

    /// <summary>
    /// Reads the persisted trial marker. Returns null when the file is missing,
    /// the DPAPI-protected payload cannot be decrypted, or the stored
    /// fingerprint does not match the supplied one.
    /// </summary>
    public static MarkerSnapshot? TryRead(string productFolderName, string machineFingerprint)
    {
        try
        {
            string path = MarkerPath(productFolderName);
            if (!File.Exists(path)) return null;
            byte[] protectedBytes = File.ReadAllBytes(path);
            // LocalMachine scope lets any account on this computer decrypt the marker. That is why
            // it can be shared across user profiles, while the per-user copies use CurrentUser
            // scope.
            byte[] json = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.LocalMachine);
            var marker = JsonSerializer.Deserialize<Marker>(json);
            if (marker == null) return null;
            // A mismatch rejects the marker only when both fingerprints are non-empty. A marker
            // stored with an empty fingerprint, or a caller passing none, still yields a snapshot.
            if (!string.IsNullOrEmpty(marker.MachineFingerprint) &&
                !string.IsNullOrEmpty(machineFingerprint) &&
                !FixedEqual(marker.MachineFingerprint, machineFingerprint))
                return null;
            // The stored fingerprint is not part of the snapshot. Callers that need it use
            // TryReadFingerprint.
            return new MarkerSnapshot(marker.FirstRunUtc, marker.ConsumedUtc, marker.TrialDays);
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the fingerprint the marker was written with, without comparing it to anything.
    /// Returns null when the file is missing, unreadable or undecryptable, or when the fingerprint
    /// is blank.
    /// </summary>
    public static string? TryReadFingerprint(string productFolderName)
    {
        try
        {
            var path = MarkerPath(productFolderName);
            if (!File.Exists(path)) return null;
            var marker = JsonSerializer.Deserialize<Marker>(
                ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.LocalMachine));
            return string.IsNullOrWhiteSpace(marker?.MachineFingerprint) ? null : marker!.MachineFingerprint;
        }
        catch { return null; }
    }

    /// <summary>
    /// Writes the marker using the supplied first-run time and the current UTC
    /// time as the observation timestamp, replacing any existing marker.
    /// Silently no-ops on any failure.
    /// </summary>
    public static void Write(string productFolderName, string machineFingerprint, DateTimeOffset firstRunUtc, int trialDays)
    {
        try
        {
            string path = MarkerPath(productFolderName);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A null fingerprint is stored as empty, which TryRead later treats as matching any
            // caller. TrialDays is clamped to at least 1, matching the TrialManager constructor.
            var marker = new Marker(machineFingerprint ?? string.Empty, firstRunUtc, DateTimeOffset.UtcNow, Math.Max(1, trialDays));
            byte[] payload = JsonSerializer.SerializeToUtf8Bytes(marker);
            byte[] protectedBytes = ProtectedData.Protect(payload, null, DataProtectionScope.LocalMachine);
            // The random suffix keeps concurrent writers from sharing a temp file. Moving it over
            // the target means readers see either the old marker or the complete new one.
            string temp = $"{path}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllBytes(temp, protectedBytes);
                File.Move(temp, path, overwrite: true);
                try { File.SetAttributes(path, FileAttributes.Hidden); } catch { }
            }
            finally
            {
                // After a successful move the temp file no longer exists. This only removes
                // leftovers from a failed write or move.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Encodes to UTF-8 before comparing. The length check is needed because FixedTimeEquals
    /// returns false for different lengths rather than padding.
    /// </summary>
    private static bool FixedEqual(string a, string b)
    {
        var aBytes = Encoding.UTF8.GetBytes(a);
        var bBytes = Encoding.UTF8.GetBytes(b);
        return aBytes.Length == bBytes.Length && CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
    }

    public sealed record MarkerSnapshot(
        DateTimeOffset FirstRunUtc,
        DateTimeOffset ConsumedUtc,
        int TrialDays);
}

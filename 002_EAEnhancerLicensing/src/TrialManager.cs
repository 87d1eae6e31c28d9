/*
 * Tracks a trial per user account, made up of a calendar period and a count of successful
 * compilations, and decides whether it is active, expired or tampered with. The state is kept
 * twice: as DPAPI CurrentUser-protected JSON in a hidden trial.dat under LocalApplicationData, and
 * as a Base64 registry value under HKCU. Load prefers the file and falls back to the registry,
 * while Save writes both. Evaluate, TryMigrateMachineFingerprint and RecordSuccessfulCompilation
 * also pass the first-run time and trial length to MachineTrialMarker.Write, so the machine-wide
 * marker follows the per-user state.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace EAEnhancer.Licensing;

[SupportedOSPlatform("windows")]
public sealed class TrialManager
{
    public const int DefaultTrialDays = 14;
    public const int DefaultMaxSuccessfulCompilations = 20;
    private readonly string _filePath;
    private readonly string _registryKeyPath;
    private readonly string _productFolderName;
    private readonly int _trialDays;
    private readonly int _maxCompiles;
    /// <summary>
    /// Renaming this value makes existing registry copies unreadable, so Load would then depend on
    /// trial.dat alone.
    /// </summary>
    private const string RegistryValueName = "TrialStateV2";

    public TrialManager(
        string productFolderName,
        string registryKeyPath,
        int trialDays = DefaultTrialDays,
        int maxSuccessfulCompilations = DefaultMaxSuccessfulCompilations)
    {
        // Values of zero or less become 1, so a trial always has at least one day and one allowed
        // compile.
        _trialDays = Math.Max(1, trialDays);
        _maxCompiles = Math.Max(1, maxSuccessfulCompilations);
        _productFolderName = productFolderName;
        // The directory is created here, outside any try, so a failure throws from the
        // constructor, unlike the saves, which ignore errors.
        var appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GARRADEX", productFolderName);
        Directory.CreateDirectory(appDir);
        _filePath = Path.Combine(appDir, "trial.dat");
        _registryKeyPath = registryKeyPath;
    }

    public int MaxSuccessfulCompilations => _maxCompiles;

    /// <summary>
    /// A null or empty fingerprint skips both the machine-marker lookup and the fingerprint binding
    /// below.
    /// </summary>
    public TrialResult Evaluate(string? machineFingerprint = null)
    {
        var now = DateTimeOffset.UtcNow;
        string fingerprint = machineFingerprint ?? string.Empty;
        // Null means neither trial.dat nor the registry value could be read and decrypted.
        var state = Load();
        // Cross-process tamper check: when the persistent machine marker exists,
        // a deleted or reset per-user trial state cannot restart the countdown
        // on this machine.
        var machineMarker = string.IsNullOrEmpty(fingerprint) ? null : MachineTrialMarker.TryRead(_productFolderName, fingerprint);

        if (state == null)
        {
            // If a machine marker exists while the per-user state is missing,
            // report the trial as expired instead of minting a fresh first-run.
            if (machineMarker != null)
            {
                var expiresAt = machineMarker.FirstRunUtc.AddDays(machineMarker.TrialDays);
                return new TrialResult(
                    TrialStatus.Expired,
                    DaysRemaining: 0,
                    SuccessfulCompilations: 0,
                    MaxSuccessfulCompilations: _maxCompiles,
                    ExpiresUtc: expiresAt,
                    MinutesRemaining: 0);
            }

            // FirstRunUtc and LastSeenUtc both start at now, and the compile count starts at zero.
            state = new TrialState(now, now, _trialDays, 0, fingerprint);
            Save(state);
            // Propagate the first-run anchor to the machine marker so other
            // user contexts on this machine see the same countdown start.
            MachineTrialMarker.Write(_productFolderName, fingerprint, now, _trialDays);
            // The first evaluation reports the full configured trial. For example, 14 days gives
            // DaysRemaining 14 and MinutesRemaining 20160.
            var newExpiresAt = now.AddDays(_trialDays);
            return new TrialResult(
                TrialStatus.Active,
                DaysRemaining: _trialDays,
                SuccessfulCompilations: 0,
                MaxSuccessfulCompilations: _maxCompiles,
                ExpiresUtc: newExpiresAt,
                MinutesRemaining: (int)Math.Max(0, (newExpiresAt - now).TotalMinutes));
        }

        // A state without a stored fingerprint adopts the first one supplied. A different stored
        // fingerprint returns TamperDetected before the clock check and before LastSeenUtc is
        // moved.
        if (!string.IsNullOrEmpty(fingerprint))
        {
            if (string.IsNullOrEmpty(state.MachineFingerprint))
            {
                state = state with { MachineFingerprint = fingerprint };
                Save(state);
            }
            else if (!FixedEqual(state.MachineFingerprint, fingerprint))
            {
                return new TrialResult(TrialStatus.TamperDetected, 0, state.SuccessfulCompilations, _maxCompiles);
            }
        }

        // This check treats the clock as moved back when the stored times lie more than 15 minutes
        // after now. For example, with LastSeenUtc at 10:00, a reading at 9:40 fails because 10:00
        // is later than 9:55, while 9:50 passes within the tolerance.
        if (state.LastSeenUtc > now.AddMinutes(15) || now < state.LastSeenUtc.AddMinutes(-15) || now < state.FirstRunUtc.AddMinutes(-15))
            return new TrialResult(TrialStatus.TamperDetected, 0, state.SuccessfulCompilations, _maxCompiles);

        // The trial expires when the calendar trial time runs out or when the
        // successful compile count reaches the configured maximum.
        var expiresAtUtc = state.FirstRunUtc.AddDays(state.TrialDays);
        // Example: 14 trial days evaluated 12.5 days after first run leaves 1.5 days, which is
        // reported as DaysRemaining 1 and MinutesRemaining 2160.
        var remaining = expiresAtUtc - now;

        // LastSeenUtc moves forward on every evaluation that passes the checks, expired ones
        // included, so the rollback baseline keeps rising.
        state = state with { LastSeenUtc = now };
        Save(state);
        MachineTrialMarker.Write(_productFolderName, fingerprint, state.FirstRunUtc, state.TrialDays);

        if (remaining <= TimeSpan.Zero)
            return new TrialResult(TrialStatus.Expired, 0, state.SuccessfulCompilations, _maxCompiles, expiresAtUtc, 0);

        // Reaching the compile cap expires the trial even while calendar time remains. DaysRemaining
        // and MinutesRemaining are still reported. DaysRemaining truncates, so 1.9 days left shows as 1.
        if (state.SuccessfulCompilations >= _maxCompiles)
            return new TrialResult(TrialStatus.Expired, Math.Max(0, (int)remaining.TotalDays), state.SuccessfulCompilations, _maxCompiles, expiresAtUtc, (int)Math.Max(0, remaining.TotalMinutes));

        return new TrialResult(TrialStatus.Active, Math.Max(0, (int)remaining.TotalDays), state.SuccessfulCompilations, _maxCompiles, expiresAtUtc, (int)Math.Max(0, remaining.TotalMinutes));
    }

    /// <summary>
    /// Returns 0 when no state exists. It does not create state.
    /// </summary>
    public int GetSuccessfulCompilations() => Load()?.SuccessfulCompilations ?? 0;

    public string? GetStoredMachineFingerprint()
    {
        try
        {
            return Load()?.MachineFingerprint;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns true only when the state was rebound to currentFingerprint. That happens either
    /// because no fingerprint was stored, or because the stored one equals
    /// expectedPreviousFingerprint and the clock check passes.
    /// </summary>
    public bool TryMigrateMachineFingerprint(string currentFingerprint, string expectedPreviousFingerprint)
    {
        if (string.IsNullOrWhiteSpace(currentFingerprint))
            return false;

        var state = Load();
        if (state == null)
            return false;

        var stored = state.MachineFingerprint;
        if (string.IsNullOrEmpty(stored))
        {
            state = state with { MachineFingerprint = currentFingerprint, LastSeenUtc = DateTimeOffset.UtcNow };
            Save(state);
            MachineTrialMarker.Write(_productFolderName, currentFingerprint, state.FirstRunUtc, state.TrialDays);
            return true;
        }

        // The fingerprint is already current, so nothing is written and the result is false.
        if (FixedEqual(stored, currentFingerprint))
            return false;

        if (string.IsNullOrWhiteSpace(expectedPreviousFingerprint) || !FixedEqual(stored, expectedPreviousFingerprint))
            return false;

        var now = DateTimeOffset.UtcNow;
        // This is the same clock check as in Evaluate, so a clock moved back blocks the migration.
        if (state.LastSeenUtc > now.AddMinutes(15) || now < state.LastSeenUtc.AddMinutes(-15) || now < state.FirstRunUtc.AddMinutes(-15))
            return false;

        state = state with { MachineFingerprint = currentFingerprint, LastSeenUtc = now };
        Save(state);
        MachineTrialMarker.Write(_productFolderName, currentFingerprint, state.FirstRunUtc, state.TrialDays);
        return true;
    }

    /// <summary>
    /// Increments the compile count without checking whether the trial is active, and returns the
    /// new count. If no state exists, a new trial starting now is created with one compile
    /// recorded.
    /// </summary>
    public int RecordSuccessfulCompilation(string? machineFingerprint = null)
    {
        var state = Load();
        var now = DateTimeOffset.UtcNow;
        var fingerprint = machineFingerprint ?? state?.MachineFingerprint ?? string.Empty;
        state ??= new TrialState(now, now, _trialDays, 0, fingerprint);
        state = state with { LastSeenUtc = now, SuccessfulCompilations = state.SuccessfulCompilations + 1, MachineFingerprint = string.IsNullOrEmpty(state.MachineFingerprint) ? fingerprint : state.MachineFingerprint };
        Save(state);
        MachineTrialMarker.Write(_productFolderName, fingerprint, state.FirstRunUtc, state.TrialDays);
        return state.SuccessfulCompilations;
    }

    /// <summary>
    /// The registry copy is used only when trial.dat is missing or unreadable.
    /// </summary>
    private TrialState? Load() => LoadFromFile() ?? LoadFromRegistry();
    /// <summary>
    /// Each store swallows its own errors, so one copy can be updated while the other stays stale.
    /// </summary>
    private void Save(TrialState s) { SaveToFile(s); SaveToRegistry(s); }

    private TrialState? LoadFromFile()
    {
        try
        {
            if (!File.Exists(_filePath)) return null;
            byte[] protectedBytes = File.ReadAllBytes(_filePath);
            // With CurrentUser scope, another account cannot decrypt the file, and the read then
            // yields null.
            byte[] json = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<TrialState>(json);
        }
        catch { return null; }
    }

    private void SaveToFile(TrialState s)
    {
        // Atomic write to a hidden file in the per-user trial folder.
        try
        {
            var dir = Path.GetDirectoryName(_filePath)!;
            Directory.CreateDirectory(dir);
            // Hiding the folder is best effort, and a failure does not stop the write.
            try { File.SetAttributes(dir, FileAttributes.Hidden); } catch { }
            byte[] payload = JsonSerializer.SerializeToUtf8Bytes(s);
            byte[] protectedBytes = ProtectedData.Protect(payload, null, DataProtectionScope.CurrentUser);
            // A unique temp name keeps concurrent writers apart. The finally block removes the
            // temp file when the move did not consume it.
            string temp = $"{_filePath}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllBytes(temp, protectedBytes);
                File.Move(temp, _filePath, overwrite: true);
                try { File.SetAttributes(_filePath, FileAttributes.Hidden); } catch { }
            }
            finally
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }
        catch { }
    }

    private TrialState? LoadFromRegistry()
    {
        try
        {
            // OpenSubKey returns null for a missing key, which leads to a null result.
            using var key = Registry.CurrentUser.OpenSubKey(_registryKeyPath);
            var val = key?.GetValue(RegistryValueName) as string;
            if (val == null) return null;
            // Invalid Base64 or a failed decryption lands in the catch and returns null.
            byte[] protectedBytes = Convert.FromBase64String(val);
            byte[] json = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<TrialState>(json);
        }
        catch { return null; }
    }

    private void SaveToRegistry(TrialState s)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(_registryKeyPath);
            byte[] payload = JsonSerializer.SerializeToUtf8Bytes(s);
            byte[] protectedBytes = ProtectedData.Protect(payload, null, DataProtectionScope.CurrentUser);
            key!.SetValue(RegistryValueName, Convert.ToBase64String(protectedBytes));
        }
        catch { }
    }

    /// <summary>
    /// Compares the UTF-8 bytes. For inputs of equal length, the comparison time does not depend on
    /// where they differ.
    /// </summary>
    private static bool FixedEqual(string a, string b)
    {
        var aBytes = Encoding.UTF8.GetBytes(a);
        var bBytes = Encoding.UTF8.GetBytes(b);
        return aBytes.Length == bBytes.Length && CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
    }
}

/// <summary>
/// The property names form the stored JSON layout in both stores, so renaming one makes existing
/// state deserialize without that value.
/// </summary>
public sealed record TrialState(
    DateTimeOffset FirstRunUtc,
    DateTimeOffset LastSeenUtc,
    int TrialDays,
    int SuccessfulCompilations = 0,
    string? MachineFingerprint = null);

/*
 * Produces a per-install machine fingerprint as a SHA-256 hex hash. The first call hashes a random
 * salt kept in the user's local application data and caches it. If an environment variable allows
 * it, one background thread then reads CPU, baseboard and disk identifiers over WMI. When any of
 * these is usable, the thread replaces the cached value with a hash of them plus the same salt.
 * Cache access goes through one lock, an interlocked flag limits the probe to one start per
 * process, and WMI is reached by reflection, so a missing System.Management assembly just yields
 * empty values.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using EAEnhancer.Licensing;

namespace AlraRen.App.Services;

[SupportedOSPlatform("windows")]
public sealed class WmiMachineFingerprintProvider : IMachineFingerprintProvider
{
    private static readonly object CacheGate = new();
    /// <summary>
    /// Process-wide cache shared by GetFingerprint and the probe thread, guarded by CacheGate.
    /// </summary>
    private static string? _cachedFingerprint;
    /// <summary>
    /// 0 before the probe starts and 1 after; switched with Interlocked so only one caller wins.
    /// </summary>
    private static int _wmiProbeStarted;
    /// <summary>
    /// Values treated as no identifier. Normalize compares trimmed input against them ignoring case
    /// and maps any match to empty, so they never feed the hash.
    /// </summary>
    private static readonly string[] GenericValues =
    {
        "",
        "none",
        "n/a",
        "na",
        "default string",
        "to be filled by o.e.m.",
        "to be filled by oem",
        "oem",
        "o.e.m.",
        "system serial number",
        "system product name",
        "base board serial number",
        "chassis serial number",
        "0",
        "00000000",
        "ffffffff",
        "not specified",
        "not applicable",
        "invalid"
    };

    /// <summary>
    /// Returns immediately. Uses persistent install salt until async WMI completes.
    /// If WMI later improves the fingerprint, existing machine-locked licenses will fail.
    /// </summary>
    public string GetFingerprint()
    {
        // Once anything is cached, later calls return it, which may be the WMI-based value after
        // the probe finishes.
        lock (CacheGate)
        {
            if (!string.IsNullOrEmpty(_cachedFingerprint))
                return _cachedFingerprint!;
        }

        // The salt is read outside the lock, so two first callers may both compute it; ??= keeps
        // whichever value was stored first.
        var fallback = GetFallbackFingerprint();
        lock (CacheGate)
        {
            _cachedFingerprint ??= fallback;
        }

        if (IsWmiEnabled())
            TryStartBackgroundWmiProbe();

        return fallback;
    }

    public static string GetFallbackFingerprint()
    {
        var salt = GetOrCreateInstallSalt();
        return Hash($"fallback|{salt}");
    }

    private static bool IsWmiEnabled()
    {
        // The first variable, if set at all, hides the second; only "1" or "true", in any case,
        // enables the probe.
        var env = Environment.GetEnvironmentVariable("SELNOTO_ENABLE_WMI_FINGERPRINT")
                  ?? Environment.GetEnvironmentVariable("ALRAREN_ENABLE_WMI");
        return string.Equals(env, "1", StringComparison.OrdinalIgnoreCase)
               || string.Equals(env, "true", StringComparison.OrdinalIgnoreCase);
    }

    public static void TryStartBackgroundWmiProbe()
    {
        // Public callers get the same environment check here.
        if (!IsWmiEnabled())
            return;

        // Only the first caller flips 0 to 1 and continues; every later caller returns.
        if (Interlocked.CompareExchange(ref _wmiProbeStarted, 1, 0) != 0)
            return;

        var thread = new Thread(() =>
        {
            try
            {
                AlraRen.Engine.Shared.CrashBreadcrumbs.Mark("Fingerprint.WmiProbe:start", "");
                var cpu = Normalize(GetWmiPropertySafe("Win32_Processor", "ProcessorId"));
                var board = Normalize(GetWmiPropertySafe("Win32_BaseBoard", "SerialNumber"));
                var disk = Normalize(GetWmiPropertySafe("Win32_DiskDrive", "SerialNumber"));
                // Uses the same salt as the fallback, so identical hardware on different installs
                // still hashes differently.
                var salt = GetOrCreateInstallSalt();

                // With no usable component, the cache keeps the fallback value.
                if (cpu.Length == 0 && board.Length == 0 && disk.Length == 0)
                {
                    AlraRen.Engine.Shared.CrashBreadcrumbs.Mark("Fingerprint.WmiProbe:end", "no-usable-wmi-components");
                    return;
                }

                var wmiFingerprint = Hash($"{cpu}|{board}|{disk}|{salt}");
                lock (CacheGate)
                {
                    // This overwrites the cache unconditionally, so GetFingerprint callers see the
                    // new value from this point on.
                    _cachedFingerprint = wmiFingerprint;
                }

                AlraRen.Engine.Shared.CrashBreadcrumbs.Mark(
                    "Fingerprint.WmiProbe:end",
                    $"components={new[] { cpu, board, disk }.Count(c => c.Length > 0)}");
            }
            catch (Exception ex)
            {
                AlraRen.Engine.Shared.CrashBreadcrumbs.Mark(
                    "Fingerprint.WmiProbe:exception", ex.GetBaseException().Message);
            }
        })
        {
            // A background thread does not keep the process alive if the probe is still waiting on
            // WMI at exit.
            IsBackground = true,
            Name = "SELNOTO-WmiFingerprintProbe",
            Priority = ThreadPriority.BelowNormal
        };

        try
        {
            thread.Start();
        }
        catch
        {
            // Resets the flag so a later call can try to start the probe again.
            Interlocked.Exchange(ref _wmiProbeStarted, 0);
        }
    }

    private static string Hash(string material)
    {
        using var sha = SHA256.Create();
        // Convert.ToHexString turns the 32-byte digest into 64 uppercase hex characters.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(material)));
    }

    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        var n = value.Trim();
        foreach (var generic in GenericValues)
        {
            if (string.Equals(n, generic, StringComparison.OrdinalIgnoreCase))
                return string.Empty;
        }
        return n;
    }

    /// <summary>
    /// Uses a hard time bound to avoid long COM/WMI hangs at startup.
    /// </summary>
    private static string GetWmiPropertySafe(string wmiClass, string property)
    {
        try
        {
            AlraRen.Engine.Shared.CrashBreadcrumbs.Mark("Fingerprint.WmiQuery:start", $"{wmiClass}.{property}");
            // Types are resolved by name at run time; if the assembly cannot be loaded,
            // Type.GetType returns null and the query yields empty.
            var enumType = Type.GetType("System.Management.EnumerationOptions, System.Management");
            var scopeType = Type.GetType("System.Management.ManagementScope, System.Management");
            var queryType = Type.GetType("System.Management.ObjectQuery, System.Management");
            var searcherType = Type.GetType("System.Management.ManagementObjectSearcher, System.Management");
            if (enumType is null || scopeType is null || queryType is null || searcherType is null)
            {
                AlraRen.Engine.Shared.CrashBreadcrumbs.Mark("Fingerprint.WmiQuery", "System.Management types unavailable");
                return string.Empty;
            }

            var options = Activator.CreateInstance(enumType)!;
            // Forward-only, immediate-return enumeration with a one-second timeout, alongside the
            // one-second connection timeout set below.
            enumType.GetProperty("ReturnImmediately")?.SetValue(options, true);
            enumType.GetProperty("Rewindable")?.SetValue(options, false);
            enumType.GetProperty("Timeout")?.SetValue(options, TimeSpan.FromSeconds(1));

            // Local machine, cimv2 namespace.
            var scope = Activator.CreateInstance(scopeType, @"\\.\root\cimv2")!;
            var scopeOptions = scopeType.GetProperty("Options")?.GetValue(scope);
            scopeOptions?.GetType().GetProperty("Timeout")?.SetValue(scopeOptions, TimeSpan.FromSeconds(1));

            try { scopeType.GetMethod("Connect", Type.EmptyTypes)?.Invoke(scope, null); }
            catch (Exception ex)
            {
                AlraRen.Engine.Shared.CrashBreadcrumbs.Mark("Fingerprint.WmiConnect", $"{wmiClass}: {ex.GetBaseException().Message}");
                return string.Empty;
            }

            // WQL text built from the two arguments.
            var query = Activator.CreateInstance(queryType, $"SELECT {property} FROM {wmiClass}")!;
            using var searcher = (IDisposable)Activator.CreateInstance(searcherType, scope, query, options)!;
            var getMethod = searcherType.GetMethod("Get", Type.EmptyTypes);
            if (getMethod is null) return string.Empty;

            var collection = getMethod.Invoke(searcher, null);
            if (collection is not System.Collections.IEnumerable items)
                return string.Empty;

            // Only the first returned instance is read, so with several disks only the first
            // disk's serial is used; each item is disposed in finally.
            foreach (var item in items)
            {
                try
                {
                    string? value = null;
                    // Reads the property by name through the item's indexer; a failure leaves
                    // value null, which becomes empty.
                    try { value = item.GetType().InvokeMember("Item", System.Reflection.BindingFlags.GetProperty, null, item, new object[] { property })?.ToString(); }
                    catch { }
                    AlraRen.Engine.Shared.CrashBreadcrumbs.Mark("Fingerprint.WmiQuery:end", $"{wmiClass}.{property}");
                    return value ?? string.Empty;
                }
                finally { (item as IDisposable)?.Dispose(); }
            }
        }
        catch (Exception ex)
        {
            AlraRen.Engine.Shared.CrashBreadcrumbs.Mark("Fingerprint.WmiQuery", $"{wmiClass}.{property}: {ex.GetBaseException().Message}");
        }

        // Reached after any caught exception and when the query returns no instances.
        return string.Empty;
    }

    private static string GetOrCreateInstallSalt()
    {
        // Any failure creating the folder, reading or writing the file lands in the catch, which
        // returns a fresh random salt on every call.
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GARRADEX", "AlraRen");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "install.salt");
            if (File.Exists(file))
            {
                var existing = File.ReadAllText(file, Encoding.UTF8).Trim();
                // A stored salt is reused when its trimmed text has at least 32 characters; a
                // generated one has 64 hex characters.
                if (existing.Length >= 32)
                    return existing;
            }

            var salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            // Persisting the salt keeps the fallback fingerprint stable across restarts.
            File.WriteAllText(file, salt, Encoding.UTF8);
            return salt;
        }
        catch
        {
            // In-memory fallback only if user folder is not writable (RDP read-only profile, etc.)
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        }
    }
}

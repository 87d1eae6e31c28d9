using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace EAEnhancer.Licensing;

/// <summary>
/// Per-user successful-compile counts of capped licences, one count per usage key. Stored like the
/// trial state (a DPAPI file in the per-user product folder plus a registry copy); the machine-wide
/// MachineCompileUsageMarker is the floor, so deleting the per-user state never lowers a count.
/// Counts of this process are kept too, so a store that cannot be written still counts up.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CompilationUsageStore
{
    private const string RegistryValueName = "CompileUsageV1";
    private readonly string _productFolderName;
    private readonly string _registryKeyPath;
    private readonly string _filePath;
    private readonly Dictionary<string, int> _session = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public CompilationUsageStore(string productFolderName, string registryKeyPath)
    {
        _productFolderName = productFolderName;
        _registryKeyPath = registryKeyPath;
        var appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GARRADEX", productFolderName);
        _filePath = Path.Combine(appDir, "compile_usage.dat");
    }

    /// <summary>The highest of the per-user copies, the machine marker and this process's count.</summary>
    public int GetCount(string usageKey, string fingerprint)
    {
        lock (_gate)
        {
            int count = _session.TryGetValue(usageKey, out int own) ? own : 0;
            foreach (var counts in new[] { LoadFromFile(), LoadFromRegistry() })
            {
                if (counts != null && counts.TryGetValue(usageKey, out int stored))
                    count = Math.Max(count, stored);
            }

            return Math.Max(count, MachineCompileUsageMarker.TryGetCount(_productFolderName, fingerprint, usageKey) ?? 0);
        }
    }

    /// <summary>Adds one successful compilation and returns the new count.</summary>
    public int Increment(string usageKey, string fingerprint)
    {
        lock (_gate)
        {
            int count = GetCount(usageKey, fingerprint) + 1;
            _session[usageKey] = count;
            var counts = LoadFromFile() ?? LoadFromRegistry() ?? new Dictionary<string, int>(StringComparer.Ordinal);
            counts[usageKey] = count;
            byte[] blob = Protect(counts);
            SaveToFile(blob);
            SaveToRegistry(blob);
            MachineCompileUsageMarker.Write(_productFolderName, fingerprint, usageKey, count);
            return count;
        }
    }

    private static byte[] Protect(Dictionary<string, int> counts)
    {
        try
        {
            return ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(counts), null, DataProtectionScope.CurrentUser);
        }
        catch
        {
            return Array.Empty<byte>();
        }
    }

    private static Dictionary<string, int>? Unprotect(byte[] blob)
    {
        byte[] json = ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<Dictionary<string, int>>(json);
    }

    private Dictionary<string, int>? LoadFromFile()
    {
        try { return File.Exists(_filePath) ? Unprotect(File.ReadAllBytes(_filePath)) : null; }
        catch { return null; }
    }

    private Dictionary<string, int>? LoadFromRegistry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_registryKeyPath);
            return key?.GetValue(RegistryValueName) is string val ? Unprotect(Convert.FromBase64String(val)) : null;
        }
        catch { return null; }
    }

    private void SaveToFile(byte[] blob)
    {
        if (blob.Length == 0) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            string temp = $"{_filePath}.{Guid.NewGuid():N}.tmp";
            File.WriteAllBytes(temp, blob);
            File.Move(temp, _filePath, overwrite: true);
        }
        catch { }
    }

    private void SaveToRegistry(byte[] blob)
    {
        if (blob.Length == 0) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(_registryKeyPath);
            key.SetValue(RegistryValueName, Convert.ToBase64String(blob));
        }
        catch { }
    }
}

/*
 * Keeps the theme choice in a JSON file of string pairs, which is reread on every get and set and
 * rewritten whole on every set. Init prefers the current key. Failing that, it copies a valid
 * legacy value under the current key, and otherwise falls back to a sanitized default. File errors
 * are recorded as crash breadcrumbs and otherwise ignored.
 */
using System.Text.Json;
using AlraRen.Engine.Shared;

namespace AlraRen.Engine.EaEnhancement;

/// <summary>
/// Cross-platform theme storage kept in a JSON file, with migration
/// from the legacy theme key.
/// </summary>
public sealed class ThemePersistenceService
{
    private readonly string _path;
    private const string ThemeKey = "garradex-theme";
    private const string LegacyThemeKey = "theme";
    private readonly Dictionary<string, string> _store = new(StringComparer.Ordinal);

    public ThemePersistenceService(string? path = null) =>
        _path = path ?? AppDataPaths.Combine("theme.json");

    public void OpenDB() => Load();

    public string? IdbGet(string key)
    {
        Load();
        return _store.TryGetValue(key, out var value) ? value : null;
    }

    public void IdbSet(string key, string value)
    {
        Load();
        _store[key] = value;
        Persist();
    }

    /// <summary>
    /// The check is case-sensitive, so "Light" or any other value becomes "dark".
    /// </summary>
    public string ApplyTheme(string theme) => theme is "light" or "dark" ? theme : "dark";

    public void Persist(string theme) => IdbSet(ThemeKey, ApplyTheme(theme));

    public string Init(string fallback = "dark")
    {
        var stored = IdbGet(ThemeKey);
        if (stored is "light" or "dark") return stored;
        var legacy = IdbGet(LegacyThemeKey);
        if (legacy is "light" or "dark")
        {
            // The legacy entry stays in place; only a copy is written under the current key.
            IdbSet(ThemeKey, legacy);
            return legacy;
        }
        // The fallback result is returned but not stored.
        return ApplyTheme(fallback);
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path));
            // Entries are merged over the in-memory store without clearing it, so keys missing
            // from the file keep their earlier values.
            if (loaded is not null)
                foreach (var kvp in loaded) _store[kvp.Key] = kvp.Value;
        }
        catch (Exception error) { CrashBreadcrumbs.Mark("ThemePersistence.Load", error.Message); }
    }

    private void Persist()
    {
        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(_path, JsonSerializer.Serialize(_store, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception error) { CrashBreadcrumbs.Mark("ThemePersistence.Persist", error.Message); }
    }
}

using AlraRen.Engine.Shared;

namespace AlraRen.Engine.BuildCenter;

/// <summary>
/// Keeps <see cref="BuildPathSettings"/> in the name-keyed config store under
/// <see cref="IBuildPathSettingsStore.Key"/>.
/// </summary>
public sealed class BuildPathSettingsStore(IConfigPersistence config) : IBuildPathSettingsStore
{
    public async Task<BuildPathSettings> LoadAsync(CancellationToken cancellationToken = default) =>
        Sanitize(await config.LoadAsync<BuildPathSettings>(IBuildPathSettingsStore.Key, cancellationToken).ConfigureAwait(false));

    public Task SaveAsync(BuildPathSettings settings, CancellationToken cancellationToken = default) =>
        config.SaveAsync(IBuildPathSettingsStore.Key, Sanitize(settings), cancellationToken);

    /// <summary>
    /// Never returns null strings: paths are trimmed, and a relative path or one with invalid
    /// characters becomes empty, i.e. "discover it".
    /// </summary>
    public static BuildPathSettings Sanitize(BuildPathSettings? s) => s is null
        ? new BuildPathSettings()
        : s with
        {
            Mt5TerminalPath = Clean(s.Mt5TerminalPath),
            MetaEditorPath = Clean(s.MetaEditorPath),
            Mql5DataPath = Clean(s.Mql5DataPath),
            Ex5OutputPath = Clean(s.Ex5OutputPath),
        };

    private static string Clean(string? path)
    {
        var p = path?.Trim() ?? "";
        return p.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathRooted(p) ? "" : p;
    }

    /// <summary>True when a probe file can be written to and deleted from the folder.</summary>
    public static bool DirectoryWritable(string path)
    {
        try
        {
            var probe = Path.Combine(path, ".write_probe_" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>A blank path is not writable.</summary>
    public static Task<bool> IsOutputPathWritableAsync(string path, CancellationToken ct = default) =>
        string.IsNullOrWhiteSpace(path) ? Task.FromResult(false) : Task.Run(() => DirectoryWritable(path), ct);
}

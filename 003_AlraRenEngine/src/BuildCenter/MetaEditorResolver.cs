using AlraRen.Engine.Shared;

namespace AlraRen.Engine.BuildCenter;

/// <summary>
/// Resolves MetaEditor64.exe and the MQL5 data folder on the current machine (Windows desktop path).
/// </summary>
/// <remarks>
/// Scans:
/// 1. Environment overrides <c>ALRAREN_METAEDITOR</c> / <c>VALTETOR_METAEDITOR</c> / <c>METAEDITOR64</c>
/// 2. MetaTrader / MT5 install folders under Program Files / Program Files (x86)
/// 3. MQL5 data folders beside MetaEditor64 or under AppData\MetaQuotes\Terminal
/// </remarks>
public sealed class MetaEditorResolver : IMetaEditorResolver
{
    /// <summary>Scratch folders, relative to the MQL5 root, where a staged EA may be compiled.</summary>
    public const string CompileScratchRelativeDir = "Compile_EAEnhancer";
    public static readonly string LegacyCompileScratchRelativeDir = Path.Combine("Profiles", "Templates");

    /// <summary>
    /// Never throws: a missing editor or an unwritable workspace is reported through the flags and
    /// message of the returned status.
    /// </summary>
    public BuildEnvironmentStatus Probe(BuildPathSettings? settings = null)
    {
        // Sanitizing first keeps stray whitespace or invalid saved paths from being treated as
        // real overrides.
        settings = settings is null
            ? new BuildPathSettings("", "", "", "", false)
            : BuildPathSettingsStore.Sanitize(settings);
        var mePath = FindMetaEditor64(settings.MetaEditorPath);
        var mql5 = ResolveMql5Root(mePath, settings.Mql5DataPath);
        // Checks the same app-data root that SecureWorkspaceManager tries, so a successful probe
        // reflects the real compile location.
        var workspaceRoot = AppDataPaths.Combine("CompileWorkspaces");
        var writable = false;
        try
        {
            Directory.CreateDirectory(workspaceRoot);
            var probe = Path.Combine(workspaceRoot, ".write_probe");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            writable = true;
        }
        catch
        {
            writable = false;
        }

        // A missing MQL5 folder is only a warning, because the compile can still run without /inc;
        // a missing editor or an unwritable workspace blocks the build.
        var msg = (mePath is not null && writable)
            ? (mql5 is null
                ? "MetaEditor64 is ready, but the configured MQL5 data folder is invalid. Open Settings → Build Paths."
                : "Build environment ready.")
            : (mePath is null
                ? (!string.IsNullOrWhiteSpace(settings.MetaEditorPath)
                    ? $"Saved MetaEditor64 path is unavailable: {settings.MetaEditorPath}. Open Settings → Build Paths."
                    : "MetaEditor64.exe not found. Install MetaTrader 5 or set the path in Settings → Build Paths.")
                : "Compile workspace is not writable.");
        return new BuildEnvironmentStatus(
            mePath is not null,
            mePath,
            mql5 is not null,
            mql5,
            writable,
            workspaceRoot,
            msg);
    }

    /// <summary>
    /// A non-empty preferred path wins outright: if that file is missing the result is null, with
    /// no fallback to auto-discovery, so a stale setting is reported instead of being silently
    /// replaced.
    /// </summary>
    public string? FindMetaEditor64(string? preferredPath = null)
    {
        if (!string.IsNullOrWhiteSpace(preferredPath))
        {
            return File.Exists(preferredPath) ? Path.GetFullPath(preferredPath) : null;
        }

        var candidates = new List<string>();
        // Environment variables are added first, so they take priority over any install found
        // under Program Files.
        Add(Environment.GetEnvironmentVariable("ALRAREN_METAEDITOR"));
        Add(Environment.GetEnvironmentVariable("VALTETOR_METAEDITOR"));
        Add(Environment.GetEnvironmentVariable("METAEDITOR64"));

        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        foreach (var root in new[] { programFiles, programFilesX86 })
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                continue;
            }

            // Common MT5 install roots
            try
            {
                foreach (var dir in Directory.EnumerateDirectories(root))
                {
                    var name = Path.GetFileName(dir);
                    // Folder names are matched loosely, so any name containing MetaTrader or MT5
                    // becomes a candidate.
                    if (!name.Contains("MetaTrader", StringComparison.OrdinalIgnoreCase)
                        && !name.Contains("MT5", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    Add(Path.Combine(dir, "MetaEditor64.exe"));
                }
            }
            catch
            {
                // ignore enumeration errors
            }
        }

        // The first candidate that exists wins, and duplicates from both Program Files roots are
        // checked only once.
        foreach (var c in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (File.Exists(c))
            {
                return c;
            }
        }

        return null;

        void Add(string? p)
        {
            if (!string.IsNullOrWhiteSpace(p))
            {
                candidates.Add(p);
            }
        }
    }

    /// <summary>
    /// Returns the MQL5 data root, preferring a folder next to (or one level above) MetaEditor64, else the
    /// newest folder under AppData\MetaQuotes\Terminal that already contains Experts/Indicators.
    /// </summary>
    public string? ResolveMql5Root(string? metaEditorPath, string? preferredRoot = null)
    {
        // Like the editor path, a preferred root that does not exist gives null rather than
        // falling back to discovery.
        if (!string.IsNullOrWhiteSpace(preferredRoot))
        {
            return Directory.Exists(preferredRoot) ? Path.GetFullPath(preferredRoot) : null;
        }

        if (string.IsNullOrWhiteSpace(metaEditorPath) || !File.Exists(metaEditorPath))
        {
            return null;
        }

        var dir = Path.GetDirectoryName(metaEditorPath);
        if (dir is null)
        {
            return null;
        }

        // MT5 layout: MetaEditor64.exe sits in the common terminal install folder; Expert Advisors live
        // under the user data folder (MQL5). Many installs do NOT have MQL5 next to MetaEditor64.
        var beside = Path.Combine(dir, "MQL5");
        if (Directory.Exists(beside))
        {
            return beside;
        }

        // Some layouts: MetaEditor64.exe may be nested deeper than the common terminal root.
        var parent = Directory.GetParent(dir)?.FullName;
        if (parent is not null)
        {
            var parentMql5 = Path.Combine(parent, "MQL5");
            if (Directory.Exists(parentMql5))
            {
                return parentMql5;
            }
        }

        // User profile / AppData terminal folders (hash directory names).
        var appData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MetaQuotes",
            "Terminal");
        if (Directory.Exists(appData))
        {
            try
            {
                // Newest folders come first, ordered by the last write time of their MQL5 folder,
                // so the terminal used most recently is preferred.
                var candidates = Directory.EnumerateDirectories(appData)
                    .Select(d => Path.Combine(d, "MQL5"))
                    .Where(Directory.Exists)
                    .OrderByDescending(d => Directory.GetLastWriteTimeUtc(d))
                    .ToArray();

                foreach (var c in candidates)
                {
                    // A folder that already has Experts or Indicators is preferred; if none has
                    // them, the newest MQL5 folder is used.
                    if (Directory.Exists(Path.Combine(c, "Experts"))
                        || Directory.Exists(Path.Combine(c, "Indicators")))
                    {
                        return Path.GetFullPath(c);
                    }
                }

                var first = candidates.FirstOrDefault();
                if (first is not null)
                {
                    return Path.GetFullPath(first);
                }
            }
            catch
            {
                // ignore
            }
        }

        return null;
    }
}

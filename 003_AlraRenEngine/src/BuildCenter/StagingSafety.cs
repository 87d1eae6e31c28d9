namespace AlraRen.Engine.BuildCenter;

/// <summary>
/// Rejects a compile staging directory outside its allowed root, or one where any directory from the
/// root down to it is a reparse point (symbolic link, junction).
/// </summary>
public static class StagingSafety
{
    public static bool IsUnsafeDirectory(string staging, string allowedRoot)
    {
        try
        {
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(allowedRoot));
            var dir = new DirectoryInfo(Path.GetFullPath(staging));
            if (!dir.FullName.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return true;
            for (var d = dir; d is not null && d.FullName.Length >= root.Length; d = d.Parent)
            {
                if (d.Exists && (d.Attributes.HasFlag(FileAttributes.ReparsePoint) || d.LinkTarget is not null)) return true;
            }
            return false;
        }
        catch
        {
            // An unresolvable path or link counts as unsafe.
            return true;
        }
    }

    public static void ThrowIfUnsafeStagingDirectory(string staging, string allowedRoot)
    {
        if (IsUnsafeDirectory(staging, allowedRoot))
            throw new InvalidOperationException(
                "MetaEditor staging directory is a symbolic link, junction or outside the build root; rejecting unsafe artifact placement.");
    }
}

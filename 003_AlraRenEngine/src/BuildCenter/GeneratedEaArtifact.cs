using System.Text;

namespace AlraRen.Engine.BuildCenter;

/// <summary>
/// Dependency entry for source packaging.
/// </summary>
public sealed record BuildDependency(string RelativePath, string AbsoluteSourcePath);

/// <summary>
/// A generated MQH/MQS part staged beside the EA and written in its own encoding.
/// </summary>
public sealed record BuildSplitPart(string RelativePath, string Text, Encoding Encoding);

/// <summary>
/// Prepared EA source + assets used for a build request.
/// </summary>
public sealed class GeneratedEaArtifact
{
    /// <summary>
    /// Each artifact gets a fresh id unless one is set in an initializer.
    /// </summary>
    public Guid ArtifactId { get; init; } = Guid.NewGuid();

    public required EaSourceKind SourceKind { get; init; }

    /// <summary>MQL5 source text (.mq5 body).</summary>
    internal string SourceText { get; init; } = string.Empty;

    /// <summary>Suggested base name without path or .mq5/.ex5 extension.</summary>
    public required string SuggestedOutputName { get; init; }

    public IReadOnlyList<BuildResource> Resources { get; init; } = [];

    public IReadOnlyList<BuildDependency> Dependencies { get; init; } = [];

    public IReadOnlyList<BuildSplitPart> SplitParts { get; init; } = [];

    /// <summary>Optional configuration hash.</summary>
    public string ConfigurationHash { get; init; } = string.Empty;

    public static GeneratedEaArtifact FromSource(
        EaSourceKind kind,
        string sourceText,
        string suggestedOutputName,
        IEnumerable<BuildResource>? resources = null,
        IEnumerable<BuildDependency>? dependencies = null,
        string? configurationHash = null)
    {
        // Null source, resources, dependencies or hash become empty values, so consumers never see
        // null collections or strings.
        return new GeneratedEaArtifact
        {
            SourceKind = kind,
            SourceText = sourceText ?? string.Empty,
            SuggestedOutputName = SanitizeFileName(suggestedOutputName),
            Resources = resources?.ToArray() ?? [],
            Dependencies = dependencies?.ToArray() ?? [],
            ConfigurationHash = configurationHash ?? string.Empty
        };
    }

    /// <summary>
    /// Always returns a usable base name: blank or whitespace input falls back to "EA_Enhanced",
    /// e.g. " My:EA.mq5 " becomes "My_EA".
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "EA_Enhanced";
        var n = name.Trim();
        // Runs before the extension check, so a name like "a/b.ex5" ends as "a_b" rather than
        // being split at the separator.
        foreach (var c in Path.GetInvalidFileNameChars())
            n = n.Replace(c, '_');
        // Only one trailing .mq5 or .ex5 is removed, case-insensitively; "x.mq5.mq5" keeps
        // "x.mq5".
        if (n.EndsWith(".mq5", StringComparison.OrdinalIgnoreCase) ||
            n.EndsWith(".ex5", StringComparison.OrdinalIgnoreCase))
            n = Path.GetFileNameWithoutExtension(n);
        return n;
    }
}

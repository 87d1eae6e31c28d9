namespace AlraRen.Engine.BuildCenter;

/// <summary>
/// A null CompileTimeout or output directory leaves the choice to the build service.
/// </summary>
public sealed record EaBuildRequest(
    GeneratedEaArtifact Artifact,
    bool RequestSourceExport,
    string? PreferredOutputDirectory = null,
    TimeSpan? CompileTimeout = null);

namespace AlraRen.Engine.BuildCenter;

/// <summary>
/// A null CompileTimeout or output directory leaves the choice to the build service.
/// </summary>
public sealed record EaBuildRequest(
    GeneratedEaArtifact Artifact,
    bool RequestSourceExport,
    string? PreferredOutputDirectory = null,
    TimeSpan? CompileTimeout = null)
{
    /// <summary>
    /// Direct DLL Debugging: the EA imports DLLs and needs its compiled EX5 in a real terminal
    /// runtime, so the build must not fall back to compatibility staging.
    /// </summary>
    public bool RequiresDirectDllDebugging { get; init; }

    public bool RequiresDiagnosticArtifacts() => RequiresDirectDllDebugging;
}

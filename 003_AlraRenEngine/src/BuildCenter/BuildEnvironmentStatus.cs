namespace AlraRen.Engine.BuildCenter;

/// <summary>
/// Result of probing the local MetaEditor / MQL5 environment before a build.
/// </summary>
public sealed record BuildEnvironmentStatus(
    bool MetaEditorFound,
    string? MetaEditorPath,
    bool Mql5RootFound,
    string? Mql5RootPath,
    bool WorkspaceWritable,
    string? WorkspaceRoot,
    string? Message);

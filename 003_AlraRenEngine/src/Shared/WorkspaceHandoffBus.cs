namespace AlraRen.Engine.Shared;

/// <summary>
/// Workspace modules that take part in cross-module handoffs.
/// </summary>
public enum WorkspaceModule
{
    /// <summary>
    /// Identifies the modules that send and receive handoffs.
    /// </summary>
    EaEnhancer,
    BuildCenter,
    CollectionManager,
}

/// <summary>Kind of cargo handed between Workspace Modules via the shared workspace handoff bus.</summary>
public enum HandoffKind
{
    /// <summary>Plain status message.</summary>
    StatusMessage,

    /// <summary>Requests navigation to Build Center.</summary>
    OpenBuildCenter,
}

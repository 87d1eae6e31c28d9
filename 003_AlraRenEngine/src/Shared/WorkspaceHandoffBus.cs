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

/// <summary>What one module hands to another.</summary>
public sealed class HandoffPayload
{
    public WorkspaceModule TargetModule { get; init; }
    public HandoffKind Kind { get; init; }
    public string SourceModuleName { get; init; } = "";
    public string StatusHint { get; init; } = "";
}

/// <summary>In-process bus: every published payload is raised to the subscribers.</summary>
public sealed class WorkspaceHandoffBus : IWorkspaceHandoffBus
{
    public event EventHandler<HandoffPayload>? HandoffRequested;

    public void Publish(HandoffPayload payload) => HandoffRequested?.Invoke(this, payload);
}

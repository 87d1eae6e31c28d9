namespace AlraRen.Engine.BuildCenter;

/// <summary>Build state for UI / logging.</summary>
public enum BuildStatus
{
    /// <summary>
    /// Ready is the idle state before any build has started.
    /// </summary>
    Ready,
    Building,
    Succeeded,
    SucceededWithWarnings,
    Failed,
    /// <summary>
    /// Set when the user cancels, which is separate from a timeout; a timeout is reported as a
    /// failure.
    /// </summary>
    Cancelled,
    /// <summary>License / path preflight failed — MetaEditor was never launched.</summary>
    Blocked,
}

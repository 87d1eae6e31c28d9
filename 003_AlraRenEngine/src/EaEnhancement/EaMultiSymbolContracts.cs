namespace AlraRen.Engine.EaEnhancement;

/// <summary>
/// Single-symbol or portfolio output target.
/// </summary>
public enum MultiSymbolTarget
{
    /// <summary>
    /// Single builds for one symbol, while Portfolio covers several symbols.
    /// </summary>
    Single,

    Portfolio,
}

/// <summary>Lifecycle states for each referenced traded symbol.</summary>
public enum MultiSymbolEngineState
{
    /// <summary>
    /// States run from name resolution, through history and initialization, to Ready; Failed and
    /// Stopped are end states.
    /// </summary>
    Unresolved,

    Resolved,

    PendingHistory,

    Initializing,

    Ready,

    Failed,

    Stopped,
}

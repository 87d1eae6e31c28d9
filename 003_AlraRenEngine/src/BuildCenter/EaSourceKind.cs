namespace AlraRen.Engine.BuildCenter;

/// <summary>Basic input category for the enhancer.</summary>
public enum EaSourceKind
{
    /// <summary>
    /// Unknown marks input that was not recognized as the Selnoto kind.
    /// </summary>
    Selnoto,
    Unknown,
}

namespace AlraRen.Engine.BuildCenter;

/// <summary>License tier that governs self-compile entitlements.</summary>
public enum LicenseTier
{
    /// <summary>
    /// Tiers are listed from lowest to highest, so code that compares tiers by order depends on
    /// this sequence.
    /// </summary>
    Trial,
    Plus,
    Pro,
}

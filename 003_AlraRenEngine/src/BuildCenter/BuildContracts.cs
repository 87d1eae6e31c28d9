/*
 * Describes what a license allows for building. The remaining build count is derived as limit
 * minus used and clamped at zero. A separate record pairs a relative path with its bytes.
 */
namespace AlraRen.Engine.BuildCenter;

public sealed record BuildEntitlement(
    LicenseTier Tier,
    bool CanEnhance,
    bool CanCompile,
    bool CanUnlimitedCompile,
    bool CanExportSource,
    int? CompilationLimit,
    int CompilationsUsed,
    string DisplayName,
    string Message)
{
    /// <summary>Non-negative when limited; null when unlimited.</summary>
    public int? CompilationsRemaining =>
        CompilationLimit is { } limit
            ? Math.Max(0, limit - CompilationsUsed)
            : null;

    /// <summary>
    /// A limit of 3 with 5 used clamps to 0, so this is false unless CanUnlimitedCompile is set.
    /// </summary>
    public bool HasRemainingBuilds =>
        CanUnlimitedCompile || CompilationsRemaining is null or > 0;

    /// <summary>
    /// A zero limit leaves no remaining builds.
    /// </summary>
    public static BuildEntitlement Unlicensed(string message) => new(
        Tier: LicenseTier.Trial,
        CanEnhance: false,
        CanCompile: false,
        CanUnlimitedCompile: false,
        CanExportSource: false,
        CompilationLimit: 0,
        CompilationsUsed: 0,
        DisplayName: "Unlicensed",
        Message: message);
}

public sealed record BuildResource(string RelativePath, byte[] Content);

/*
 * Projects a BuildEntitlement onto the flags, counts and labels the Build Center shows. From
 * derives two trial-only states from the remaining count: zero means exhausted and opens the hard
 * upgrade modal, while one or two shows the softer banner.
 */
using AlraRen.Engine.Shared;

namespace AlraRen.Engine.BuildCenter;

/// <summary>
/// Build Center tier / quota projection for trial, retail, and pro.
/// </summary>
public sealed class BuildCenterUiState
{
    public LicenseTier Tier { get; init; }
    public string TierLabel { get; init; } = "";
    public string EntitlementMessage { get; init; } = "";
    /// <summary>
    /// Null when the entitlement has no compilation limit.
    /// </summary>
    public int? BuildsRemaining { get; init; }
    public bool ShowUpgradeBanner { get; init; }
    public bool ShowHardUpgradeModal { get; init; }
    public bool CanExportSource { get; init; }
    public bool CanBuild { get; init; }
    public string PrimaryCtaLabel { get; init; } = "Build Enhanced EA";
    public string ProtectedBuildCaption { get; init; } = "";

    public static BuildCenterUiState From(BuildEntitlement e)
    {
        var limit = e.CompilationsRemaining;
        // Only the trial tier opens the modal; for other tiers a zero count shows up only through
        // CanBuild.
        var exhausted = e.Tier == LicenseTier.Trial && limit.HasValue && limit.Value == 0;
        // Example: a trial limit of 5 with 4 used leaves 1, so the banner shows and the modal does
        // not.
        var lowTrialRemaining = e.Tier == LicenseTier.Trial && limit.HasValue && limit.Value > 0 && limit.Value <= 2;

        return new BuildCenterUiState
        {
            Tier = e.Tier,
            TierLabel = e.DisplayName,
            EntitlementMessage = e.Message,
            BuildsRemaining = limit,
            ShowUpgradeBanner = lowTrialRemaining,
            ShowHardUpgradeModal = exhausted,
            CanExportSource = e.CanExportSource,
            CanBuild = e.CanCompile && e.HasRemainingBuilds,
            PrimaryCtaLabel = e.Tier == LicenseTier.Pro ? "Build Enhanced EA" : "Build EX5",
            ProtectedBuildCaption = e.CanExportSource
                ? "Developer build — source export enabled."
                : "Protected build — generated source is compiled locally and is not exposed."
        };
    }
}

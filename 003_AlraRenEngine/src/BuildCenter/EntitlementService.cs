using EAEnhancer.Licensing;

namespace AlraRen.Engine.BuildCenter;

/// <summary>
/// Maps a licence result to the Build Center entitlement: trial (capped, EX5 only), Plus (EX5 only)
/// or Pro (source export). Builds need the BuildCenter feature.
/// </summary>
public sealed class EntitlementService : IEntitlementService
{
    /// <summary>A trial without its own cap gets 20 builds, as the quota service counts them.</summary>
    private const int DefaultTrialLimit = 20;

    public BuildEntitlement Resolve(LicenseValidationResult? license, int compilationsUsed = 0, int? trialLimitOverride = null)
    {
        if (license is null || license.Status != LicenseStatus.Active)
            return BuildEntitlement.Unlicensed(license?.Message ?? "No valid license.");
        var tier = ResolveTier(license);
        var limit = tier == LicenseTier.Trial
            ? trialLimitOverride ?? license.MaxSuccessfulCompilations ?? DefaultTrialLimit
            : license.MaxSuccessfulCompilations;
        var used = Math.Max(compilationsUsed, license.SuccessfulCompilationsUsed);
        var canCompile = LicensePolicy.HasFeature(license, "BuildCenter");
        var name = license.Label ?? tier.ToString();
        var message = !canCompile ? "This license does not include Build Center."
            : limit is int max ? $"{name}: {Math.Max(0, max - used)} of {max} builds remaining."
            : $"{name}: unlimited builds.";
        return new BuildEntitlement(tier, LicensePolicy.HasFeature(license, "ea"), canCompile, canCompile && limit is null,
            tier == LicenseTier.Pro, limit, used, name, message);
    }

    public LicenseTier ResolveTier(LicenseValidationResult license) =>
        license.IsTrial ? LicenseTier.Trial : license.AllowSourceExport ? LicenseTier.Pro : LicenseTier.Plus;
}

namespace EAEnhancer.Licensing;

/// <summary>
/// Central policy helpers that interpret validation results for product consumers.
/// </summary>
public static class LicensePolicy
{
    /// <summary>
    /// Returns true when the host should keep advanced features enabled.
    /// </summary>
    public static bool CanUseLicensedFeatures(LicenseValidationResult result) =>
        result.Status == LicenseStatus.Active || result.IsGracePeriod;

    /// <summary>
    /// Returns true when the license includes the requested feature.
    /// </summary>
    public static bool HasFeature(LicenseValidationResult result, string feature)
    {
        // Feature access is gated by the same Active-or-grace rule as the host, so an expired or
        // revoked licence never passes even with a matching feature.
        if (!CanUseLicensedFeatures(result) || string.IsNullOrWhiteSpace(feature))
        {
            return false;
        }

        // An empty feature list grants nothing, even while the licence is active.
        if (result.Features.Count == 0)
        {
            return false;
        }

        // A "core" or "pro" entitlement grants every feature name, so the specific name is checked
        // only when neither bundle is present.
        if (result.Features.Contains("core") ||
            result.Features.Contains("pro"))
        {
            return true;
        }

        return result.Features.Contains(feature);
    }

    /// <summary>
    /// Formats a small status label for the license manager UI.
    /// </summary>
    public static string FormatUiStatus(LicenseValidationResult result) =>
        result switch
        {
            { Status: LicenseStatus.Active } => "License: Active",
            { IsGracePeriod: true } => $"License: Grace Period ({result.GraceDaysRemaining}d)",
            { Status: LicenseStatus.Expired } => "License: Expired",
            { Status: LicenseStatus.Revoked } => "License: Revoked",
            _ => "License: Unlicensed"
        };
}

namespace EAEnhancer.Licensing;

/// <summary>
/// Request payload for a per-license offline grace override.
/// </summary>
public sealed record LicenseGracePolicyRequest(
    string LicenseKey,
    int? OfflineGraceDaysOverride);

namespace EAEnhancer.Licensing;

/// <summary>
/// Request payload for license revocation.
/// </summary>
public sealed record LicenseRevokeRequest(string LicenseKey);

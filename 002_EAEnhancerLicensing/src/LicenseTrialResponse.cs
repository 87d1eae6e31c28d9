namespace EAEnhancer.Licensing;

/// <summary>
/// Trial creation response returned by the backend.
/// </summary>
public sealed record LicenseTrialResponse(
    string LicenseKey,
    string Token,
    LicenseStatus Status,
    DateTimeOffset LicenseExpiresAt,
    IReadOnlyCollection<string> Features,
    DateTimeOffset TokenExpiresAt,
    bool IsTrial = true,
    bool IsLifetime = false);

namespace EAEnhancer.Licensing;

/// <summary>
/// Persisted cache entry containing the signed token and last successful validation time.
/// </summary>
public sealed record LicenseCacheEntry(
    string Token,
    DateTimeOffset LastSuccessfulValidation,
    string LicenseKey,
    string MachineFingerprint,
    string? UserName = null,
    string? Email = null,
    bool IsLifetime = false,
    DateTimeOffset? LastObservedUtc = null,
    string? SignedKeyManifestJson = null,
    bool IsTrial = false);

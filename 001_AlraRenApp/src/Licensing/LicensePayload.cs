/*
 * Immutable license data record with init-only fields. Strings default to empty and features to an
 * empty array, so fields left unset are empty rather than null.
 */
using System.Text.Json.Serialization;

namespace AlraRen.App.Licensing;

public sealed record LicensePayload
{
    public string LicenseId { get; init; } = string.Empty;
    public string Product { get; init; } = string.Empty;
    public string CustomerName { get; init; } = string.Empty;
    public string CustomerEmail { get; init; } = string.Empty;
    public DateTimeOffset IssuedUtc { get; init; }
    public DateTimeOffset? ExpiresUtc { get; init; }
    public string HardwareFingerprint { get; init; } = string.Empty;
    public IReadOnlyList<string> Features { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Lifetime is derived from the missing expiry, so setting ExpiresUtc alone decides both.
    /// </summary>
    public bool IsLifetime => ExpiresUtc is null;
    public bool IsTrial { get; init; }
    public string Label { get; init; } = string.Empty;
    /// <summary>
    /// Null means no cap on successful compilations.
    /// </summary>
    public int? MaxSuccessfulCompilations { get; init; }
    public bool AllowSourceExport { get; init; }
}

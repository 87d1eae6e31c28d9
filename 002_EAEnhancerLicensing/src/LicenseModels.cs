/*
 * Defines immutable positional records exchanged as JSON for three license operations: issuing a
 * key, validating a key against a machine fingerprint, and requesting a trial. The
 * property-targeted JsonPropertyName attributes are applied to the generated properties, so
 * System.Text.Json reads and writes the camelCase names shown rather than the C# member names.
 */
using System.Text.Json.Serialization;

namespace EAEnhancer.Licensing;

/// <summary>
/// Only CustomerId and ExpiresAt must be passed when constructing this record. Features stays null
/// unless supplied, unlike the response record, whose Features is non-nullable.
/// </summary>
public sealed record LicenseIssueRequest(
    [property: JsonPropertyName("customerId")] string CustomerId,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("features")] IReadOnlyCollection<string>? Features = null,
    [property: JsonPropertyName("userName")] string? UserName = null,
    [property: JsonPropertyName("email")] string? Email = null,
    [property: JsonPropertyName("isLifetime")] bool IsLifetime = false,
    [property: JsonPropertyName("offlineGraceDaysOverride")] int? OfflineGraceDaysOverride = null,
    [property: JsonPropertyName("isTrial")] bool IsTrial = false);

/// <summary>
/// Echoes the request's fields plus the generated LicenseKey. UserName and Email are not carried
/// back.
/// </summary>
public sealed record LicenseIssueResponse(
    [property: JsonPropertyName("licenseKey")] string LicenseKey,
    [property: JsonPropertyName("customerId")] string CustomerId,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("features")] IReadOnlyCollection<string> Features,
    [property: JsonPropertyName("isLifetime")] bool IsLifetime = false,
    [property: JsonPropertyName("offlineGraceDaysOverride")] int? OfflineGraceDaysOverride = null,
    [property: JsonPropertyName("isTrial")] bool IsTrial = false);

/// <summary>
/// UserName and Email default to empty strings rather than null, so a record built without them
/// still holds non-null strings.
/// </summary>
public sealed record LicenseValidateRequest(
    [property: JsonPropertyName("licenseKey")] string LicenseKey,
    [property: JsonPropertyName("machineFingerprint")] string MachineFingerprint,
    [property: JsonPropertyName("userName")] string UserName = "",
    [property: JsonPropertyName("email")] string Email = "");

/// <summary>
/// Holds two separate expiries: LicenseExpiresAt for the license itself and TokenExpiresAt for the
/// returned Token.
/// </summary>
public sealed record LicenseValidateResponse(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("status")] LicenseStatus Status,
    [property: JsonPropertyName("licenseExpiresAt")] DateTimeOffset LicenseExpiresAt,
    [property: JsonPropertyName("features")] IReadOnlyCollection<string> Features,
    [property: JsonPropertyName("tokenExpiresAt")] DateTimeOffset TokenExpiresAt,
    [property: JsonPropertyName("isLifetime")] bool IsLifetime = false,
    [property: JsonPropertyName("isTrial")] bool IsTrial = false);

/// <summary>
/// Has no defaults, so all three values must be given when constructing it.
/// </summary>
public sealed record LicenseTrialRequest(
    [property: JsonPropertyName("userName")] string UserName,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("machineFingerprint")] string MachineFingerprint);

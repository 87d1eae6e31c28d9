/*
 * Carries the outcome of one license check as an immutable record, with optional trailing fields
 * for trial, lifetime, key and usage details. The Unlicensed factory builds an empty result, and
 * CompilationsRemaining derives the remaining quota from the cap and the count already used.
 */
using System.Collections.Generic;

namespace EAEnhancer.Licensing;

public sealed record LicenseValidationResult(
    LicenseStatus Status,
    DateTimeOffset? LicenseExpiresAt,
    DateTimeOffset? TokenExpiresAt,
    DateTimeOffset? LastSuccessfulValidation,
    bool IsGracePeriod,
    int GraceDaysRemaining,
    IReadOnlySet<string> Features,
    string Message,
    bool IsLifetime = false,
    bool IsTrial = false,
    string? LicenseKey = null,
    string? Label = null,
    int? MaxSuccessfulCompilations = null,
    bool AllowSourceExport = false,
    int SuccessfulCompilationsUsed = 0,
    string? CustomerEmail = null)
{
    /// <summary>
    /// Reports the Unreachable status with no dates, no grace period and an empty case-insensitive
    /// feature set.
    /// </summary>
    public static LicenseValidationResult Unlicensed(string message)
    {
        return new LicenseValidationResult(
            LicenseStatus.Unreachable,
            null,
            null,
            null,
            false,
            0,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            message);
    }

    /// <summary>
    /// Clamps the result to zero or more: a cap of 10 with 12 used gives 0, a negative count is
    /// read as 0, and having no cap gives null.
    /// </summary>
    public int? CompilationsRemaining =>
        MaxSuccessfulCompilations is int max
            ? Math.Max(0, max - Math.Max(0, SuccessfulCompilationsUsed))
            : null;
}

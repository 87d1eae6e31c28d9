/*
 * Checks the fields of an offline license payload against fixed rules and reports every broken
 * rule together rather than stopping at the first. ValidateOfflinePayload gathers coded issues
 * into a list and wraps them in a ValidationResult, which is valid only when the list is empty.
 * Callers can read each issue code or the joined Summary text.
 */
namespace EAEnhancer.Licensing;

public static class LicenseSemanticValidator
{
    public const int CurrentSchemaVersion = 1;

    public static readonly HashSet<string> KnownProducts =
        new(StringComparer.OrdinalIgnoreCase) { "AlraRen", "SqxEaEnhancer", "EasEaEnhancer" };

    public static readonly HashSet<string> KnownFeatures =
        new(StringComparer.OrdinalIgnoreCase) { "core", "pro", "plus", "source", "mq5", "trial" };

    /// <summary>
    /// Code is a short machine-readable key such as "product.unknown"; Message is the readable text
    /// that Summary joins with "; ".
    /// </summary>
    public sealed record ValidationIssue(string Code, string Message);

    public sealed record ValidationResult(bool IsValid, IReadOnlyList<ValidationIssue> Issues)
    {
        public static ValidationResult Ok() => new(true, Array.Empty<ValidationIssue>());

        public static ValidationResult Fail(params ValidationIssue[] issues) => new(false, issues);

        public string Summary => string.Join("; ", Issues.Select(i => i.Message));
    }

    public static ValidationResult ValidateOfflinePayload(
        string product,
        string customerName,
        string customerEmail,
        string hardwareFingerprint,
        DateTimeOffset issuedUtc,
        DateTimeOffset? expiresUtc,
        IReadOnlyList<string> features,
        bool isTrial,
        string label,
        int? maxSuccessfulCompilations,
        bool allowSourceExport,
        int schemaVersion = CurrentSchemaVersion)
    {
        List<ValidationIssue> issues = new();

        // Product names are trimmed and compared ignoring case, so " alraren" is accepted.
        if (string.IsNullOrWhiteSpace(product))
            issues.Add(new ValidationIssue("product.empty", "Product is required."));
        else if (!KnownProducts.Contains(product.Trim()))
            issues.Add(new ValidationIssue("product.unknown", $"Unknown product '{product}'."));

        // The trimmed length is limited, so surrounding spaces don't count toward the 200; a
        // whitespace-only name fails.
        if (string.IsNullOrWhiteSpace(customerName) || customerName.Trim().Length > 200)
            issues.Add(new ValidationIssue("customer.name", "Customer name is required and must be at most 200 characters."));

        // A blank or empty email is allowed; only a non-blank one is checked.
        if (!string.IsNullOrWhiteSpace(customerEmail) && !EmailAddressValidator.IsValid(customerEmail))
            issues.Add(new ValidationIssue("customer.email", "Customer email is not a valid address."));

        if (string.IsNullOrWhiteSpace(hardwareFingerprint) || hardwareFingerprint.Length > 256)
            issues.Add(new ValidationIssue("fingerprint", "Hardware fingerprint is required and must be at most 256 characters."));

        // Allows two days of forward clock skew: an issue time of now plus one day passes, now
        // plus three days fails.
        if (issuedUtc.Year < 2000 || issuedUtc > DateTimeOffset.UtcNow.AddDays(2))
            issues.Add(new ValidationIssue("issued", "Issue timestamp is out of acceptable range."));

        // Equal timestamps fail too; a null expiry is not checked here.
        if (expiresUtc.HasValue && expiresUtc.Value <= issuedUtc)
            issues.Add(new ValidationIssue("expiry.order", "Expiry must be after the issue timestamp."));

        if (maxSuccessfulCompilations.HasValue && maxSuccessfulCompilations.Value < 1)
            issues.Add(new ValidationIssue("compiles", "Max successful compilations must be null (unlimited) or >= 1."));

        if (!string.IsNullOrEmpty(label) && label.Length > 64)
            issues.Add(new ValidationIssue("label", "Label must be at most 64 characters."));

        if (features is not null)
        {
            foreach (string feature in features)
            {
                // With the default schemaVersion of 1 any feature name passes, because names are
                // checked only from version 2; blank entries are always skipped.
                if (!string.IsNullOrWhiteSpace(feature) && schemaVersion >= 2 && !KnownFeatures.Contains(feature.Trim()))
                    issues.Add(new ValidationIssue("feature.unknown", $"Unknown feature '{feature}'."));
            }
        }

        // Either bound is enough: an expiry alone or a compile limit alone passes.
        if (isTrial && !maxSuccessfulCompilations.HasValue && !expiresUtc.HasValue)
            issues.Add(new ValidationIssue("trial.bounds", "Trial licenses must have an expiry and/or a compilation limit."));

        return issues.Count == 0 ? ValidationResult.Ok() : ValidationResult.Fail(issues.ToArray());
    }
}

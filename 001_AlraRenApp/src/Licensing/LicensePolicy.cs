/*
 * Turns a license validation result into yes/no feature and export decisions, and into short
 * status strings for the UI and logs. Almost every check goes through CanUseLicensedFeatures, so
 * an active status or a grace period is the gate; other cases yield denials or fixed texts.
 * Countdown and expiry helpers compare the expiry against the current UTC clock at call time, so
 * repeated calls can give different answers.
 */
using EAEnhancer.Licensing;

namespace AlraRen.App.Licensing;

public static class LicensePolicy
{
    /// <summary>
    /// A grace period counts as usable even when Status is not Active, so every helper that calls
    /// this keeps granting access during grace.
    /// </summary>
    public static bool CanUseLicensedFeatures(LicenseValidationResult r)
        => r.Status == LicenseStatus.Active
           || r.IsGracePeriod;

    public static bool HasFeature(LicenseValidationResult r, string feature)
    {
        if (!CanUseLicensedFeatures(r) || string.IsNullOrWhiteSpace(feature))
            return false;
        // An empty feature list denies everything, even when source export is allowed.
        if (r.Features.Count == 0)
            return false;
        // Any one of these broad entries grants every requested feature name, not just itself.
        if (r.Features.Contains("core") || r.Features.Contains("pro")
            || r.Features.Contains("source") || r.Features.Contains("mq5")
            || r.Features.Contains("full-source"))
        {
            return true;
        }

        // A non-trial result with source export allowed also grants every feature; trials fall
        // through to the exact-name match.
        if (r.AllowSourceExport && !r.IsTrial)
            return true;
        return r.Features.Contains(feature);
    }

    public static bool CanExportSource(LicenseValidationResult r)
        => !r.IsTrial
           && CanUseLicensedFeatures(r)
           && (r.AllowSourceExport
               || r.Features.Contains("source")
               || r.Features.Contains("mq5")
               || r.Features.Contains("pro"));

    public static string FormatUiStatus(LicenseValidationResult r)
    {
        // Expired still shows the build and source parts; these report the denied texts unless a
        // grace period is on.
        if (r.Status == LicenseStatus.Expired)
        {
            var end = r.IsTrial ? "Trial ended" : "License expired";
            return $"{end} · {FormatCompilations(r)} · {FormatSourceAccess(r)}";
        }

        if (r.Status == LicenseStatus.WrongMachine)
            return "Wrong machine · 0 builds left · no source";

        if (r.Status == LicenseStatus.Revoked)
            return "License revoked · 0 builds left · no source";

        // Any remaining non-Active status falls to this fixed text.
        if (r.Status != LicenseStatus.Active)
            return "Unlicensed · 0 builds left · no source";

        // A trimmed non-blank label replaces the derived Trial, Lifetime or Licensed title.
        var title = string.IsNullOrWhiteSpace(r.Label)
            ? (r.IsTrial ? "Trial" : r.IsLifetime ? "Lifetime" : "Licensed")
            : r.Label.Trim();

        return $"{title} · {FormatCompilations(r)} · {FormatSourceAccess(r)}";
    }

    public static string FormatSourceAccess(LicenseValidationResult r)
    {
        if (!CanUseLicensedFeatures(r))
            return "no source";
        return CanExportSource(r) ? "source + EX5" : "EX5 only";
    }

    public static string FormatCompilations(LicenseValidationResult r)
    {
        if (!CanUseLicensedFeatures(r))
            return "0 builds left";
        if (r.MaxSuccessfulCompilations is null)
            return "unlimited builds";
        // A missing remaining count shows as 0 and negatives are clamped; for example, -2 left
        // with a cap of 10 gives "0/10 builds left".
        var left = r.CompilationsRemaining ?? 0;
        if (left < 0) left = 0;
        return $"{left}/{r.MaxSuccessfulCompilations} builds left";
    }

    /// <summary>Human countdown for logs. Lifetime licenses return "Unlimited".</summary>
    public static string FormatCountdown(LicenseValidationResult r)
    {
        // A lifetime result, or an active non-trial result with no expiry date, counts as
        // unlimited before the gate check.
        if (r.IsLifetime || (r.LicenseExpiresAt is null && r.Status == LicenseStatus.Active && !r.IsTrial))
            return "Unlimited";

        if (!CanUseLicensedFeatures(r))
        {
            if (r.Status == LicenseStatus.Expired)
                return r.IsTrial ? "Trial ended" : "Expired";
            return r.IsTrial ? "Trial ended" : "—";
        }

        // Expiry dates within a day of DateTimeOffset.MaxValue are treated as no expiry.
        if (r.LicenseExpiresAt is null || r.LicenseExpiresAt >= DateTimeOffset.MaxValue.AddDays(-1))
            return "Unlimited";

        var remaining = r.LicenseExpiresAt.Value - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero)
            return r.IsTrial ? "Trial ended" : "Expired";

        return FormatRemaining(remaining);
    }

    public static string FormatRemaining(TimeSpan remaining)
    {
        if (remaining <= TimeSpan.Zero)
            return "Expired";

        // Rounding up matters only below a minute: 45.3 s gives "46s", while 3700 s gives "1h ·
        // 01m · 40s".
        var totalSeconds = (long)Math.Ceiling(remaining.TotalSeconds);
        if (totalSeconds < 60)
            return $"{totalSeconds}s";

        var days = (int)remaining.TotalDays;
        var h = remaining.Hours;
        var m = remaining.Minutes;
        var s = remaining.Seconds;

        // Days are whole days from the total; for example, 26 h 5 m gives "1d · 02h · 05m".
        if (days >= 1)
            return $"{days}d · {h:D2}h · {m:D2}m";

        if (h >= 1)
            return $"{h}h · {m:D2}m · {s:D2}s";

        return $"{m}m · {s:D2}s";
    }

    public static bool IsExpiringSoon(LicenseValidationResult r)
    {
        // True only for a usable, dated, non-lifetime license whose expiry lies in the next seven
        // days, with the seven-day boundary included.
        if (!CanUseLicensedFeatures(r) || r.IsLifetime || r.LicenseExpiresAt is null)
            return false;
        var left = r.LicenseExpiresAt.Value - DateTimeOffset.UtcNow;
        return left > TimeSpan.Zero && left <= TimeSpan.FromDays(7);
    }

    public static bool IsExpired(LicenseValidationResult r)
        => r.Status == LicenseStatus.Expired
           || (r.LicenseExpiresAt is not null
               && !r.IsLifetime
               && r.LicenseExpiresAt.Value <= DateTimeOffset.UtcNow
               && r.Status != LicenseStatus.Revoked);
}

/*
 * Turns settings into a fixed shape: timeframe entries are split on commas, upper-cased, set to
 * OFF when unknown, truncated or padded to exactly nine slots and optionally de-duplicated, while
 * the three intervals are clamped and other flags copied.
 */
namespace AlraRen.Engine.EaEnhancement;

public sealed record NormalizedMultiTimeframeSettings(
    bool Enabled,
    bool DefaultOn,
    IReadOnlyList<string> Timeframes,
    bool UseDerivedMagic,
    bool Deduplicate,
    bool DashboardAware,
    bool HedgingAware,
    bool LogSizing,
    bool EnableTimer,
    int TimerMilliseconds,
    int HistoryRetrySeconds,
    int PendingHistoryLogSeconds);

public static class MultiTimeframeSettingsNormalizer
{
    /// <summary>
    /// Matching is ordinal after upper-casing, so "h1" is kept but "H 1" becomes OFF.
    /// </summary>
    private static readonly string[] Allowed = ["M1", "M5", "M15", "M30", "H1", "H4", "D1", "W1", "MN1"];

    public static NormalizedMultiTimeframeSettings Normalize(MultiTimeframeSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Split comma-separated entries before padding.
        var normalized = (settings.Timeframes ?? Array.Empty<string>())
            .SelectMany(x => (x ?? string.Empty).Split(',', StringSplitOptions.TrimEntries))
            .Select(x => x.Trim().ToUpperInvariant())
            .Select(x => Allowed.Contains(x, StringComparer.Ordinal) ? x : "OFF")
            .Take(9)
            .ToList();
        // Padding follows truncation, so "M5,x" yields M5 then eight OFF slots, and a null or
        // empty list yields nine OFF.
        while (normalized.Count < 9)
            normalized.Add("OFF");
        // Later repeats become OFF in place, keeping slot positions; for M5,H1,M5 the third slot
        // turns OFF.
        if (settings.Deduplicate)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < normalized.Count; i++)
                if (normalized[i] != "OFF" && !seen.Add(normalized[i]))
                    normalized[i] = "OFF";
        }
        return new NormalizedMultiTimeframeSettings(
            settings.Enabled,
            settings.DefaultOn,
            normalized,
            settings.UseDerivedMagic,
            settings.Deduplicate,
            settings.DashboardAware,
            settings.HedgingAware,
            settings.LogSizing,
            settings.EnableTimer,
            Math.Clamp(settings.TimerMilliseconds, 100, 5000),
            Math.Clamp(settings.HistoryRetrySeconds, 1, 86400),
            Math.Clamp(settings.PendingHistoryLogSeconds, 0, 86400));
    }
}

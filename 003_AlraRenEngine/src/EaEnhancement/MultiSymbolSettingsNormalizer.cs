/*
 * Turns raw MultiSymbolSettings into NormalizedMultiSymbolSettings. The comma-separated symbol
 * list becomes a trimmed array, and numeric settings are clamped into fixed ranges before the
 * resolver reads them.
 */
namespace AlraRen.Engine.EaEnhancement;

public static class MultiSymbolSettingsNormalizer
{
    public static NormalizedMultiSymbolSettings Normalize(MultiSymbolSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // A null list yields no symbols, and empty pieces from ",," or trailing commas are
        // removed.
        var raw = (settings.SymbolList ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => x.Length > 0)
            .ToArray();

        // Distinct keeps the first spelling and the original order of each case-insensitive
        // symbol.
        var ordered = settings.Deduplicate
            ? raw.Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
            : raw;

        // DashboardAware and HedgingAware are forced off unless DashboardHedgingAware is set.
        // MaxBrokerExtraChars is held to 0–32, the timer to 100–60000 ms, and both second counts
        // to 0–86400.
        return new NormalizedMultiSymbolSettings(
            Enabled: settings.Enabled,
            DefaultOn: settings.DefaultOn,
            LogicalSymbols: ordered,
            EnableResolution: settings.EnableResolution,
            Deduplicate: settings.Deduplicate,
            SkipUnresolved: settings.SkipUnresolved,
            AutoAddChartSymbol: settings.AutoAddChartSymbol,
            UseDerivedMagic: settings.UseDerivedMagic,
            DashboardHedgingAware: settings.DashboardHedgingAware,
            DashboardAware: settings.DashboardAware && settings.DashboardHedgingAware,
            HedgingAware: settings.HedgingAware && settings.DashboardHedgingAware,
            LogResolution: settings.LogResolution,
            MaxBrokerExtraChars: Math.Clamp(settings.MaxBrokerExtraChars, 0, 32),
            LogSizing: settings.LogSizing,
            EnableTimer: settings.EnableTimer,
            TimerMilliseconds: Math.Clamp(settings.TimerMilliseconds, 100, 60000),
            HistoryRetrySeconds: Math.Clamp(settings.HistoryRetrySeconds, 0, 86400),
            PendingHistoryLogSeconds: Math.Clamp(settings.PendingHistoryLogSeconds, 0, 86400));
    }
}

/*
 * Immutable shape returned by MultiSymbolSettingsNormalizer, holding the parsed symbol list, the
 * gated dashboard and hedging flags, and the clamped numeric limits.
 */
namespace AlraRen.Engine.EaEnhancement;

public sealed record NormalizedMultiSymbolSettings(
    bool Enabled,
    bool DefaultOn,
    IReadOnlyList<string> LogicalSymbols,
    bool EnableResolution,
    bool Deduplicate,
    bool SkipUnresolved,
    bool AutoAddChartSymbol,
    bool UseDerivedMagic,
    bool DashboardHedgingAware,
    bool DashboardAware,
    bool HedgingAware,
    bool LogResolution,
    int MaxBrokerExtraChars,
    bool LogSizing,
    bool EnableTimer,
    int TimerMilliseconds,
    int HistoryRetrySeconds,
    int PendingHistoryLogSeconds);

/*
 * Init-only settings record whose defaults switch most options on but leave Enabled off; Disabled
 * builds a fresh instance with Enabled false.
 */
namespace AlraRen.Engine.EaEnhancement;

public sealed record MultiTimeframeSettings
{
    public bool Enabled { get; init; }
    public bool DefaultOn { get; init; } = true;
    public IReadOnlyList<string> Timeframes { get; init; } = Array.Empty<string>();
    public bool UseDerivedMagic { get; init; } = true;
    public bool Deduplicate { get; init; } = true;
    public bool DashboardAware { get; init; } = true;
    public bool HedgingAware { get; init; } = true;
    public bool LogSizing { get; init; }
    public bool EnableTimer { get; init; } = true;
    /// <summary>
    /// Values here are not range-checked; the normalizer clamps this one to 100–5000.
    /// </summary>
    public int TimerMilliseconds { get; init; } = 1000;
    public int HistoryRetrySeconds { get; init; } = 300;
    public int PendingHistoryLogSeconds { get; init; } = 3600;

    public static MultiTimeframeSettings Disabled => new() { Enabled = false };
}

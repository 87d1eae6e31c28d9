namespace AlraRen.Engine.EaEnhancement;

/// <summary>
/// Compile-time switches for the EA single-chart multi-symbol wrapper.
/// </summary>
public sealed record MultiSymbolSettings
{
    /// <summary>Master switch for multi-symbol scaffolding.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>Default value for the multi-symbol on/off input.</summary>
    public bool DefaultOn { get; init; } = true;

    /// <summary>Default comma-separated list of symbols.</summary>
    public string SymbolList { get; init; } = "EURUSD,GBPUSD,USDJPY,XAUUSD";

    /// <summary>Resolve each requested symbol against the broker's available symbols.</summary>
    public bool EnableResolution { get; init; } = true;

    /// <summary>Skip duplicate symbols after resolution.</summary>
    public bool Deduplicate { get; init; } = true;

    /// <summary>Skip members that cannot be resolved.</summary>
    public bool SkipUnresolved { get; init; } = true;

    /// <summary>Add the chart symbol to the iteration list.</summary>
    public bool AutoAddChartSymbol { get; init; }

    /// <summary>Derive a per-symbol magic number for each member.</summary>
    public bool UseDerivedMagic { get; init; } = true;

    /// <summary>Hedging awareness for dashboard output.</summary>
    public bool DashboardHedgingAware { get; init; } = true;

    /// <summary>Dashboard awareness switch.</summary>
    public bool DashboardAware { get; init; } = true;

    /// <summary>Hedging awareness switch.</summary>
    public bool HedgingAware { get; init; } = true;

    /// <summary>Emit a per-member resolution log.</summary>
    public bool LogResolution { get; init; } = true;

    /// <summary>Number of broker-specific trailing characters tolerated when matching a symbol.</summary>
    public int MaxBrokerExtraChars { get; init; } = 6;

    /// <summary>Emit per-member sizing information.</summary>
    public bool LogSizing { get; init; }

    /// <summary>Start a timer when at least one member is active.</summary>
    public bool EnableTimer { get; init; } = true;

    /// <summary>Timer cadence in milliseconds.</summary>
    public int TimerMilliseconds { get; init; } = 1000;

    /// <summary>Minimum seconds between retrying cold-history member indicator creation.</summary>
    public int HistoryRetrySeconds { get; init; } = 300;

    /// <summary>Maximum seconds between pending-member history reason logs.</summary>
    public int PendingHistoryLogSeconds { get; init; } = 3600;

    /// <summary>Settings with multi-symbol mode disabled.</summary>
    public static MultiSymbolSettings Disabled => new() { Enabled = false };
}

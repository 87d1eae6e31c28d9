/*
 * Immutable records that describe a portfolio of EA files and the settings for merging or
 * generating one. PortfolioFile pairs a file's text with its analysis, hedge flag and assigned
 * magic number, and the two option records supply defaults through property initializers. An empty
 * initializer therefore already gives usable settings, and a `with` expression changes only the
 * members it names.
 */
namespace AlraRen.Engine.EaEnhancement;

/// <summary>
/// AssignedMagic is 0 unless the caller passes one; as a positional record, equality compares all
/// five members.
/// </summary>
public sealed record PortfolioFile(
    string Name,
    string Content,
    bool WasHedged,
    EaAnalysis Analysis,
    int AssignedMagic = 0);

public sealed record PortfolioMergeOptions
{
    /// <summary>
    /// Both option records default BaseMagic to 10001, but separately, so changing one default
    /// leaves the other unchanged.
    /// </summary>
    public int BaseMagic { get; init; } = 10001;
    public bool AutoHedgeUnhedged { get; init; } = true;
    public bool ApplyIndicatorSymbolOverrides { get; init; }
    public bool ApplyIndicatorPeriodOverrides { get; init; }
}

public sealed record PortfolioGenerateOptions
{
    public int BaseMagic { get; init; } = 10001;
    public double EntryAmount { get; init; } = +0.01;
    public double MaximumAmount { get; init; } = +200.00;
    public double AddingAmount { get; init; } = 0.01;
    public double ReducingAmount { get; init; } = 0.01;
    public bool UsePercent { get; init; }
    public double MartingaleMultiplier { get; init; }
    public int BarCloseAdvance { get; init; } = 15;
    public int ProtectionMinAccount { get; init; }
    public string EaCopyright { get; init; } = string.Empty;
    public string EaVersion { get; init; } = "1.00";
    public bool ExposeIndicatorSymbols { get; init; }
    public bool ExposeIndicatorPeriods { get; init; }
    public bool HideSelnotoInputs { get; init; }
    public bool HideStrategyInputs { get; init; }
    public bool MetadataIconEnabled { get; init; }
    public string MetadataIconFilename { get; init; } = string.Empty;
    public string MetadataIconPathMode { get; init; } = "images";
    public bool MetadataDescriptionEnabled { get; init; }
    public string MetadataDescriptionMode { get; init; } = "practical";
    public IReadOnlyList<string> MetadataDescriptionLines { get; init; } = Array.Empty<string>();
    /// <summary>
    /// The default dictionary matches keys ignoring case, so "Trail" and "trail" are one key; a
    /// dictionary the caller assigns brings its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, object> EnhancementOptions { get; init; }
        = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    public DashboardSettings PortfolioDashboard { get; init; } = new();
    public PortfolioAdvancedEnhancementOptions AdvancedEnhancements { get; init; } = new();
    public MultiSymbolSettings MultiSymbol { get; init; } = MultiSymbolSettings.Disabled;
    public MultiTimeframeSettings MultiTimeframe { get; init; } = MultiTimeframeSettings.Disabled;
}

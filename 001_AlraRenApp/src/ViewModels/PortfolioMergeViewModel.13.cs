using CommunityToolkit.Mvvm.ComponentModel;

namespace AlraRen.App.ViewModels;

/// <summary>
/// Multi-symbol and multi-timeframe options of the Portfolio view.
/// </summary>
public partial class PortfolioMergeViewModel : ObservableObject
{
    #region MultiSymbol — Compare open prices (B7)

    /// <summary>
    /// Opt-in comparison of open prices.
    /// </summary>
    [ObservableProperty] private bool _openPricesOpt;

    #endregion

    #region MultiSymbol Toolset (F.1.1 / F.1.4)

    /// <summary>
    /// Master switch of the multi-symbol toolset.
    /// </summary>
    [ObservableProperty]
    private bool _multiSymbolEnabled;

    /// <summary>
    /// Whether multi-symbol is on by default.
    /// </summary>
    [ObservableProperty]
    private bool _multiSymbolDefaultOn;

    /// <summary>
    /// Symbol list text.
    /// </summary>
    [ObservableProperty]
    private string _multiSymbolSymbolList;

    /// <summary>
    /// The source generator turns this field into a public property that raises PropertyChanged.
    /// Bindings must target that property, because assigning the field directly raises no
    /// notification.
    /// </summary>
    [ObservableProperty]
    private bool _multiSymbolEnableResolution;

    /// <summary>
    /// Holds only the flag; nothing here removes duplicates from the symbol list text.
    /// </summary>
    [ObservableProperty]
    private bool _multiSymbolDeduplicate;

    /// <summary>
    /// Holds only the flag. This class never reads it.
    /// </summary>
    [ObservableProperty]
    private bool _multiSymbolSkipUnresolved;

    /// <summary>
    /// Auto-add the chart symbol to the symbol list.
    /// </summary>
    [ObservableProperty]
    private bool _multiSymbolAutoAddChartSymbol;

    /// <summary>
    /// Has a multi-timeframe counterpart below; the two flags are stored separately, and setting
    /// one never changes the other.
    /// </summary>
    [ObservableProperty]
    private bool _multiSymbolUseDerivedMagic;

    /// <summary>
    /// Independent of the two separate dashboard-aware and hedging-aware flags below; nothing here
    /// keeps the three consistent.
    /// </summary>
    [ObservableProperty]
    private bool _multiSymbolDashboardHedgingAware;

    /// <summary>
    /// Has a multi-timeframe counterpart below that is stored separately.
    /// </summary>
    [ObservableProperty]
    private bool _multiSymbolDashboardAware;

    [ObservableProperty]
    private bool _multiSymbolHedgingAware;

    /// <summary>
    /// Holds only the flag; no logging happens in this class.
    /// </summary>
    [ObservableProperty]
    private bool _multiSymbolLogResolution;

    /// <summary>Maximum number of extra characters a broker symbol may carry.</summary>
    [ObservableProperty]
    private int _multiSymbolMaxBrokerExtraChars;

    /// <summary>
    /// Holds only the flag.
    /// </summary>
    [ObservableProperty]
    private bool _multiSymbolLogSizing;

    /// <summary>
    /// Setting this flag does not validate the interval below.
    /// </summary>
    [ObservableProperty]
    private bool _multiSymbolEnableTimer;

    /// <summary>
    /// No range check is applied here, so zero or negative values reach whatever reads this
    /// property; any bound has to be enforced by the reader.
    /// </summary>
    [ObservableProperty]
    private int _multiSymbolTimerMilliseconds;

    /// <summary>
    /// Stored in seconds, unlike the timer interval above, which is in milliseconds. Zero and
    /// negative values pass through unchecked.
    /// </summary>
    [ObservableProperty]
    private int _multiSymbolHistoryRetrySeconds;

    /// <summary>
    /// Also in seconds and not validated here.
    /// </summary>
    [ObservableProperty]
    private int _multiSymbolPendingHistoryLogSeconds;

    #endregion

    #region MultiTimeframe Toolset (SELNOTO-DASHBOARD-MULTI-TIMEFRAME; mirrors MultiSymbol)

    /// <summary>
    /// Master switch of the multi-timeframe toolset.
    /// </summary>
    [ObservableProperty]
    private bool _multiTimeframeEnabled;

    /// <summary>Whether multi-timeframe is on by default.</summary>
    [ObservableProperty]
    private bool _multiTimeframeDefaultOn;

    /// <summary>Timeframe priority 1 token / raw text.</summary>
    [ObservableProperty] private string _multiTimeframeSlot1;
    /// <summary>Timeframe priority 2 token / raw text.</summary>
    [ObservableProperty] private string _multiTimeframeSlot2;
    /// <summary>Timeframe priority 3 token / raw text.</summary>
    [ObservableProperty] private string _multiTimeframeSlot3;
    /// <summary>Timeframe priority 4 token / raw text.</summary>
    [ObservableProperty] private string _multiTimeframeSlot4;
    /// <summary>Timeframe priority 5 token / raw text.</summary>
    [ObservableProperty] private string _multiTimeframeSlot5;
    /// <summary>Timeframe priority 6 token / raw text.</summary>
    [ObservableProperty] private string _multiTimeframeSlot6;
    /// <summary>Timeframe priority 7 token / raw text.</summary>
    [ObservableProperty] private string _multiTimeframeSlot7;
    /// <summary>Timeframe priority 8 token / raw text.</summary>
    [ObservableProperty] private string _multiTimeframeSlot8;
    /// <summary>Timeframe priority 9 token / raw text.</summary>
    [ObservableProperty] private string _multiTimeframeSlot9;

    /// <summary>
    /// Multi-timeframe counterpart of the derived-magic option.
    /// </summary>
    [ObservableProperty]
    private bool _multiTimeframeUseDerivedMagic;

    /// <summary>Multi-timeframe counterpart of the deduplicate option.</summary>
    [ObservableProperty]
    private bool _multiTimeframeDeduplicate;

    /// <summary>Multi-timeframe counterpart of the dashboard-aware option.</summary>
    [ObservableProperty]
    private bool _multiTimeframeDashboardAware;

    #endregion
}

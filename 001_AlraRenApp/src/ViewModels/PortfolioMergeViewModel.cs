/*
 * Holds the settings of a portfolio-merge screen as observable properties and derives display
 * state from them: whether generated code may be shown, the enabled-feature count, the active
 * symbol/timeframe mode and the lot-sizing lock hint. The `[ObservableProperty]` fields become
 * public notifying properties through the CommunityToolkit source generator, and every computed
 * member reads those generated properties rather than the fields. `GetMultiSymbolSettings` and
 * `GetMultiTimeframeSettings` copy the current values into fresh settings objects for other code
 * to use. Two events hand a `GeneratedEaHandoff` onward, one for protection and one for
 * compile-only builds, and builds can watch the current operation's cancellation token.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlraRen.App.Services;
using AlraRen.Engine.EaEnhancement;
using Microsoft.Win32;

namespace AlraRen.App.ViewModels;

public partial class PortfolioMergeViewModel : ObservableObject
{
    private readonly PortfolioMergeService _portfolio;
    private readonly IndicatorAndFrameworkService _indicatorFramework;

    private bool _normalizingMetadataLines;
    /// <summary>
    /// Consulted only through `CanExportSource`; while it is null, exporting and showing source are
    /// both treated as not allowed.
    /// </summary>
    private LicenseManager _licenseManager;
    /// <summary>
    /// Source of the current operation's cancellation; null means no operation is in progress,
    /// which `CompileOnlyOperationToken` turns into `CancellationToken.None`.
    /// </summary>
    private CancellationTokenSource? _operationCts;
    private long _operationGeneration;
    private long _stateVersion;
    private bool _invalidatingOutput;

    /// <summary>
    /// Each attributed field generates a PascalCase property, for example `_symbolOverrides` gives
    /// `SymbolOverrides`, and its setter raises `PropertyChanged`. Code should set the property,
    /// because writing the field directly sends no notification.
    /// </summary>
    [ObservableProperty] private bool _symbolOverrides;
    [ObservableProperty] private bool _periodOverrides;
    [ObservableProperty] private bool _enhEnable;
    [ObservableProperty] private bool _hasOutput;
    [ObservableProperty] private bool _outputVisible;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _usePercent;
    [ObservableProperty] private double _martingaleMultiplier;
    [ObservableProperty] private int _protectionMinAccount;
    [ObservableProperty] private bool _hideSelnotoInputs;
    [ObservableProperty] private bool _hideStrategyInputs;
    [ObservableProperty] private bool _metadataIconEnabled;
    [ObservableProperty] private bool _metadataDescriptionEnabled;
    [ObservableProperty] private int _mmPropMode;
    [ObservableProperty] private bool _enhTime;
    [ObservableProperty] private int _mmMartMaxSteps;
    [ObservableProperty] private int _mmMartScopeMode;
    [ObservableProperty] private bool _mmAllowMartingale;

    /// <summary>
    /// The `Enh*` flags switch a feature on, and the matching `Enh*DefOn` or `Mm*DefOn` flags are
    /// separate booleans kept beside them. `EnabledEnhancementCount` reads only the `Enh*` and
    /// other feature switches, never the `DefOn` flags.
    /// </summary>
    [ObservableProperty] private bool _enhDd;
    [ObservableProperty] private bool _enhDdDefOn;
    [ObservableProperty] private bool _enhSpreadDefOn;
    [ObservableProperty] private bool _enhSessDailyDefOn;
    [ObservableProperty] private bool _enhSessWeekDefOn;
    [ObservableProperty] private bool _enhNewsDefOn;
    [ObservableProperty] private bool _enhLotCapDefOn;
    [ObservableProperty] private bool _enhProfitTargetDefOn;
    [ObservableProperty] private bool _enhDailyLossDefOn;
    [ObservableProperty] private bool _enhConsecHaltDefOn;
    [ObservableProperty] private bool _enhGlobalNBarsDefOn;
    [ObservableProperty] private bool _enhGlobalExitsDefOn;
    [ObservableProperty] private bool _enhAtrSlDefOn;
    [ObservableProperty] private bool _enhAtrTpDefOn;
    [ObservableProperty] private bool _enhAtrBeDefOn;
    [ObservableProperty] private bool _enhAtrTslDefOn;
    [ObservableProperty] private bool _enhDailyTradeLimitDefOn;
    [ObservableProperty] private bool _enhCooldownDefOn;
    [ObservableProperty] private bool _enhNewsNamedDefOn;
    [ObservableProperty] private bool _enhCsvLoggerDefOn;
    [ObservableProperty] private bool _enhSessionLotCapDefOn;
    [ObservableProperty] private bool _enhEnrichCommentDefOn;
    [ObservableProperty] private int _enhDdCooldownMode;
    [ObservableProperty] private bool _enhSpread;

    [ObservableProperty] private bool _mmSpreadDefOn;
    [ObservableProperty] private bool _enhExecRetry;
    [ObservableProperty] private bool _enhWin;
    [ObservableProperty] private bool _enhWinDefOn;
    [ObservableProperty] private bool _enhLoss;
    [ObservableProperty] private bool _enhLossDefOn;
    [ObservableProperty] private bool _enhSession;
    [ObservableProperty] private int _enhSessStartM;
    [ObservableProperty] private int _enhSessEndM;
    [ObservableProperty] private bool _enhSessCloseAtEnd;
    [ObservableProperty] private bool _mmSessDailyDefOn;
    [ObservableProperty] private bool _enhSessWeekEnable;
    [ObservableProperty] private int _enhSessWeekStartH;
    [ObservableProperty] private int _enhSessWeekStartM;
    [ObservableProperty] private bool _enhSessWeekClose;
    [ObservableProperty] private bool _mmSessWeekDefOn;
    [ObservableProperty] private bool _enhNews;
    [ObservableProperty] private bool _enhNewsClose;
    [ObservableProperty] private bool _mmNewsDefOn;
    [ObservableProperty] private bool _enhLotCap;
    [ObservableProperty] private bool _mmLotCapDefOn;
    [ObservableProperty] private bool _enhDailyPl;
    [ObservableProperty] private bool _enhDailyPlCloseAll;
    [ObservableProperty] private bool _mmProfitTargetDefOn;
    [ObservableProperty] private bool _mmDailyLossDefOn;
    [ObservableProperty] private bool _enhConsecHalt;
    [ObservableProperty] private bool _mmConsecHaltDefOn;
    [ObservableProperty] private bool _enhGlobalNBars;
    [ObservableProperty] private bool _mmGlobalNBarsDefOn;
    [ObservableProperty] private bool _enhGlobalExits;
    [ObservableProperty] private int _enhGlobalExitsTp;
    [ObservableProperty] private int _enhGlobalExitsBe;
    [ObservableProperty] private bool _mmGlobalExitsDefOn;
    [ObservableProperty] private bool _enhAtrSl;
    [ObservableProperty] private int _enhAtrSlTimeframe;
    [ObservableProperty] private double _enhAtrSlMinPts;
    [ObservableProperty] private double _enhAtrSlMaxPts;
    [ObservableProperty] private bool _mmAtrSlDefOn;
    [ObservableProperty] private bool _enhAtrTp;
    [ObservableProperty] private int _enhAtrTpTimeframe;
    [ObservableProperty] private double _enhAtrTpMinPts;
    [ObservableProperty] private double _enhAtrTpMaxPts;
    [ObservableProperty] private bool _mmAtrTpDefOn;
    [ObservableProperty] private bool _enhAtrBe;
    [ObservableProperty] private int _enhAtrBeTimeframe;
    [ObservableProperty] private double _enhAtrBeMinPts;
    [ObservableProperty] private double _enhAtrBeMaxPts;
    [ObservableProperty] private bool _mmAtrBeDefOn;
    [ObservableProperty] private bool _enhAtrTsl;
    [ObservableProperty] private int _enhAtrTslTimeframe;
    [ObservableProperty] private double _enhAtrTslMinPts;
    [ObservableProperty] private double _enhAtrTslMaxPts;
    [ObservableProperty] private bool _mmAtrTslDefOn;
    [ObservableProperty] private bool _enhDailyTradeLimit;
    [ObservableProperty] private bool _mmDailyTradeLimitDefOn;
    [ObservableProperty] private bool _enhOrdersPerBar;
    [ObservableProperty] private bool _mmOrdersPerBarDefOn;

    [ObservableProperty] private bool _enhCooldown;
    [ObservableProperty] private bool _mmCooldownDefOn;
    [ObservableProperty] private bool _enhNewsNamed;
    [ObservableProperty] private bool _mmNewsNamedDefOn;
    [ObservableProperty] private bool _enhCsvLogger;
    [ObservableProperty] private bool _mmCsvLoggerDefOn;
    [ObservableProperty] private bool _enhSessionLotCap;
    [ObservableProperty] private bool _mmSessionLotCapDefOn;
    [ObservableProperty] private bool _enhEnrichComment;
    [ObservableProperty] private bool _mmEnrichCommentDefOn;
    [ObservableProperty] private bool _enhVerbose;
    [ObservableProperty] private bool _portfolioDashboardDefaultOn;
    [ObservableProperty] private bool _portfolioDashboardTiledStart;

    /// <summary>
    /// The Grid Points and Grid ATR groups have the same shape, field for field. Either group's
    /// `Enabled` flag takes entry-lot sizing away from the portfolio inputs, and both together fill
    /// one slot in the enhancement count.
    /// </summary>
    [ObservableProperty] private bool _gridPointsEnabled;
    [ObservableProperty] private bool _gridPointsDefOn;
    [ObservableProperty] private double _gridPointsInitialLotOverride;
    [ObservableProperty] private double _gridPointsMinIntervalHours;
    [ObservableProperty] private double _gridPointsSlCurrency;
    [ObservableProperty] private double _gridPointsSlPctEquity;
    [ObservableProperty] private double _gridPointsTrailArmCurrency;
    [ObservableProperty] private double _gridPointsTrailStepCurrency;
    [ObservableProperty] private bool _gridPointsPortfolioScope;
    [ObservableProperty] private int _gridPointsLegSltpMode;
    [ObservableProperty] private double _gridPointsMaxLotPerLeg;
    [ObservableProperty] private int _gridPointsLayerMode;
    [ObservableProperty] private int _gridPointsEntryMode;
    [ObservableProperty] private double _gridPointsPendingOffsetPips;
    [ObservableProperty] private int _gridPointsPendingExpiryMode;
    [ObservableProperty] private int _gridPointsPendingExpiryMinutes;
    [ObservableProperty] private int _gridPointsMaxConcurrentLosingBaskets;
    [ObservableProperty] private double _gridPointsMaxSymbolExposureLots;
    [ObservableProperty] private bool _gridPointsBasketDdEnable;
    [ObservableProperty] private int _gridPointsBasketDdCooldownMode;
    [ObservableProperty] private int _gridPointsRrMode;

    [ObservableProperty] private bool _gridAtrEnabled;
    [ObservableProperty] private bool _gridAtrDefOn;
    [ObservableProperty] private double _gridAtrInitialLotOverride;
    [ObservableProperty] private double _gridAtrMinIntervalHours;
    [ObservableProperty] private double _gridAtrSlCurrency;
    [ObservableProperty] private double _gridAtrSlPctEquity;
    [ObservableProperty] private double _gridAtrTrailArmCurrency;
    [ObservableProperty] private double _gridAtrTrailStepCurrency;
    [ObservableProperty] private bool _gridAtrPortfolioScope;
    [ObservableProperty] private int _gridAtrLegSltpMode;
    [ObservableProperty] private double _gridAtrMaxLotPerLeg;
    [ObservableProperty] private int _gridAtrLayerMode;
    [ObservableProperty] private int _gridAtrEntryMode;
    [ObservableProperty] private double _gridAtrPendingOffsetPips;
    [ObservableProperty] private int _gridAtrPendingExpiryMode;
    [ObservableProperty] private int _gridAtrPendingExpiryMinutes;
    [ObservableProperty] private int _gridAtrMaxConcurrentLosingBaskets;
    [ObservableProperty] private double _gridAtrMaxSymbolExposureLots;
    [ObservableProperty] private bool _gridAtrBasketDdEnable;
    [ObservableProperty] private int _gridAtrBasketDdCooldownMode;
    [ObservableProperty] private int _gridAtrRrMode;
    [ObservableProperty] private bool _perStrategyPositionCapEnabled;
    [ObservableProperty] private bool _perStrategyPositionCapDefOn;
    [ObservableProperty] private bool _openPricesOpt;

    /// <summary>
    /// `MultiSymbolEnabled` and `MultiTimeframeEnabled` select the text of `DimensionModeSummary`,
    /// and each is also copied into its own settings object.
    /// </summary>
    [ObservableProperty] private bool _multiSymbolEnabled;
    [ObservableProperty] private bool _multiSymbolAutoAddChartSymbol;
    [ObservableProperty] private bool _multiSymbolLogSizing;
    [ObservableProperty] private bool _multiTimeframeEnabled;
    [ObservableProperty] private bool _multiTimeframeLogSizing;

    private bool _lotSizingGuard;
    private long _stateVersionAtStart;

    /// <summary>
    /// Public event carrying the generated EA handoff to whatever subscribes for protection;
    /// raising it is left to other members of the class.
    /// </summary>
    public event EventHandler<GeneratedEaHandoff>? SendToProtectionRequested;
    /// <summary>
    /// Typed as a `Func` that returns a `Task`, so whoever raises it can await each handler's build
    /// instead of firing and forgetting. Being internal, only code in the same assembly can
    /// subscribe.
    /// </summary>
    internal event Func<object, GeneratedEaHandoff, Task>? CompileOnlyBuildRequested;

    /// <summary>
    /// Passes the raw generated source text to build code in the same assembly without going
    /// through the license-gated display properties.
    /// </summary>
    internal string GeneratedSourceForBuild => _generatedSource;
    /// <summary>
    /// Never returns null: when no operation source exists, the token is `CancellationToken.None`,
    /// which can never be cancelled. Otherwise, cancelling `_operationCts` signals every build
    /// holding this token.
    /// </summary>
    internal CancellationToken CompileOnlyOperationToken => _operationCts?.Token ?? CancellationToken.None;

    /// <summary>
    /// The `== true` comparison maps a null license manager, or a null result, to false.
    /// </summary>
    public bool CanExportSource => _licenseManager?.CanExportSource == true;
    /// <summary>
    /// The visibility properties form a chain. Source is shown only when the license allows export
    /// and output exists, and code is shown only when the output toggle is also on. If any link is
    /// false, everything below it is hidden.
    /// </summary>
    public bool ShowGeneratedSource => CanExportSource && HasOutput;
    public bool ShowGeneratedCode => ShowGeneratedSource && OutputVisible;
    /// <summary>
    /// Label text for the toggle button, describing the action the next click will take rather than
    /// the current state.
    /// </summary>
    public string OutputToggleLabel => OutputVisible ? "Hide code" : "Show code";

    /// <summary>
    /// Builds a new snapshot on each call, so later changes to the properties do not reach settings
    /// that were already returned. The nine slot properties go into the array in fixed order, slot
    /// 1 at index 0 through slot 9 at index 8.
    /// </summary>
    public MultiTimeframeSettings GetMultiTimeframeSettings() => new()
    {
        Enabled = MultiTimeframeEnabled,
        DefaultOn = MultiTimeframeDefaultOn,
        Timeframes = new[]
        {
            MultiTimeframeSlot1, MultiTimeframeSlot2, MultiTimeframeSlot3,
            MultiTimeframeSlot4, MultiTimeframeSlot5, MultiTimeframeSlot6,
            MultiTimeframeSlot7, MultiTimeframeSlot8, MultiTimeframeSlot9
        },
        UseDerivedMagic = MultiTimeframeUseDerivedMagic,
        Deduplicate = MultiTimeframeDeduplicate,
        DashboardAware = MultiTimeframeDashboardAware,
        HedgingAware = MultiTimeframeHedgingAware,
        LogSizing = MultiTimeframeLogSizing,
        EnableTimer = MultiTimeframeEnableTimer,
        TimerMilliseconds = MultiTimeframeTimerMilliseconds,
        HistoryRetrySeconds = MultiTimeframeHistoryRetrySeconds,
        PendingHistoryLogSeconds = MultiTimeframePendingHistoryLogSeconds,
    };

    /// <summary>
    /// Read-only text that chooses one of four fixed messages from the two dimension flags.
    /// </summary>
    public string DimensionModeSummary
    {
        get
        {
            // The combined case must be tested first; otherwise the single-flag branches below
            // would catch it. For example, both flags true returns the concurrent message, not the
            // multi-symbol one.
            if (MultiSymbolEnabled && MultiTimeframeEnabled)
                return "Multi-Symbol + Multi-Timeframe active concurrently.";
            if (MultiSymbolEnabled)
                return "Multi-Symbol active across resolved symbols.";
            if (MultiTimeframeEnabled)
                return "Multi-Timeframe active across selected periods on the chart symbol.";
            return "Single symbol and chart timeframe mode.";
        }
    }

    /// <summary>
    /// Copies each multi-symbol property into a new settings object. `SymbolList` is passed through
    /// exactly as the property holds it, with no trimming or splitting here.
    /// </summary>
    public MultiSymbolSettings GetMultiSymbolSettings() => new()
    {
        Enabled = MultiSymbolEnabled,
        DefaultOn = MultiSymbolDefaultOn,
        SymbolList = MultiSymbolSymbolList,
        EnableResolution = MultiSymbolEnableResolution,
        Deduplicate = MultiSymbolDeduplicate,
        SkipUnresolved = MultiSymbolSkipUnresolved,
        AutoAddChartSymbol = MultiSymbolAutoAddChartSymbol,
        UseDerivedMagic = MultiSymbolUseDerivedMagic,
        DashboardHedgingAware = MultiSymbolDashboardHedgingAware,
        DashboardAware = MultiSymbolDashboardAware,
        HedgingAware = MultiSymbolHedgingAware,
        LogResolution = MultiSymbolLogResolution,
        MaxBrokerExtraChars = MultiSymbolMaxBrokerExtraChars,
        LogSizing = MultiSymbolLogSizing,
        EnableTimer = MultiSymbolEnableTimer,
        TimerMilliseconds = MultiSymbolTimerMilliseconds,
        HistoryRetrySeconds = MultiSymbolHistoryRetrySeconds,
        PendingHistoryLogSeconds = MultiSymbolPendingHistoryLogSeconds,
    };

    /// <summary>
    /// Counts the true entries in a fixed array of feature switches. The two grid modes share one
    /// entry through the OR, so having both on counts once. For example, `EnhDd`,
    /// `GridPointsEnabled` and `GridAtrEnabled` all true, with everything else false, gives 2.
    /// </summary>
    public int EnabledEnhancementCount =>
        new[]
        {
            EnhDd, EnhSpread, EnhExecRetry, EnhWin, EnhLoss, EnhTime, EnhSession, EnhLotCap,
            (GridPointsEnabled || GridAtrEnabled), EnhDailyPl, EnhConsecHalt, EnhGlobalNBars, EnhGlobalExits, EnhAtrSl, EnhAtrTp, EnhAtrBe, EnhAtrTsl,
            EnhDailyTradeLimit, EnhOrdersPerBar, EnhCooldown, EnhNewsNamed, EnhCsvLogger,
            EnhSessionLotCap, EnhEnrichComment, EnhVerbose, HideStrategyInputs, HideSelnotoInputs,
            PortfolioDashboardEnabled,
            PerStrategyPositionCapEnabled,
            SymbolOverrides, PeriodOverrides,
        }.Count(v => v);

    /// <summary>
    /// Formats the count against the fixed literal 32; for example, a count of 5 gives "[x] 5/32
    /// enabled".
    /// </summary>
    public string EnabledSummary => $"[x] {EnabledEnhancementCount}/32 enabled";

    /// <summary>
    /// The entry-lot inputs are editable only when none of the three sizing owners is on. For
    /// example, `MmEnable` false with `GridAtrEnabled` true gives false.
    /// </summary>
    public bool PortfolioEntryLotInputsEnabled => !MmEnable && !GridPointsEnabled && !GridAtrEnabled;
    /// <summary>
    /// Always true: add and reduce inputs stay editable whatever MM or grid settings are chosen.
    /// </summary>
    public bool PortfolioAddReduceInputsEnabled => true;

    /// <summary>
    /// MM is checked before the grid modes, so with MM and a grid both on the MM message is shown.
    /// The portfolio message appears only when MM and both grids are off, which matches
    /// `PortfolioEntryLotInputsEnabled` being true.
    /// </summary>
    public string PortfolioLotInputsLockHint =>
        MmEnable
            ? "MM owns entry lot (and max lots). Entry/Max/%/Martingale are locked. Adding and Reducing stay SELNOTO-native — edit them here; MM methods do not resize add/reverse."
            : GridPointsEnabled || GridAtrEnabled
                ? "Grid owns entry lot sizing. Entry/Max/%/Martingale are locked. Adding/Reducing remain SELNOTO-native if the strategy uses them."
                : "Portfolio Inputs control SELNOTO lot sizing. GARRADEX MM (if enabled later) only replaces entry lot and max lots — not Adding/Reducing.";
}

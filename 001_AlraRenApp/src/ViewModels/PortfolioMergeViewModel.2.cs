/*
 * Holds the portfolio-merge screen's state as CommunityToolkit observable properties and wires up
 * the services behind it. Each `[ObservableProperty]` field becomes a public property with the
 * underscore dropped and the first letter capitalized, and it raises `PropertyChanged` when its
 * value changes. The groups cover the source file list, generator outputs, entry and lot amounts,
 * EA metadata, and many enrichment settings. The constructor builds an
 * `IndicatorAndFrameworkService` that shares this instance's `MetadataService`, seeds the metadata
 * description, then subscribes to the file list and to its own property changes. After that, edits
 * to files or settings reach `InvalidateOutput` or `PortfolioPropertyChanged`.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlraRen.Engine.EaEnhancement;
using AlraRen.App.Services;
using Microsoft.Win32;

namespace AlraRen.App.ViewModels;

public partial class PortfolioMergeViewModel : ObservableObject {
    /// <summary>
    /// Created by the field initializer, so it already exists when the constructor body passes it
    /// to `IndicatorAndFrameworkService`. That service and this view model therefore work with the
    /// same `MetadataService` instance.
    /// </summary>
    private readonly MetadataService _metadata = new();
    /// <summary>
    /// Starts at -1, paired with an empty `_generatedSource`. Neither is a generated property, so
    /// changing them raises no `PropertyChanged` and does not reach `PortfolioPropertyChanged`.
    /// </summary>
    private long _generatedStateVersion = -1;
    private string _generatedSource = string.Empty;

    /// <summary>
    /// The constructor subscribes to `CollectionChanged` on this exact instance. Assigning a new
    /// collection through the generated `Files` setter would leave that handler on the old
    /// collection, so adds and removes on the new one would not invalidate output or refresh
    /// `MergeCommand`.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<PortfolioMergeItem> _files = new();

    /// <summary>
    /// Default magic number of 10001, held as an int, so any value bound to it must fit in Int32.
    /// </summary>
    [ObservableProperty]
    private int _baseMagic = 10001;
    [ObservableProperty]
    private bool _autoHedge = true;
    /// <summary>
    /// Defaults to a name with the `.mq5` extension, which is the extension of MQL5 source files.
    /// </summary>
    [ObservableProperty]
    private string _outputFileName = "PortfolioEA.mq5";
    /// <summary>
    /// Starts empty and is bound as a plain string. Setting it raises `PropertyChanged` like every
    /// other field here.
    /// </summary>
    [ObservableProperty]
    private string _output = string.Empty;
    /// <summary>
    /// A fresh collection per view model. As with `Files`, replacing the whole collection rather
    /// than editing it changes which instance bindings see.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _findings = new();
    /// <summary>
    /// Starts as "Ready" before any merge has run.
    /// </summary>
    [ObservableProperty]
    private string _status = "Ready";

    /// <summary>
    /// Entry, maximum, adding and reducing amounts default to 0.01, 200.0, 0.01 and 0.01. The
    /// maximum is far above the other three, so the defaults leave plenty of room between a single
    /// step and the cap.
    /// </summary>
    [ObservableProperty]
    private double _entryAmount = 0.01;
    [ObservableProperty]
    private double _maximumAmount = 200.0;
    [ObservableProperty]
    private double _addingAmount = 0.01;
    [ObservableProperty]
    private double _reducingAmount = 0.01;
    /// <summary>
    /// Integer default of 15. Its unit is not shown here, so keep it an int when binding.
    /// </summary>
    [ObservableProperty]
    private int _barCloseAdvance = 15;
    /// <summary>
    /// Empty by default. The version beside it defaults to "1.00" and is stored as text, not as a
    /// number.
    /// </summary>
    [ObservableProperty]
    private string _eaCopyright = string.Empty;
    [ObservableProperty]
    private string _eaVersion = "1.00";
    // -- EA metadata ---------------------------------------------------------
    [ObservableProperty]
    private string _metadataIconFilename = string.Empty;
    /// <summary>
    /// Starts empty alongside the icon filename. The path mode beside it defaults to the string
    /// "images".
    /// </summary>
    [ObservableProperty]
    private string _metadataIconSourcePath = string.Empty;
    [ObservableProperty]
    private string _metadataIconPathMode = "images";
    /// <summary>
    /// Stored as a free string whose default is "practical". Nothing here restricts it to a fixed
    /// set of values.
    /// </summary>
    [ObservableProperty]
    private string _metadataDescriptionMode = "practical";
    /// <summary>
    /// Starts empty. The constructor adds one blank line through `AddMetadataLine` before the
    /// preview is computed, so the editor never opens with zero lines.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<MetadataDescriptionLine> _metadataDescriptionLines = new();
    /// <summary>
    /// Starts empty. The constructor calls `UpdateMetadataPreview` straight after seeding the blank
    /// line.
    /// </summary>
    [ObservableProperty]
    private string _metadataDescriptionPreview = string.Empty;
    /// <summary>
    /// Initial text reports 0 of 511 characters used, 511 remaining and 0 lines. It is set before
    /// the constructor seeds a blank line and refreshes the preview.
    /// </summary>
    [ObservableProperty]
    private string _metadataDescriptionBudget = "0 / 511  -  511 remaining  -  0 line(s)";

    // -- Enrichment: Money Management ---------------------------------------
    [ObservableProperty]
    private bool _mmEnable = true;
    /// <summary>
    /// An integer selector defaulting to 1. The fixed-size, risk-percent and base-equity fields
    /// below all carry defaults whichever value it holds.
    /// </summary>
    [ObservableProperty]
    private int _mmMethod = 1;
    [ObservableProperty]
    private double _mmFixedSize = 0.10;
    [ObservableProperty]
    private double _mmRiskPctEquity = 2.0;
    [ObservableProperty]
    private double _mmRiskPctBalance = 2.0;
    [ObservableProperty]
    private double _mmLotsIfNoMm = 0.10;
    /// <summary>
    /// Minimum and maximum lots default to 0.01 and 10.0. With `MmDecimals` at 2, a value rounded
    /// to two decimals can still reach the 0.01 minimum.
    /// </summary>
    [ObservableProperty]
    private double _mmMinLots = 0.01;
    [ObservableProperty]
    private double _mmMaxLots = 10.0;
    [ObservableProperty]
    private int _mmDecimals = 2;
    /// <summary>
    /// Base equity of 10000 pairs with a base lot size of 0.10. The two stop-loss point defaults
    /// for equity and balance are both 500.
    /// </summary>
    [ObservableProperty]
    private double _mmBaseEquity = 10000;
    [ObservableProperty]
    private double _mmBaseLotSize = 0.10;
    [ObservableProperty]
    private int _mmSlPtsEquity = 500;
    [ObservableProperty]
    private int _mmSlPtsBalance = 500;

    // -- Enrichment: Time Management ----------------------------------------
    [ObservableProperty]
    private int _enhTimeStart = 8;
    /// <summary>
    /// Start hour 8 and end hour 20 with a factor of 0.5. The session daily filter further down
    /// uses the same 8, 20 and 0.5 defaults, but in separate fields.
    /// </summary>
    [ObservableProperty]
    private int _enhTimeEnd = 20;
    [ObservableProperty]
    private double _enhTimeFactor = 0.5;

    // -- Enrichment: Martingale ---------------------------------------------
    [ObservableProperty]
    private double _mmMartLotsStart = 0.10;
    /// <summary>
    /// Start lots 0.10 and multiplier 2.0. Risk reset at 500.0 and a fallback of 500 stop-loss
    /// points sit beside them, and directions are kept separate by default.
    /// </summary>
    [ObservableProperty]
    private double _mmMartMultiplier = 2.0;
    [ObservableProperty]
    private double _mmMartMaxRiskReset = 500.0;
    [ObservableProperty]
    private int _mmMartSlPtsFallback = 500;
    [ObservableProperty]
    private bool _mmMartSeparateByDir = true;

    // -- Enrichment: Drawdown Protection ------------------------------------
    [ObservableProperty]
    private double _enhDdMaxPct = 15.0;
    /// <summary>
    /// The halt level (25.0) is set above the max-percent level (15.0). These are independent
    /// fields, and nothing here enforces that ordering.
    /// </summary>
    [ObservableProperty]
    private double _enhDdHalt = 25.0;
    [ObservableProperty]
    private double _enhDdFactor = 0.5;
    [ObservableProperty]
    private double _enhDdDailyPct = 5.0;
    /// <summary>
    /// Daily, weekly and total action selectors all default to 2, each with a 0.5 factor. The
    /// trailing action below is the exception, defaulting to 1 with a factor of 0.7.
    /// </summary>
    [ObservableProperty]
    private int _enhDdDailyAction = 2;
    [ObservableProperty]
    private double _enhDdDailyFactor = 0.5;
    [ObservableProperty]
    private double _enhDdWeeklyPct = 7.0;
    [ObservableProperty]
    private int _enhDdWeeklyAction = 2;
    [ObservableProperty]
    private double _enhDdWeeklyFactor = 0.5;
    [ObservableProperty]
    private double _enhDdTotalPct = 10.0;
    [ObservableProperty]
    private int _enhDdTotalAction = 2;
    [ObservableProperty]
    private double _enhDdTotalFactor = 0.5;
    [ObservableProperty]
    private double _enhDdTrailPct = 8.0;
    [ObservableProperty]
    private int _enhDdTrailAction = 1;
    [ObservableProperty]
    private double _enhDdTrailFactor = 0.7;
    [ObservableProperty]
    private bool _enhDdNotify = true;
    [ObservableProperty]
    private bool _enhDdAlert = true;
    /// <summary>
    /// Cooldown is held both as hours (24.0) and as a bar count (20), in two separate fields.
    /// </summary>
    [ObservableProperty]
    private double _enhDdCooldownHrs = 24.0;
    [ObservableProperty]
    private int _enhDdCooldownBars = 20;

    // -- Enrichment: Spread Filter ------------------------------------------
    [ObservableProperty]
    private double _enhSpreadMaxPts = 30;

    // -- Enrichment: Execution Retry ----------------------------------------
    [ObservableProperty]
    private int _enhExecRetryCount = 5;
    /// <summary>
    /// Retry count 5 and wait 500 ms. The transient-only flag defaults to true.
    /// </summary>
    [ObservableProperty]
    private int _enhExecRetryWaitMs = 500;
    [ObservableProperty]
    private bool _enhExecRetryTransientOnly = true;

    // -- Enrichment: Performance Lot Scaling --------------------------------
    [ObservableProperty]
    private double _enhWinBoostPct = 10.0;
    /// <summary>
    /// Win boost percent 10.0 with a maximum boost of 50.0. Loss reduction is 20.0 percent with a
    /// 0.01 floor and a 5-loss consecutive limit.
    /// </summary>
    [ObservableProperty]
    private double _enhWinMaxBoost = 50.0;
    [ObservableProperty]
    private double _enhLossReducePct = 20.0;
    [ObservableProperty]
    private double _enhLossMinFloor = 0.01;
    [ObservableProperty]
    private int _enhLossMaxConsec = 5;

    // -- Enrichment: Session Daily Filter -----------------------------------
    [ObservableProperty]
    private bool _enhSessFilterOn = true;
    [ObservableProperty]
    private bool _enhSessDailyEnable = true;
    [ObservableProperty]
    private int _enhSessStartH = 8;
    [ObservableProperty]
    private int _enhSessEndH = 20;
    [ObservableProperty]
    private double _enhSessFactor = 0.5;

    // -- Enrichment: Session Weekly Filter ----------------------------------
    [ObservableProperty]
    private int _enhSessWeekStartDay = 1;
    /// <summary>
    /// Weekly window runs from day 1 to day 5 and closes at 23:59, with hour and minute kept as
    /// separate ints.
    /// </summary>
    [ObservableProperty]
    private int _enhSessWeekEndDay = 5;
    [ObservableProperty]
    private int _enhSessWeekEndH = 23;
    [ObservableProperty]
    private int _enhSessWeekEndM = 59;

    // -- Enrichment: News Filter --------------------------------------------
    [ObservableProperty]
    private int _enhNewsImpact = 2;
    [ObservableProperty]
    private int _enhNewsBefore = 60;
    [ObservableProperty]
    private int _enhNewsAfter = 60;
    /// <summary>
    /// A free-text string defaulting to "AUTO". The named-events field further down is likewise one
    /// comma-separated string, not a collection.
    /// </summary>
    [ObservableProperty]
    private string _enhNewsCurrencies = "AUTO";
    /// <summary>
    /// Scan interval of 30 seconds. The before and after windows are both 60 and stored as ints.
    /// </summary>
    [ObservableProperty]
    private int _enhNewsScanSec = 30;

    // -- Enrichment: Lot-Size Cap -------------------------------------------
    [ObservableProperty]
    private double _enhLotCapMaxLots = 5.0;

    // -- Enrichment: Daily P/L Threshold ------------------------------------
    [ObservableProperty]
    private double _enhDailyPlProfitPct = 5.0;
    /// <summary>
    /// Profit threshold 5.0 and loss threshold 3.0 are separate percents. The action selector
    /// defaults to 2 with a 0.5 factor.
    /// </summary>
    [ObservableProperty]
    private double _enhDailyPlLossPct = 3.0;
    [ObservableProperty]
    private int _enhDailyPlAction = 2;
    [ObservableProperty]
    private double _enhDailyPlFactor = 0.5;

    // -- Enrichment: Consecutive Halt ---------------------------------------
    [ObservableProperty]
    private int _enhConsecHaltCount = 3;
    /// <summary>
    /// Halt after 3 consecutive results, with a 4.0-hour cooldown held as a double.
    /// </summary>
    [ObservableProperty]
    private double _enhConsecHaltCooldownHrs = 4.0;

    // -- Enrichment: Global BE/TSL/Exits ------------------------------------
    [ObservableProperty]
    private int _enhGlobalNBarsCount = 20;
    /// <summary>
    /// Integer default of 15000, far larger than the other point-style defaults in this class.
    /// </summary>
    [ObservableProperty]
    private int _enhGlobalExitsSl = 15000;

    // -- Enrichment: ATR Risk Mgmt (SL/TP/BE/TSL) ---------------------------
    [ObservableProperty]
    private int _enhAtrSlPeriod = 14;
    /// <summary>
    /// Every ATR period defaults to 14. Only the multipliers differ: SL 2.0, TP 3.0, BE 1.0 and TSL
    /// 2.0, plus a BE buffer of 5.0.
    /// </summary>
    [ObservableProperty]
    private double _enhAtrSlMultiplier = 2.0;
    [ObservableProperty]
    private int _enhAtrTpPeriod = 14;
    [ObservableProperty]
    private double _enhAtrTpMultiplier = 3.0;
    [ObservableProperty]
    private int _enhAtrBePeriod = 14;
    [ObservableProperty]
    private double _enhAtrBeMultiplier = 1.0;
    [ObservableProperty]
    private double _enhAtrBeBuffer = 5.0;
    [ObservableProperty]
    private int _enhAtrTslPeriod = 14;
    [ObservableProperty]
    private double _enhAtrTslMultiplier = 2.0;

    // -- Enrichment: Daily Trade Limit --------------------------------------
    [ObservableProperty]
    private int _enhDailyTradeLimitMax = 10;

    // -- Enrichment: Orders-Per-Bar Controller ------------------------------
    [ObservableProperty]
    private bool _enhOrdersPerBarDefOn = true;
    /// <summary>
    /// One order per bar by default with net long/short on. The cooldown of 60 is stored in whole
    /// seconds.
    /// </summary>
    [ObservableProperty]
    private int _enhOrdersPerBarMax = 1;
    [ObservableProperty]
    private bool _enhOrdersPerBarNetLongShort = true;
    [ObservableProperty]
    private int _enhCooldownSecs = 60;

    // -- Enrichment: News Filter (named scheduled events) -------------------
    [ObservableProperty]
    private string _enhNewsNamedEvents = "FOMC,NFP,CPI";

    // -- Enrichment: Session-Open Lot Cap -----------------------------------
    [ObservableProperty]
    private double _enhSessionLotCapBaseLots = 1.0;
    [ObservableProperty]
    private double _enhSessionLotCapFactor = 0.5;
    /// <summary>
    /// Start hour 22 is numerically greater than end hour 6, so code reading this pair cannot
    /// assume start is less than or equal to end.
    /// </summary>
    [ObservableProperty]
    private int _enhSessionLotCapStartH = 22;
    [ObservableProperty]
    private int _enhSessionLotCapEndH = 6;

    // -- Enrichment: CSV Trade Logger ---------------------------------------
    [ObservableProperty]
    private string _enhCsvLoggerFile = "PortfolioPerformance.csv";

    // -- Enrichment: Comment Enrichment -------------------------------------
    [ObservableProperty]
    private string _enhEnrichCommentPrefix = "SELNOTO";

    // -- Enrichment: Portfolio Dashboard ------------------------------------
    [ObservableProperty]
    private bool _portfolioDashboardEnabled = true;
    /// <summary>
    /// Internal name and display name are separate strings. The developer name starts empty.
    /// </summary>
    [ObservableProperty]
    private string _portfolioDashboardName = "GARRADEX_Dash";
    [ObservableProperty]
    private string _portfolioDashboardDisplayName = "GARRADEX Portfolio Dashboard";
    [ObservableProperty]
    private string _portfolioDashboardDeveloperName = string.Empty;
    [ObservableProperty]
    private double _portfolioDashboardDailyLoss = 3.0;
    [ObservableProperty]
    private double _portfolioDashboardMaxDd = 10.0;
    /// <summary>
    /// Margin warn (50.0) is set above margin lock (20.0). Daily loss 3.0, max drawdown 10.0 and
    /// max risk 2.0 sit alongside.
    /// </summary>
    [ObservableProperty]
    private double _portfolioDashboardMarginWarn = 50.0;
    [ObservableProperty]
    private double _portfolioDashboardMarginLock = 20.0;
    [ObservableProperty]
    private double _portfolioDashboardMaxRisk = 2.0;
    [ObservableProperty]
    private int _portfolioDashboardPosX = 5;
    [ObservableProperty]
    private int _portfolioDashboardPosY = 25;
    [ObservableProperty]
    private int _portfolioDashboardWidth = 835;
    [ObservableProperty]
    private int _portfolioDashboardTimer = 1;
    [ObservableProperty]
    private int _portfolioDashboardTheme = 6;
    /// <summary>
    /// Default tab of -1 and theme 6 are kept as given. The position, width, timer and status
    /// duration defaults are plain ints.
    /// </summary>
    [ObservableProperty]
    private int _portfolioDashboardDefaultTab = -1;
    [ObservableProperty]
    private int _portfolioDashboardStatusDuration = 5;
    [ObservableProperty]
    private bool _portfolioDashboardKillSwitch = true;
    [ObservableProperty]
    private bool _portfolioDashboardPersist = true;
    [ObservableProperty]
    private bool _portfolioDashboardStatusBar = true;

    // -- Enrichment: Grid Points Distance v3 --------------------------------
    [ObservableProperty]
    private double _gridPointsDistancePips = 100;
    /// <summary>
    /// Distance and volume sizing modes are free strings defaulting to "Scale". Both an increment
    /// and a scale value are kept for each, so either field always has a default.
    /// </summary>
    [ObservableProperty]
    private string _gridPointsDistanceSizing = "Scale";
    [ObservableProperty]
    private double _gridPointsDistanceIncrement = 50;
    [ObservableProperty]
    private double _gridPointsDistanceScale = 1.5;
    [ObservableProperty]
    private string _gridPointsVolumeSizing = "Scale";
    [ObservableProperty]
    private double _gridPointsVolumeIncrement = 0.01;
    [ObservableProperty]
    private double _gridPointsVolumeScale = 1.5;
    [ObservableProperty]
    private int _gridPointsMaxPositions = 10;
    [ObservableProperty]
    private bool _gridPointsPairClosing = true;
    [ObservableProperty]
    private double _gridPointsTpCurrency = 20;
    [ObservableProperty]
    private bool _gridPointsTrailStepWarn = true;
    [ObservableProperty]
    private int _gridPointsPendingExpiryBars = 24;
    /// <summary>
    /// The portfolio-wide maximum (30) is larger than the per-grid maximum of 10 positions.
    /// </summary>
    [ObservableProperty]
    private int _gridPointsPortfolioMaxTotalPositions = 30;
    [ObservableProperty]
    private double _gridPointsBasketDdPct = 15.0;
    /// <summary>
    /// The basket drawdown action selector defaults to 2 with a 15.0 percent level. Cooldown is
    /// held both as 12.0 hours and as 20 bars.
    /// </summary>
    [ObservableProperty]
    private int _gridPointsBasketDdAction = 2;
    [ObservableProperty]
    private double _gridPointsBasketDdCooldownHours = 12.0;
    [ObservableProperty]
    private int _gridPointsBasketDdCooldownBars = 20;
    [ObservableProperty]
    private double _gridPointsRrRatio = 1.5;

    // -- Enrichment: Grid ATR Distance v3 -----------------------------------
    [ObservableProperty]
    private int _gridAtrPeriod = 14;
    [ObservableProperty]
    private double _gridAtrStepMultiplier = 0.5;
    /// <summary>
    /// A double of 0.25 next to an ATR period of 14 and a step multiplier of 0.5. The remaining
    /// grid ATR fields mirror the points grid, except the distance increment, which is 0.25 instead
    /// of 50.
    /// </summary>
    [ObservableProperty]
    private double _gridAtrStepEmaAlpha = 0.25;
    [ObservableProperty]
    private string _gridAtrDistanceSizing = "Scale";
    [ObservableProperty]
    private double _gridAtrDistanceIncrement = 0.25;
    [ObservableProperty]
    private double _gridAtrDistanceScale = 1.5;
    [ObservableProperty]
    private string _gridAtrVolumeSizing = "Scale";
    [ObservableProperty]
    private double _gridAtrVolumeIncrement = 0.01;
    [ObservableProperty]
    private double _gridAtrVolumeScale = 1.5;
    [ObservableProperty]
    private int _gridAtrMaxPositions = 10;
    [ObservableProperty]
    private bool _gridAtrPairClosing = true;
    [ObservableProperty]
    private double _gridAtrTpCurrency = 20;
    [ObservableProperty]
    private bool _gridAtrTrailStepWarn = true;
    [ObservableProperty]
    private int _gridAtrPendingExpiryBars = 24;
    [ObservableProperty]
    private int _gridAtrPortfolioMaxTotalPositions = 30;
    [ObservableProperty]
    private double _gridAtrBasketDdPct = 15.0;
    [ObservableProperty]
    private int _gridAtrBasketDdAction = 2;
    [ObservableProperty]
    private double _gridAtrBasketDdCooldownHours = 12.0;
    [ObservableProperty]
    private int _gridAtrBasketDdCooldownBars = 20;
    [ObservableProperty]
    private double _gridAtrRrRatio = 1.5;

    // -- Enrichment: Position Control ---------------------------------------
    [ObservableProperty]
    private int _perStrategyMaxPositions = 3;

    // -- Enrichment: Multi-Symbol Strategy v3 -------------------------------
    [ObservableProperty]
    private bool _multiSymbolDefaultOn = true;
    /// <summary>
    /// One comma-separated string of symbols, not a list, so splitting and trimming are up to
    /// whatever reads it.
    /// </summary>
    [ObservableProperty]
    private string _multiSymbolSymbolList = "EURUSD,GBPUSD,USDJPY,XAUUSD";
    [ObservableProperty]
    private bool _multiSymbolEnableResolution = true;
    [ObservableProperty]
    private bool _multiSymbolDeduplicate = true;
    [ObservableProperty]
    private bool _multiSymbolSkipUnresolved = true;
    [ObservableProperty]
    private bool _multiSymbolUseDerivedMagic = true;
    [ObservableProperty]
    private bool _multiSymbolDashboardHedgingAware = true;
    [ObservableProperty]
    private bool _multiSymbolDashboardAware = true;
    [ObservableProperty]
    private bool _multiSymbolHedgingAware = true;
    [ObservableProperty]
    private bool _multiSymbolLogResolution = true;
    /// <summary>
    /// Integer allowance of 6 extra characters, next to several boolean switches that all default
    /// to true.
    /// </summary>
    [ObservableProperty]
    private int _multiSymbolMaxBrokerExtraChars = 6;
    [ObservableProperty]
    private bool _multiSymbolEnableTimer = true;
    /// <summary>
    /// Timer interval 1000 ms, history retry 300 s and pending-history log interval 3600 s. The
    /// multi-timeframe group below repeats these three values in its own fields.
    /// </summary>
    [ObservableProperty]
    private int _multiSymbolTimerMilliseconds = 1000;
    [ObservableProperty]
    private int _multiSymbolHistoryRetrySeconds = 300;
    [ObservableProperty]
    private int _multiSymbolPendingHistoryLogSeconds = 3600;

    // -- Enrichment: Multi-Timeframe Strategy v3 ----------------------------
    [ObservableProperty]
    private bool _multiTimeframeDefaultOn = true;
    /// <summary>
    /// Nine separate string slots, each defaulting to "OFF" rather than to an empty string.
    /// </summary>
    [ObservableProperty]
    private string _multiTimeframeSlot1 = "OFF";
    [ObservableProperty]
    private string _multiTimeframeSlot2 = "OFF";
    [ObservableProperty]
    private string _multiTimeframeSlot3 = "OFF";
    [ObservableProperty]
    private string _multiTimeframeSlot4 = "OFF";
    [ObservableProperty]
    private string _multiTimeframeSlot5 = "OFF";
    [ObservableProperty]
    private string _multiTimeframeSlot6 = "OFF";
    [ObservableProperty]
    private string _multiTimeframeSlot7 = "OFF";
    [ObservableProperty]
    private string _multiTimeframeSlot8 = "OFF";
    [ObservableProperty]
    private string _multiTimeframeSlot9 = "OFF";
    [ObservableProperty]
    private bool _multiTimeframeUseDerivedMagic = true;
    [ObservableProperty]
    private bool _multiTimeframeDeduplicate = true;
    [ObservableProperty]
    private bool _multiTimeframeDashboardAware = true;
    [ObservableProperty]
    private bool _multiTimeframeHedgingAware = true;
    [ObservableProperty]
    private bool _multiTimeframeEnableTimer = true;
    [ObservableProperty]
    private int _multiTimeframeTimerMilliseconds = 1000;
    [ObservableProperty]
    private int _multiTimeframeHistoryRetrySeconds = 300;
    [ObservableProperty]
    private int _multiTimeframePendingHistoryLogSeconds = 3600;

    /// <summary>
    /// `licenseManager` is optional and may arrive as null. It is passed straight to
    /// `SetLicenseManager`, so null handling belongs to that method.
    /// </summary>
    public PortfolioMergeViewModel(PortfolioMergeService portfolio, LicenseManager? licenseManager = null) {
        _portfolio = portfolio;
        // Passes no hedging engine and no dashboard injector, plus a `MoneyManagementInjector`
        // that is itself built without a dashboard injector. Casting each null to its type makes
        // the call bind to the constructor overload that takes those parameter types.
        _indicatorFramework = new IndicatorAndFrameworkService(portfolio, (HedgingConversionEngine?)null, new MoneyManagementInjector((DashboardInjector?)null), (DashboardInjector?)null, _metadata);
        // Called after both services exist and before any event subscription, so whatever it sets
        // is in place before change handlers are attached.
        SetLicenseManager(licenseManager);
        // Seeds one blank description line. This runs before `PropertyChanged` is subscribed, so
        // changes raised during seeding do not reach `PortfolioPropertyChanged`.
        AddMetadataLine(string.Empty);
        // Runs after the blank line is added, so the preview and budget reflect the seeded
        // one-line state rather than the initial zero-line text.
        UpdateMetadataPreview();
        // Any add, remove, replace, move or reset on the current `Files` collection calls
        // `InvalidateOutput(true)` and re-queries `MergeCommand.CanExecute`, so the merge
        // command's enabled state follows the file list.
        Files.CollectionChanged += (_, _) => { InvalidateOutput(true); MergeCommand.NotifyCanExecuteChanged(); };
        // Subscribed last, so every later change to any generated property in this class flows
        // into `PortfolioPropertyChanged`.
        PropertyChanged += PortfolioPropertyChanged;
    }
}

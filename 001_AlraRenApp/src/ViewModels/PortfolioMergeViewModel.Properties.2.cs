using CommunityToolkit.Mvvm.ComponentModel;

namespace AlraRen.App.ViewModels;

public partial class PortfolioMergeViewModel : ObservableObject
{
    /// <summary>
    /// Dashboard EA external variable surface — paireable avec
    /// <c>TC_Dashboard.mq5</c> onInit(). ATTENTION : le tab
    /// GridPoints a déjà SymbolA/SymbolB, LotA/LotB, MagicA/MagicB
    /// — donc le Dashboard reste distinct pour ne pas polluer
    /// l'export. Volontairement absent : message2 + message3 (les
    /// deux chaînes custom appendées en bas du panel, contenu user).
    /// </summary>
    [ObservableProperty] private string _portfolioDashboardName = "SELNOTO-Dashboard";
    /// <summary>
    /// The dashboard's external inputs are mirrored here under their own names, separate from the
    /// grid inputs that already use SymbolA/SymbolB, LotA/LotB and MagicA/MagicB, so the two sets
    /// stay apart in the export.
    /// </summary>
    [ObservableProperty] private string _portfolioDashboardDisplayName = "Session overview";
    [ObservableProperty] private string _portfolioDashboardDeveloperName = "SELNOTO";
    /// <summary>
    /// Zero is the default daily loss limit, while the drawdown and risk limits start at 5.
    /// </summary>
    [ObservableProperty] private double _portfolioDashboardDailyLoss = 0.0;
    [ObservableProperty] private double _portfolioDashboardMaxDd = 5.0;
    /// <summary>
    /// The margin warning default of 120 sits below the lock default of 150, so the warning comes
    /// before the lock.
    /// </summary>
    [ObservableProperty] private double _portfolioDashboardMarginWarn = 120.0;
    [ObservableProperty] private double _portfolioDashboardMarginLock = 150.0;
    [ObservableProperty] private double _portfolioDashboardMaxRisk = 5.0;
    /// <summary>
    /// Both position defaults are negative, unlike every other layout value here.
    /// </summary>
    [ObservableProperty] private int _portfolioDashboardPosX = -210;
    [ObservableProperty] private int _portfolioDashboardPosY = -170;
    [ObservableProperty] private int _portfolioDashboardWidth = 180;
    [ObservableProperty] private int _portfolioDashboardTimer = 1;
    [ObservableProperty] private int _portfolioDashboardTheme = 0;
    [ObservableProperty] private int _portfolioDashboardDefaultTab = 0;
    [ObservableProperty] private int _portfolioDashboardStatusDuration = 15;
    [ObservableProperty] private bool _portfolioDashboardKillSwitch = true;
    [ObservableProperty] private bool _portfolioDashboardPersist = false;
    [ObservableProperty] private bool _portfolioDashboardStatusBar = true;
    [ObservableProperty] private bool _portfolioDashboardTiledStart = false;

    /// <summary>
    /// GridPointsExecution extension external variable surface —
    /// paireable avec <c>Extensions/TC_GridPointsExecution.mq5</c>
    /// onInit(). Volontairement absent : <c>Symbol</c> (auto-tagué
    /// au target de l'extension au prepare, distinct sur chaque chart) et
    /// <c>SymbolList</c> (mode Monitor toggle user-runtime).
    /// Sentinelles <c>= 0</c> sur les paires currency / margin /
    /// frais : l'extension les résout au runtime.
    /// </summary>
    [ObservableProperty] private bool _gridPointsEnabled = true;
    [ObservableProperty] private bool _gridPointsDefOn = true;
    [ObservableProperty] private double _gridPointsDistancePips = 3.0;
    /// <summary>
    /// The sizing modes are free strings and must match names the extension accepts; nothing here
    /// checks them.
    /// </summary>
    [ObservableProperty] private string _gridPointsDistanceSizing = "Line";
    [ObservableProperty] private double _gridPointsDistanceIncrement = 3.0;
    [ObservableProperty] private double _gridPointsDistanceScale = 1.5;
    [ObservableProperty] private string _gridPointsVolumeSizing = "Exponential";
    [ObservableProperty] private double _gridPointsVolumeIncrement = 1.0;
    [ObservableProperty] private double _gridPointsVolumeScale = 0.2;
    /// <summary>
    /// Zero is a sentinel like the currency and margin values, left for the extension to resolve at
    /// runtime.
    /// </summary>
    [ObservableProperty] private double _gridPointsInitialLotOverride = 0.0;
    [ObservableProperty] private int _gridPointsMaxPositions = 10;
    [ObservableProperty] private double _gridPointsMinIntervalHours = 0.0;
    [ObservableProperty] private bool _gridPointsPairClosing = false;
    /// <summary>
    /// Zero here is a sentinel for the extension to resolve at runtime, like the other currency
    /// values.
    /// </summary>
    [ObservableProperty] private double _gridPointsTpCurrency = 0.0;
    [ObservableProperty] private double _gridPointsSlCurrency = 0.0;
}

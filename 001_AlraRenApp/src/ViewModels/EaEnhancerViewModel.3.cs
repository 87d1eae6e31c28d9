/*
 * Holds the observable state and startup wiring for a view model that reads MQL5 sources and
 * produces hedging, money-management, portfolio and protection variants. The constructor stores
 * the services, then subscribes to the view model's own PropertyChanged. Through that handler,
 * option edits reach NotifyInjectorOptionChanged, and edits to protection inputs discard stale
 * protection results. It also subscribes to license changes, so that views re-read
 * entitlement-dependent properties and commands. It mirrors MmEnable from the InjectorEnhancements
 * child model and starts salt and ledger loading without awaiting them. The fields below are
 * CommunityToolkit [ObservableProperty] backing fields, and their initializers are the defaults
 * shown before any user edit.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Compression;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlraRen.App.Services;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;
using MediaFontFamily = System.Windows.Media.FontFamily;
using AlraRen.Engine.EaEnhancement;
using AlraRen.Engine.BuildCenter;
using AlraRen.Engine.Shared;
using SystemThreadingChannels = System.Threading.Channels;

namespace AlraRen.App.ViewModels;

public partial class EaEnhancerViewModel : ObservableObject
{
    /// <summary>
    /// Created once per view model instance rather than injected, so every recognition call in this
    /// instance goes through the same recognizer object.
    /// </summary>
    private readonly SelnotoMql5EaRecognizer _selnotoRecognizer = new();
    /// <summary>
    /// WriteIndented gives readable JSON on save, and PropertyNameCaseInsensitive lets reads match
    /// property names whatever their casing.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// These raw source buffers start as empty strings rather than null, so length and emptiness
    /// checks work before any file is loaded.
    /// </summary>
    private string _hedgeSource = string.Empty;
    private string _injectorSource = string.Empty;
    private string _protectionSource = string.Empty;
    /// <summary>
    /// The list reference is readonly but its contents are not, so entries can still be added,
    /// removed or cleared. Each entry pairs a name with that file's source text.
    /// </summary>
    private readonly List<(string Name, string Source)> _portfolioFiles = [];
    /// <summary>
    /// Views see this collection only through the BulkOutputs read-only wrapper built in the
    /// constructor, so outside code cannot add or remove items.
    /// </summary>
    private readonly BatchObservableCollection<BulkOutputItem> _bulkOutputs = [];

    /// <summary>
    /// Six services are required. The optional ones default to null: dashboard and portfolioMerge
    /// get fresh instances when omitted, but licenseManager, buildService, handoffBus and
    /// buildSession stay null, so code using them must check first.
    /// </summary>
    public EaEnhancerViewModel(
        EaEnhancementPipeline pipeline,
        MoneyManagementInjector mmInjector,
        MetadataService metadata,
        PortfolioMergeService portfolio,
        ProtectionService protection,
        IConfigPersistence configPersistence,
        DashboardInjector? dashboard = null,
        PortfolioMergeViewModel? portfolioMerge = null,
        Services.LicenseManager? licenseManager = null,
        IEaBuildService? buildService = null,
        IWorkspaceHandoffBus? handoffBus = null,
        BuildCenterSessionState? buildSession = null)
    {
        // Marks are placed before each step that can fail, so the last mark reached narrows down
        // where construction stopped.
        CrashBreadcrumbs.Mark("EaEnhancerViewModel.ctor:start");
        _pipeline = pipeline; _mmInjector = mmInjector; _metadata = metadata; _portfolio = portfolio; _protection = protection; _configPersistence = configPersistence;
        // A missing dashboard injector is replaced with a default instance, so _dashboard is
        // non-null after construction.
        _dashboard = dashboard ?? new DashboardInjector();
        _licenseManager = licenseManager;
        _buildService = buildService;
        _handoffBus = handoffBus;
        _buildSession = buildSession;
        // ReadOnlyObservableCollection wraps the backing collection instead of copying it, so
        // items added to _bulkOutputs show up in BulkOutputs and raise its change events.
        BulkOutputs = new ReadOnlyObservableCollection<BulkOutputItem>(_bulkOutputs);
        // The handler is attached before the constructor adds its blank description line, so that
        // first Add also runs DescriptionLines_CollectionChanged.
        MmDescriptionLines.CollectionChanged += DescriptionLines_CollectionChanged;
        // && binds tighter than ||, so the test reads (starts with Mm and not MmDashboard) or
        // starts with Enh. For example, MmRiskPctEquity and EnhGlobalExitsSl notify the injector,
        // MmDashboardTheme does not, and MmIconFilename or MmDescriptionPreview do because they
        // only need the Mm prefix.
        PropertyChanged += (_, e) =>
        {
            // A null name, which signals that all properties changed, becomes empty. An empty name
            // matches no prefix and, unless the set holds an empty string, no protection input.
            var name = e.PropertyName ?? string.Empty;
            if (name.StartsWith("Mm", StringComparison.Ordinal) && !name.StartsWith("MmDashboard", StringComparison.Ordinal) ||
                name.StartsWith("Enh", StringComparison.Ordinal))
            {
                NotifyInjectorOptionChanged();
            }
            // A change to any protection input makes earlier protection output and preview stale.
            // The counter is bumped atomically, and both results are cleared and hidden.
            if (ProtectionInputPropertyNames.Contains(name))
            {
                Interlocked.Increment(ref _protectionInputsGeneration);
                ProtectionOutput = string.Empty;
                HasProtectionOutput = false;
                ProtectionPreview = string.Empty;
                ProtectionPreviewVisible = false;
                // Cancellation only happens while protection processing is running. The
                // null-conditional call covers the case where no operation token source exists.
                if (_protectionProcessing) _operationCts?.Cancel();
            }
        };
        // Without a license manager there are no entitlement changes to react to, so the
        // subscription is skipped.
        if (_licenseManager is not null)
        {
            // The listed properties are derived from license state, so their change events are
            // raised by hand here. The child models get the manager again, and each command
            // re-queries CanExecute so buttons enable or disable to match.
            _licenseManager.LicenseStateChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(CanExportSource));
                OnPropertyChanged(nameof(ShowGeneratedSource));
                OnPropertyChanged(nameof(ShowHedgeSourceOutput));
                OnPropertyChanged(nameof(ShowHedgeOutputCode));
                OnPropertyChanged(nameof(HedgeOutputToggleLabel));
                OnPropertyChanged(nameof(ShowInjectorSourceOutput));
                OnPropertyChanged(nameof(ShowInjectorOutputCode));
                OnPropertyChanged(nameof(InjectorOutputToggleLabel));
                OnPropertyChanged(nameof(ShowProtectionSourceOutput));
                OnPropertyChanged(nameof(ShowProtectionOutputCode));
                OnPropertyChanged(nameof(ProtectionOutputToggleLabel));
                OnPropertyChanged(nameof(ShowProtectionPreviewPane));
                OnPropertyChanged(nameof(HasProtectionPreview));
                OnPropertyChanged(nameof(CurrentBuildEntitlement));
                OnPropertyChanged(nameof(BuildEntitlementCaption));
                OnPropertyChanged(nameof(PrimaryBuildLabel));
                PortfolioMerge?.SetLicenseManager(_licenseManager);
                InjectorEnhancements?.SetLicenseManager(_licenseManager);
                ExportBulkZipCommand.NotifyCanExecuteChanged();
                SaveHedgeOutputCommand.NotifyCanExecuteChanged();
                CopyHedgeOutputCommand.NotifyCanExecuteChanged();
                ToggleHedgeOutputCommand.NotifyCanExecuteChanged();
                SaveInjectorOutputCommand.NotifyCanExecuteChanged();
                CopyInjectorOutputCommand.NotifyCanExecuteChanged();
                ToggleInjectorOutputCommand.NotifyCanExecuteChanged();
                SavePortfolioOutputCommand.NotifyCanExecuteChanged();
                CopyPortfolioOutputCommand.NotifyCanExecuteChanged();
                GenerateProtectionPreviewCommand.NotifyCanExecuteChanged();
                ProtectGeneratedEaCommand.NotifyCanExecuteChanged();
                InjectProtectionCommand.NotifyCanExecuteChanged();
                SaveProtectionOutputCommand.NotifyCanExecuteChanged();
                CopyProtectionOutputCommand.NotifyCanExecuteChanged();
                ToggleProtectionOutputCommand.NotifyCanExecuteChanged();
                CopyProtectionPreviewCommand.NotifyCanExecuteChanged();
                ToggleProtectionPreviewCommand.NotifyCanExecuteChanged();
                // When source export is no longer allowed, visible generated source is cleared and
                // protection results are emptied. HasProtectionOutput is notified explicitly
                // because a generated setter raises nothing if the value was already false.
                if (!CanExportSource)
                {
                    ClearUserVisibleSourceOnEntitlementLoss();
                    ProtectionOutput = string.Empty;
                    ProtectionPreview = string.Empty;
                    ProtectionPreviewVisible = false;
                    HasProtectionOutput = false;
                    OnPropertyChanged(nameof(HasProtectionOutput));
                }
            };
        }
        // InjectorEnhancements is built before PortfolioMerge. Its MmEnable is seeded from this
        // model's MmEnable, which defaults to true.
        InjectorEnhancements = new PortfolioMergeViewModel(_portfolio, _licenseManager);
        InjectorEnhancements.MmEnable = MmEnable;
        // For MmEnable and the two grid flags, only MmEnable is copied back. The inequality check
        // skips a redundant set. Any property change on the child, named or not, still calls
        // NotifyInjectorOptionChanged.
        InjectorEnhancements.PropertyChanged += (_, e) => 
        { 
            if (e.PropertyName == nameof(PortfolioMergeViewModel.MmEnable) || 
                e.PropertyName == nameof(PortfolioMergeViewModel.GridPointsEnabled) ||
                e.PropertyName == nameof(PortfolioMergeViewModel.GridAtrEnabled))
            {
                 if (MmEnable != InjectorEnhancements.MmEnable)
                 {
                     MmEnable = InjectorEnhancements.MmEnable;
                 }
            }
            NotifyInjectorOptionChanged();
        };
        // An injected PortfolioMerge did not receive the license manager at construction, so
        // SetLicenseManager is called on whichever instance ends up here.
        PortfolioMerge = portfolioMerge ?? new PortfolioMergeViewModel(portfolio, _licenseManager);
        PortfolioMerge.SetLicenseManager(_licenseManager);
        // Both child events are routed to handlers here, so portfolio actions can start protection
        // or compile-only builds on this model.
        PortfolioMerge.SendToProtectionRequested += OnPortfolioSendToProtectionRequested;
        PortfolioMerge.CompileOnlyBuildRequested += OnPortfolioCompileOnlyBuildRequested;
        CrashBreadcrumbs.Mark("EaEnhancerViewModel.ctor:before-ProtectionSalt");
        // A fresh GUID gives ProtectionSalt a non-empty value straight away.
        // InitializeProtectionSaltAsync is started but not awaited, so the constructor returns
        // before it finishes.
        ProtectionSalt = Guid.NewGuid().ToString();
        _ = InitializeProtectionSaltAsync();
        CrashBreadcrumbs.Mark("EaEnhancerViewModel.ctor:before-RestoreProtectionLedger");
        // Ledger restore is also not awaited. ProtectionLedger can still be empty when the view
        // first binds.
        _ = RestoreProtectionLedgerAsync();
        CrashBreadcrumbs.Mark("EaEnhancerViewModel.ctor:before-UpdateDescriptionPreview");
        // One empty description line is seeded so the editor starts with a row.
        // UpdateDescriptionPreview then fills the preview and budget from it.
        MmDescriptionLines.Add(new MetadataDescriptionLine(string.Empty));
        UpdateDescriptionPreview();
        CrashBreadcrumbs.Mark("EaEnhancerViewModel.ctor:end");
    }

    /// <summary>
    /// Status text starts as "Ready" until an operation reports otherwise.
    /// </summary>
    [ObservableProperty]
    private string _statusMessage = "Ready";

    /// <summary>
    /// The hedge tab starts in single-file mode. The bulk fields further down serve the other mode.
    /// </summary>
    [ObservableProperty]
    private bool _hedgeSingleMode = true;

    [ObservableProperty]
    private string _hedgeFileName = string.Empty;

    /// <summary>
    /// HedgeSourceText is a bindable property, separate from the private _hedgeSource buffer above.
    /// </summary>
    [ObservableProperty]
    private string _hedgeSourceText = string.Empty;

    [ObservableProperty]
    private string _hedgeFileSize = string.Empty;

    /// <summary>
    /// Default output file names; each enhancement kind has its own so outputs do not overwrite one
    /// another.
    /// </summary>
    [ObservableProperty]
    private string _hedgeOutputFileName = "SELNOTO-Pro-Hedging-Enhanced.mq5";

    [ObservableProperty]
    private string _hedgeOutput = string.Empty;

    /// <summary>
    /// "-" is shown until a run fills in line and change counts.
    /// </summary>
    [ObservableProperty]
    private string _hedgeLines = "-";

    [ObservableProperty]
    private string _hedgeChanges = "-";

    /// <summary>
    /// Replacing one of these collections raises PropertyChanged, while adding to or removing from
    /// it raises only CollectionChanged.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _hedgeFindings = [];

    [ObservableProperty]
    private ObservableCollection<string> _hedgeChangeLog = [];

    [ObservableProperty]
    private string _hedgeRecognitionStatus = "No SELNOTO Pro source loaded.";

    /// <summary>
    /// All seven hedge option flags start enabled.
    /// </summary>
    [ObservableProperty] private bool _hopt1 = true;
    [ObservableProperty] private bool _hopt2 = true;
    [ObservableProperty] private bool _hopt3 = true;
    [ObservableProperty] private bool _hopt4 = true;
    [ObservableProperty] private bool _hopt5 = true;
    [ObservableProperty] private bool _hopt6 = true;
    [ObservableProperty] private bool _hopt7 = true;

    /// <summary>
    /// The suffix starts as "-Hedged".
    /// </summary>
    [ObservableProperty]
    private string _bulkSuffix = "-Hedged";

    [ObservableProperty]
    private ObservableCollection<BulkFileItem> _bulkFiles = [];
    [ObservableProperty]
    private string _bulkOutputSummary = string.Empty;

    [ObservableProperty]
    private string _injectorFileName = string.Empty;

    [ObservableProperty]
    private string _injectorFileSize = string.Empty;

    [ObservableProperty]
    private string _injectorOutputFileName = "SELNOTO-Pro-Money-Management-Enhanced.mq5";

    [ObservableProperty]
    private string _injectorOutput = string.Empty;

    [ObservableProperty]
    private string _injectorLines = "-";

    [ObservableProperty]
    private ObservableCollection<string> _injectorChangeLog = [];

    [ObservableProperty]
    private string _injectorRecognitionStatus = "No SELNOTO Pro source loaded.";

    [ObservableProperty]
    private ObservableCollection<string> _injectorFindings = [];

    /// <summary>
    /// Every money-management field here has the Mm prefix, so editing any of them reaches
    /// NotifyInjectorOptionChanged through the constructor's handler. MmMethod is an int selector
    /// that starts at 1.
    /// </summary>
    [ObservableProperty] private bool _mmEnable = true;
    [ObservableProperty] private int _mmMethod = 1;
    [ObservableProperty] private double _mmFixedSize = 0.10;
    [ObservableProperty] private double _mmRiskPctEquity = 2.0;
    [ObservableProperty] private int _mmSlPtsEquity = 500;
    [ObservableProperty] private double _mmRiskPctBalance = 2.0;
    [ObservableProperty] private int _mmSlPtsBalance = 500;
    [ObservableProperty] private double _mmBaseEquity = 10000.0;
    [ObservableProperty] private double _mmBaseLotSize = 0.1;
    [ObservableProperty] private double _mmMinLots = 0.01;
    [ObservableProperty] private double _mmMaxLots = 10.0;
    [ObservableProperty] private double _mmLotsIfNoMm = 0.1;
    [ObservableProperty] private int _mmDecimals = 2;

    /// <summary>
    /// These Mart fields also carry the Mm prefix and trigger the same injector notification.
    /// MmMartSeparateByDir starts true.
    /// </summary>
    [ObservableProperty] private double _mmMartLotsStart = 0.10;
    [ObservableProperty] private double _mmMartMultiplier = 2.0;
    [ObservableProperty] private double _mmMartMaxRiskReset = 500.0;
    [ObservableProperty] private int _mmMartSlPtsFallback = 500;
    [ObservableProperty] private bool _mmMartSeparateByDir = true;

    /// <summary>
    /// Enh-prefixed fields trigger the injector notification through the handler's second prefix
    /// test.
    /// </summary>
    [ObservableProperty] private string _enhEnrichCommentMode = "input";
    [ObservableProperty] private string _enhEnrichCommentText = "SELNOTO";
    [ObservableProperty] private string _enhEnrichCommentGroup = "══════ Custom Comment ══════";
    [ObservableProperty] private int _enhGlobalNBarsCount = 20;
    [ObservableProperty] private int _enhGlobalExitsSl = 15000;
    [ObservableProperty] private int _enhGlobalRegimeP0 = 14;
    [ObservableProperty] private int _enhGlobalRegimeP1 = 20;
    [ObservableProperty] private int _enhGlobalRegimeP2 = 3;
    [ObservableProperty] private double _enhGlobalRegimeP3 = 10.0;
    [ObservableProperty] private double _enhGlobalRegimeP4 = 6.0;
    [ObservableProperty] private int _enhGlobalRegimeP5 = 1;

    #region Metadata & Branding

    /// <summary>
    /// Icon and description fields share the Mm prefix, so branding edits also count as injector
    /// option changes.
    /// </summary>
    [ObservableProperty]
    private string _mmIconFilename = string.Empty;

    [ObservableProperty]
    private string _mmIconSourcePath = string.Empty;

    /// <summary>
    /// The icon path mode and description mode are plain strings. The values "images" and "budget"
    /// are the starting selections.
    /// </summary>
    [ObservableProperty]
    private string _mmIconPathMode = "images";

    [ObservableProperty]
    private string _mmDescMode = "budget";

    [ObservableProperty]
    private ObservableCollection<MetadataDescriptionLine> _mmDescriptionLines = [];

    [ObservableProperty]
    private string _mmDescriptionPreview = string.Empty;

    /// <summary>
    /// The budget text uses a used / limit form and starts at zero used. The constructor recomputes
    /// it through UpdateDescriptionPreview.
    /// </summary>
    [ObservableProperty]
    private string _mmDescriptionBudget = "0 / 511";

    /// <summary>
    /// The panel starts as "portfolio", matching the default DashboardSettingsSummary text.
    /// </summary>
    [ObservableProperty]
    private string _dashboardPanel = "portfolio";

    /// <summary>
    /// Portfolio dashboard fields start with "Portfolio", so the handler's prefix rules do not fire
    /// for them and their edits do not notify the injector.
    /// </summary>
    [ObservableProperty]
    private bool _portfolioDashboardEnabled = true;

    [ObservableProperty]
    private string _portfolioDashboardDisplayName = "GARRADEX Portfolio Dashboard";

    [ObservableProperty]
    private string _portfolioDashboardObjectName = "GARRADEX_Dash";

    [ObservableProperty]
    private string _portfolioDashboardDeveloperName = string.Empty;

    [ObservableProperty]
    private double _portfolioDashboardDailyLoss = 3.0;

    [ObservableProperty]
    private double _portfolioDashboardMaxDd = 10.0;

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
    /// The default tab starts at -1 rather than a tab position, for both dashboards.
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

    /// <summary>
    /// MmDashboard-prefixed fields are excluded from injector notification by the handler, even
    /// though they also start with Mm.
    /// </summary>
    [ObservableProperty]
    private bool _mmDashboardEnabled = true;

    [ObservableProperty]
    private string _mmDashboardDisplayName = "GARRADEX MM Dashboard";

    [ObservableProperty]
    private string _mmDashboardNameFallback = "GARRADEX_Dash";

    [ObservableProperty]
    private double _mmDashboardDailyLoss = 3.0;

    [ObservableProperty]
    private double _mmDashboardMaxDd = 10.0;

    [ObservableProperty]
    private double _mmDashboardMarginWarn = 50.0;

    [ObservableProperty]
    private double _mmDashboardMarginLock = 20.0;

    [ObservableProperty]
    private double _mmDashboardMaxRisk = 2.0;

    [ObservableProperty]
    private int _mmDashboardPosX = 5;

    [ObservableProperty]
    private int _mmDashboardPosY = 25;

    [ObservableProperty]
    private int _mmDashboardWidth = 835;

    [ObservableProperty]
    private int _mmDashboardTimer = 1;

    [ObservableProperty]
    private int _mmDashboardTheme = 6;

    [ObservableProperty]
    private int _mmDashboardDefaultTab = -1;

    [ObservableProperty]
    private int _mmDashboardStatusDuration = 5;

    [ObservableProperty]
    private bool _mmDashboardKillSwitch = true;

    [ObservableProperty]
    private bool _mmDashboardPersist = true;

    [ObservableProperty]
    private bool _mmDashboardStatusBar = true;

    /// <summary>
    /// MmCsvLoggerFile starts with Mm but not MmDashboard, so changing it does notify the injector.
    /// </summary>
    [ObservableProperty]
    private string _mmCsvLoggerFile = "EAPerformance.csv";

    [ObservableProperty]
    private string _dashboardSettingsSummary = "Live dashboard settings: portfolio";


    #endregion

    #region Portfolio

    [ObservableProperty]
    private ObservableCollection<PortfolioFileItem> _portfolioItems = [];

    /// <summary>
    /// The base magic number starts at 10001, and PortfolioAutoHedge starts on.
    /// </summary>
    [ObservableProperty]
    private int _portfolioBaseMagic = 10001;

    [ObservableProperty]
    private bool _portfolioAutoHedge = true;

    [ObservableProperty]
    private string _portfolioOutputFileName = "SELNOTO-Pro-Portfolio-Enhanced.mq5";

    [ObservableProperty]
    private string _portfolioOutput = string.Empty;

    [ObservableProperty]
    private ObservableCollection<string> _portfolioFindings = [];

    #endregion

    #region EA Protection

    [ObservableProperty]
    private string _protectionBrand = string.Empty;

    /// <summary>
    /// This empty default is replaced with a GUID during construction, before the async salt
    /// initialization runs.
    /// </summary>
    [ObservableProperty]
    private string _protectionSalt = string.Empty;

    [ObservableProperty]
    private string _protectionPassphrase = string.Empty;

    [ObservableProperty]
    private string _protectionIdentityStatus = "Not loaded";

    [ObservableProperty]
    private string _protectionLicensorId = string.Empty;

    [ObservableProperty]
    private string _protectionAccount = string.Empty;

    [ObservableProperty]
    private string _protectionEaName = string.Empty;

    [ObservableProperty]
    private string _protectionInjectEaName = string.Empty;

    [ObservableProperty]
    private string _protectionBroker = string.Empty;

    [ObservableProperty]
    private string _protectionServer = string.Empty;

    [ObservableProperty]
    private string _protectionLicenseType = "MONTHLY";

    /// <summary>
    /// DateTime.Today is read when the view model is built, so the default expiry is 31 days after
    /// that day at midnight local time; for a build on the 1st of a 31-day month, that is the 1st
    /// of the next month.
    /// </summary>
    [ObservableProperty]
    private DateTime _protectionExpiry = DateTime.Today.AddDays(31);

    [ObservableProperty]
    private string _protectionCustomer = string.Empty;

    [ObservableProperty]
    private string _protectionEmail = string.Empty;

    /// <summary>
    /// The license variable name starts as "Lic", and lock and fail modes start as "broker" and
    /// "stop".
    /// </summary>
    [ObservableProperty]
    private string _protectionVariableName = "Lic";

    [ObservableProperty]
    private string _protectionLockMode = "broker";

    [ObservableProperty]
    private string _protectionFailMode = "stop";

    [ObservableProperty]
    private int _protectionTickInterval = 1000;

    [ObservableProperty]
    private int _protectionTimerSeconds = 300;

    /// <summary>
    /// All nine protection layer flags start enabled.
    /// </summary>
    [ObservableProperty] private bool _protectionLayer1 = true;
    [ObservableProperty] private bool _protectionLayer2 = true;
    [ObservableProperty] private bool _protectionLayer3 = true;
    [ObservableProperty] private bool _protectionLayer4 = true;
    [ObservableProperty] private bool _protectionLayer5 = true;
    [ObservableProperty] private bool _protectionLayer6 = true;
    [ObservableProperty] private bool _protectionLayer7 = true;
    [ObservableProperty] private bool _protectionLayer8 = true;
    [ObservableProperty] private bool _protectionLayer9 = true;

    [ObservableProperty]
    private bool _protectionExpiryEnforcement = true;

    [ObservableProperty]
    private bool _protectionClockRollback = true;

    [ObservableProperty]
    private bool _protectionLogInit = true;

    [ObservableProperty]
    private bool _protectionPreserveExistingPositionManagement = true;

    /// <summary>
    /// The dead-function count starts at 3 and the warning window at 7.
    /// </summary>
    [ObservableProperty]
    private int _protectionDeadFunctions = 3;

    [ObservableProperty]
    private int _protectionWarnDays = 7;

    [ObservableProperty]
    private string _protectionFileName = string.Empty;

    [ObservableProperty]
    private string _protectionFileSize = string.Empty;

    /// <summary>
    /// Recognition status starts with a not-loaded message until a source is recognized.
    /// </summary>
    [ObservableProperty]
    private string _protectionRecognitionStatus = "No SELNOTO Pro source loaded.";

    [ObservableProperty]
    private string _protectionVariant = string.Empty;

    [ObservableProperty]
    private string _protectionPreview = string.Empty;

    [ObservableProperty]
    private string _protectionOutputFileName = "SELNOTO-Pro-Protection-Enhanced.mq5";

    [ObservableProperty]
    private string _protectionOutput = string.Empty;

    [ObservableProperty]
    private ObservableCollection<string> _protectionChangeLog = [];

    [ObservableProperty]
    private string _protectionGeneratedCode = string.Empty;

    [ObservableProperty]
    private string _protectionCodeVerification = string.Empty;

    [ObservableProperty]
    private string _protectionCodeDetails = string.Empty;

    [ObservableProperty]
    private string _protectionCodeLengthWarning = string.Empty;

    [ObservableProperty]
    private string _protectionPassphraseStrengthLevel = string.Empty;

    /// <summary>
    /// This ledger collection is filled by the ledger restore that the constructor starts without
    /// awaiting.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ProtectionRecord> _protectionLedger = [];

    [ObservableProperty]
    private string _protectionLedgerSearch = string.Empty;

    /// <summary>
    /// The status filter starts at "all", and the search and watermark query start empty.
    /// </summary>
    [ObservableProperty]
    private string _protectionLedgerStatusFilter = "all";

    [ObservableProperty]
    private string _protectionWatermarkQuery = string.Empty;

    /// <summary>
    /// Renewal fields start empty except the license type, which matches the issuing default of
    /// "MONTHLY".
    /// </summary>
    [ObservableProperty]
    private string _protectionRenewalExpiry = string.Empty;

    [ObservableProperty]
    private string _protectionRenewalLicenseType = "MONTHLY";

    [ObservableProperty]
    private string _protectionRenewalNote = string.Empty;

    [ObservableProperty]
    private string _protectionRenewalCode = string.Empty;

    [ObservableProperty]
    private string _protectionRenewalRecordId = string.Empty;

    /// <summary>
    /// A plain field, not an observable property, so changes inside this state object raise no
    /// property notifications on the view model.
    /// </summary>
    private readonly EaEnhancementState _protectionState = new();

    /// <summary>
    /// MmOutputName has the Mm prefix, so setting it also runs NotifyInjectorOptionChanged through
    /// the constructor's handler.
    /// </summary>
    [ObservableProperty]
    private string _mmOutputName = string.Empty;

    #endregion
}

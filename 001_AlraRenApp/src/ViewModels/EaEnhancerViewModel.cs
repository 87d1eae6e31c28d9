using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlraRen.Engine.BuildCenter;
using AlraRen.Engine.EaEnhancement;
using AlraRen.Engine.Shared;
using Microsoft.Win32;

namespace AlraRen.App.ViewModels;

/// <summary>EA Enhancer ViewModel — MQL5 source processing workflows</summary>
public partial class EaEnhancerViewModel : ObservableObject
{
    /// <summary>
    /// Engine services, like the licence, build, handoff and session services, arrive through the
    /// constructor.
    /// </summary>
    private readonly EaEnhancementPipeline _pipeline;
    private readonly MoneyManagementInjector _mmInjector;
    private readonly MetadataService _metadata;
    private readonly PortfolioMergeService _portfolio;
    private readonly ProtectionService _protection;
    private readonly IConfigPersistence _configPersistence;
    private readonly DashboardInjector _dashboard;
    private readonly Services.LicenseManager _licenseManager;
    private readonly AlraRen.Engine.BuildCenter.IEaBuildService _buildService;
    private readonly IWorkspaceHandoffBus _handoffBus;
    private readonly Services.BuildCenterSessionState _buildSession;

    /// <summary>
    /// Kept outside the observable ProtectionOutput so the last generated protection source stays
    /// available even when the view must not display it.
    /// </summary>
    private string? _lastInternalProtectionGeneratedSource;
    public PortfolioMergeViewModel InjectorEnhancements { get; }
    public PortfolioMergeViewModel PortfolioMerge { get; }
    public ReadOnlyObservableCollection<BulkOutputItem> BulkOutputs { get; }

    [ObservableProperty]
    private int _selectedPanelIndex;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelOperationCommand))]
    private bool isBusy;

    [ObservableProperty] private int _operationProgress;
    private CancellationTokenSource? _operationCts;

    /// <summary>Maximum UTF-8 byte length of pasted source text, per Hedge/Injector panel.</summary>
    private const int MaxPastedSourceUtf8Bytes = 8 * 1024 * 1024;

    /// <summary>Maximum size (bytes) of a user-selected icon image loaded via the Money Managements Icon control.</summary>
    private const long MaxIconBytes = 4L * 1024 * 1024;

    // Per-panel (Hedge / Injector) load generations. A file-load task captures its
    // panel's generation when it starts and re-checks it after a cancellation -- a
    // plain bool captured at start would be stale if the user cancels and restarts
    // the same panel's load before the first task's catch branch runs.
    private long _hedgeImportGeneration;
    /// <summary>
    /// Each load generation belongs to one panel, so cancelling and restarting the Protection load
    /// never invalidates a running Hedge or Injector load.
    /// </summary>
    private long _injectorImportGeneration;
    private long _protectionImportGeneration;
    /// <summary>
    /// The bulk import follows the same generation rule as the per-panel loads.
    /// </summary>
    private long _bulkGeneration;

    /// <summary>
    /// One token source per import, kept apart from _operationCts, so cancelling one panel's file
    /// load leaves other panels' loads and the main operation running.
    /// </summary>
    private CancellationTokenSource? _hedgeImportCts;
    private CancellationTokenSource? _injectorImportCts;
    private CancellationTokenSource? _protectionImportCts;
    private CancellationTokenSource? _bulkImportCts;
    /// <summary>
    /// Held as an int rather than a bool so it can serve as a 0/1 guard that at most one ledger
    /// write runs at a time.
    /// </summary>
    private int _protectionLedgerWriteInProgress;

    // Per-panel processing-input generations. These advance whenever the user edits
    // one of the panel's working inputs -- the pasted source text, the selected file
    // path, or an options control -- so a processing task can tell whether the inputs
    // that started it are still current when it completes.
    private long _hedgeSourceGeneration;
    private long _injectorSourceGeneration;
    private long _protectionSourceGeneration;
    /// <summary>
    /// Protection tracks the source and its other inputs separately, so a result can be judged
    /// stale on either count.
    /// </summary>
    private long _protectionInputsGeneration;
    /// <summary>
    /// Options generations let a result be dropped when only the options changed while the source
    /// itself did not.
    /// </summary>
    private long _injectorOptionsGeneration;
    private long _hedgeOptionsGeneration;

    // Per-panel in-flight processing flags.
    private bool _hedgeProcessing;
    private bool _bulkProcessing;
    private bool _injectorProcessing;
    private bool _protectionProcessing;

    [ObservableProperty] private bool _hasBuildDetails;

    [ObservableProperty] private bool _isBuilding;

    [ObservableProperty] private bool _hasHedgeFile;
    [ObservableProperty] private bool _hasHedgeOutput;
    [ObservableProperty] private bool _hedgeOutputVisible;
    [ObservableProperty] private bool _isHedgeSourceRecognized;
    [ObservableProperty] private bool _hasBulkOutput;

    [ObservableProperty] private bool _hasInjectorFile;
    [ObservableProperty] private bool _hasInjectorOutput;
    [ObservableProperty] private bool _injectorOutputVisible;
    [ObservableProperty] private bool _isInjectorSourceRecognized;
    [ObservableProperty] private int _mmPropMode;
    [ObservableProperty] private int _mmMartMaxSteps;
    [ObservableProperty] private int _mmMartScopeMode;
    [ObservableProperty] private bool _enhVerbose;
    [ObservableProperty] private bool _enhEnrichComment;
    [ObservableProperty] private bool _mmAllowMartingale;
    [ObservableProperty] private bool _enhGlobalNBars;
    [ObservableProperty] private bool _enhGlobalExits;
    [ObservableProperty] private int _enhGlobalExitsTp;
    [ObservableProperty] private int _enhGlobalExitsBe;
    [ObservableProperty] private bool _enhGlobalRegime;
    [ObservableProperty] private bool _enhHudDisable;
    [ObservableProperty] private bool _mmIconEnable;
    [ObservableProperty] private bool _mmDescEnable;
    /// <summary>
    /// Guards re-entry while description lines are being rewritten, so the change handler does not
    /// fire again on its own edit.
    /// </summary>
    private bool _normalizingDescriptionLines;
    [ObservableProperty] private bool _portfolioDashboardDefaultOn;
    [ObservableProperty] private bool _portfolioDashboardTiledStart;
    [ObservableProperty] private bool _mmDashboardDefaultOn;
    [ObservableProperty] private bool _mmDashboardTiledStart;
    [ObservableProperty] private bool _portfolioSymbolOverrides;
    [ObservableProperty] private bool _portfolioPeriodOverrides;
    [ObservableProperty] private bool _hasPortfolioOutput;

    // ── Protection mode ──
    [ObservableProperty] private bool _protectionSaltReady;
    [ObservableProperty] private bool _protectionIdentityLoaded;
    [ObservableProperty] private bool _protectionLayer10;
    [ObservableProperty] private bool _hasProtectionFile;
    [ObservableProperty] private bool _isProtectionSourceRecognized;
    [ObservableProperty] private bool _hasProtectionOutput;
    [ObservableProperty] private bool _protectionPreviewVisible;
    [ObservableProperty] private bool _protectionOutputVisible;
    [ObservableProperty] private int _protectionPassphraseStrength;
    [ObservableProperty] private bool _protectionPassphraseVisible;
    [ObservableProperty] private ProtectionRecord? _protectionWatermarkResult;
    /// <summary>
    /// Holds the last deleted ledger record so it can be put back later.
    /// </summary>
    private ProtectionRecord? _lastDeletedLedgerRecord;
    private ProtectionRecord? _pendingRenewalRecord;

    public bool ShowGeneratedSource => CanExportSource;
    public bool ShowHedgeSourceOutput => CanExportSource && HasHedgeOutput;
    public bool ShowHedgeOutputCode => ShowHedgeSourceOutput && HedgeOutputVisible;
    public string HedgeOutputToggleLabel => HedgeOutputVisible ? "Hide code" : "Show code";
    public bool ShowInjectorSourceOutput => CanExportSource && HasInjectorOutput;
    public bool ShowInjectorOutputCode => ShowInjectorSourceOutput && InjectorOutputVisible;
    public string InjectorOutputToggleLabel => InjectorOutputVisible ? "Hide code" : "Show code";
    /// <summary>
    /// Protection also requires non-empty ProtectionOutput, so a set HasProtectionOutput flag with
    /// no text still shows nothing.
    /// </summary>
    public bool ShowProtectionSourceOutput => CanExportSource && HasProtectionOutput && !string.IsNullOrEmpty(ProtectionOutput);
    public bool ShowProtectionOutputCode => ShowProtectionSourceOutput && ProtectionOutputVisible;
    public string ProtectionOutputToggleLabel => ProtectionOutputVisible ? "Hide code" : "Show code";
    // True only while ProtectionPreviewVisible is on AND a preview snapshot
    // exists. Always false when protection can't export source.
    public bool ShowProtectionPreviewPane => CanExportSource && ProtectionPreviewVisible && !string.IsNullOrEmpty(ProtectionPreview);
    public string ProtectionPreviewToggleLabel => ProtectionPreviewVisible ? "Hide preview" : "Show preview";
    public bool HasProtectionPreview => CanExportSource && !string.IsNullOrWhiteSpace(ProtectionPreview);

    public string BuildEntitlementCaption => CurrentBuildEntitlement.Message;
    /// <summary>
    /// The label follows the same entitlement: without source export the primary action is the
    /// compiled EX5 build only.
    /// </summary>
    public string PrimaryBuildLabel => !CurrentBuildEntitlement.CanExportSource
        ? "Build EX5"
        : "Build Enhanced EA";

    /// <summary>
    /// Resolved on every read: the build service's entitlement when one is injected, otherwise a
    /// fresh EntitlementService resolves the current licence result alone, so a null service or
    /// manager still yields an entitlement rather than null.
    /// </summary>
    public BuildEntitlement CurrentBuildEntitlement =>
        _buildService?.GetEntitlement(_licenseManager?.Result, _licenseManager?.StoredLicenseKey)
        ?? new AlraRen.Engine.BuildCenter.EntitlementService().Resolve(_licenseManager?.Result);

    public bool CanExportSource => CurrentBuildEntitlement.CanExportSource;

    /// <summary>
    /// The licence gate of every EA Enhancer action: it passes only while the current entitlement
    /// allows enhancement, otherwise the status line names the blocked action.
    /// </summary>
    private bool EnsureLicensedAction(string action)
    {
        var entitlement = CurrentBuildEntitlement;
        if (entitlement.CanEnhance) return true;
        StatusMessage = $"{action} is not available: {entitlement.Message}";
        return false;
    }

    private bool EnsureSourceExportAllowed(string action)
    {
        if (CanExportSource) return true;
        StatusMessage = $"{action} is blocked: this license delivers compiled EX5 only.";
        return false;
    }

    /// <summary>A load is current while no newer load of its panel started and its token is live.</summary>
    private static bool IsCurrent(long generation, long currentGeneration, CancellationToken token) =>
        generation == currentGeneration && !token.IsCancellationRequested;

    /// <summary>
    /// Reads one .mq5 file within the pasted-source size limit. A path that is not an .mq5 file
    /// returns the rejection message in Source.
    /// </summary>
    private static async Task<(bool Exists, bool IsMq5, string Source, string Name, long Length)> ReadSingleMq5Async(
        string path, string rejectMessage, CancellationToken token)
    {
        if (!File.Exists(path)) return (false, false, string.Empty, string.Empty, 0);
        string name = Path.GetFileName(path);
        if (!string.Equals(Path.GetExtension(path), ".mq5", StringComparison.OrdinalIgnoreCase))
            return (true, false, rejectMessage, name, 0);
        string source = await BoundedFileReader.ReadAllTextAsync(path, MaxPastedSourceUtf8Bytes, token).ConfigureAwait(true);
        return (true, true, source, name, new FileInfo(path).Length);
    }

    /// <summary>
    /// The one bridge from every tool to the EX5 build. Source-entitled licences see the generated
    /// source (and with forceServerCompile also get it compiled); EX5-only licences never see it:
    /// it is compiled through the build service and recorded in the Build Center session.
    /// applyProtectedOutputState keeps the generated source for EA Protection ("Protect generated EA");
    /// without mayAlreadyBeVisibleOnFailure a failed build leaves no output behind.
    /// </summary>
    private async Task<(bool Ok, string Message, string? OutputPath)> PublishThroughBuildCenterAsync(
        string code,
        string outputName,
        Action<string> setOutput,
        Action<bool> setHasOutput,
        CancellationToken token,
        bool forceServerCompile = false,
        bool applyProtectedOutputState = true,
        bool mayAlreadyBeVisibleOnFailure = true,
        IReadOnlyList<BuildResource>? resources = null)
    {
        bool showSource = CanExportSource;
        setOutput(showSource ? code : string.Empty);
        setHasOutput(showSource);
        if (applyProtectedOutputState)
        {
            _lastInternalProtectionGeneratedSource = code;
            ProtectGeneratedEaCommand.NotifyCanExecuteChanged();
            GenerateAndProtectEaCommand.NotifyCanExecuteChanged();
        }
        if (showSource && !forceServerCompile)
            return (true, $"Generated {outputName}.", null);

        (bool Ok, string Message, string? OutputPath) outcome;
        if (_buildService is null || _licenseManager is null)
        {
            outcome = (false, "Build Center is unavailable; no source was exposed or saved.", null);
        }
        else
        {
            var artifact = GeneratedEaArtifact.FromSource(EaSourceKind.Selnoto, code, Path.GetFileNameWithoutExtension(outputName), resources);
            var result = await _buildService.BuildAsync(
                new EaBuildRequest(artifact, showSource), _licenseManager.Result, _licenseManager.StoredLicenseKey, progress: _buildSession?.CreateProgress(), ct: token).ConfigureAwait(true);
            HasBuildDetails = true;
            _buildSession?.Record(result, "EA Enhancer");
            ViewBuildDetailsCommand.NotifyCanExecuteChanged();
            outcome = result.Status is BuildStatus.Succeeded or BuildStatus.SucceededWithWarnings
                ? (true, $"{outputName} compiled to EX5. {result.Message}", result.OutputPath)
                : (false, $"EX5 build failed: {result.Message}", null);
        }
        if (!outcome.Ok && !mayAlreadyBeVisibleOnFailure)
        {
            setOutput(string.Empty);
            setHasOutput(false);
        }
        else if (!showSource)
        {
            setHasOutput(outcome.Ok);
        }
        return outcome;
    }

    /// <summary>Losing source entitlement removes every generated source the view could still show.</summary>
    private void ClearUserVisibleSourceOnEntitlementLoss()
    {
        HedgeOutput = InjectorOutput = PortfolioOutput = BulkOutputSummary = string.Empty;
        HasHedgeOutput = HasInjectorOutput = HasPortfolioOutput = HasBulkOutput = false;
        _bulkOutputs.Clear();
    }
}

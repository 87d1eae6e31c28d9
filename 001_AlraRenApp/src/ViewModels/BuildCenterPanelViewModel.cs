/*
 * View model for a build center panel. It turns the current build entitlement into a tier label,
 * captions and remaining-build text, checks the build environment as soon as it is constructed,
 * and turns each build result into status text, a capped diagnostics list and a capped history.
 * Entitlement is resolved again on every license change and after every recorded result. A shared
 * session object brings in progress and results from builds run elsewhere, and a result it already
 * holds at construction is shown at once. Every dependency is optional: without them the panel
 * uses a local entitlement resolver or shows a "not registered" status.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlraRen.Engine.BuildCenter;

namespace AlraRen.App.ViewModels;

public partial class BuildCenterPanelViewModel : ObservableObject
{
    /// <summary>
    /// Nullable so the panel can be created without services; every use below checks for null
    /// first.
    /// </summary>
    private readonly IEaBuildService? _buildService;
    private readonly Services.LicenseManager? _licenseManager;
    private readonly CachedBuildEntitlementState? _entitlementCache;
    private readonly IBuildPathSettingsStore? _buildPathStore;
    /// <summary>
    /// Shared session whose Changed and ProgressReported events are how builds started elsewhere
    /// reach this panel.
    /// </summary>
    private readonly Services.BuildCenterSessionState? _buildSession;

    /// <summary>
    /// Newest entry first, trimmed to 50 entries by RecordBuildResult.
    /// </summary>
    public ObservableCollection<BuildHistoryItem> History { get; } = new();
    /// <summary>
    /// Formatted lines for at most the first 50 diagnostics of the last result, replaced on each
    /// result.
    /// </summary>
    public ObservableCollection<string> Diagnostics { get; } = new();

    [ObservableProperty] private string _tierLabel = "Unlicensed";
    [ObservableProperty] private string _entitlementCaption = "";
    [ObservableProperty] private string _protectedCaption = "";
    [ObservableProperty] private string _buildsRemainingText = "";
    [ObservableProperty] private bool _canExportSource;
    [ObservableProperty] private string _environmentStatus = "Not probed";
    [ObservableProperty] private string _metaEditorPath = "";
    [ObservableProperty] private string _mql5Root = "";
    [ObservableProperty] private string _mt5TerminalRoot = "";
    [ObservableProperty] private string _ex5OutputPath = "";
    /// <summary>
    /// True only when MetaEditor and the MQL5 root are found and the workspace is writable, and
    /// also, when a path store exists, the EX5 output folder passes its writability check.
    /// </summary>
    [ObservableProperty] private bool _environmentReady;
    [ObservableProperty] private bool _isProbing;
    [ObservableProperty] private string _lastBuildStatus = "No builds yet";
    [ObservableProperty] private string _lastBuildMessage = "";
    [ObservableProperty] private string _lastOutputPath = "";
    [ObservableProperty] private int _lastErrorCount;
    [ObservableProperty] private int _lastWarningCount;
    /// <summary>
    /// Derived from the stage name by SetProgress and forced to false by RecordBuildResult.
    /// </summary>
    [ObservableProperty] private bool _isBuilding;
    [ObservableProperty] private string _progressStage = "Idle";
    [ObservableProperty] private string _progressDetail = "";
    [ObservableProperty] private string _compilerOutput = "";
    [ObservableProperty] private string _firstDiagnostic = "";

    public BuildCenterPanelViewModel(IEaBuildService? buildService = null,
        Services.LicenseManager? licenseManager = null,
        CachedBuildEntitlementState? entitlementCache = null,
        IBuildPathSettingsStore? buildPathStore = null,
        Services.BuildCenterSessionState? buildSession = null)
    {
        _buildService = buildService;
        _licenseManager = licenseManager;
        _entitlementCache = entitlementCache;
        _buildPathStore = buildPathStore;
        _buildSession = buildSession;
        if (_licenseManager != null)
        {
            // Any license state change resolves entitlement again, so the tier and build counts
            // follow the license.
            _licenseManager.LicenseStateChanged += (_, _) => RefreshEntitlementUi();
        }
        // Initial fill, done even without a license manager, using whichever resolver is
        // available.
        RefreshEntitlementUi();
        if (_buildSession != null)
        {
            _buildSession.Changed += OnBuildSessionChanged;
            // A build started elsewhere shows its steps here until its result is recorded.
            _buildSession.ProgressReported += (_, step) => SetProgress("Building", step);
            // Replays a result recorded before this panel existed, so a newly opened panel shows
            // the last build.
            if (_buildSession.LastResult != null)
            {
                RecordBuildResult(_buildSession.LastResult, _buildSession.LastModule);
            }
        }
        // Auto probe on construction for environment discovery
        ProbeEnvironmentCommand.Execute(null);
    }

    private void OnBuildSessionChanged(object? sender, EventArgs e)
    {
        var result = _buildSession?.LastResult;
        if (result != null)
        {
            // The event carries no data, so the current session result and module are read each
            // time it fires.
            RecordBuildResult(result, _buildSession!.LastModule);
        }
    }

    public void RefreshEntitlementUi()
    {
        BuildEntitlement ent;
        if (_buildService != null)
        {
            // The build service receives both the license result and the stored key, while the
            // local EntitlementService fallback receives only the license result.
            ent = _buildService.GetEntitlement(_licenseManager?.Result, _licenseManager?.StoredLicenseKey);
        }
        else
        {
            var local = new EntitlementService();
            ent = local.Resolve(_licenseManager?.Result);
        }

        // The shared cache receives the same entitlement that the panel displays.
        _entitlementCache?.Update(ent);
        var ui = BuildCenterUiState.From(ent);
        TierLabel = ui.TierLabel.ToUpperInvariant();
        EntitlementCaption = ui.EntitlementMessage;
        ProtectedCaption = ui.ProtectedBuildCaption;
        CanExportSource = ui.CanExportSource;
        // Unlimited takes precedence. Otherwise a count of 3 gives "3 builds remaining", and a
        // null count gives an empty string.
        BuildsRemainingText = ent.CanUnlimitedCompile
            ? "Unlimited builds"
            : ent.CompilationsRemaining is int left
                ? $"{left} builds remaining"
                : "";
    }

    /// <summary>
    /// Generates ProbeEnvironmentCommand and a matching cancel command that cancels the token
    /// passed in here.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ProbeEnvironmentAsync(CancellationToken cancellationToken)
    {
        IsProbing = true;
        EnvironmentStatus = "Checking build environment...";
        try
        {
            if (_buildService == null)
            {
                EnvironmentStatus = "Build Center not registered";
                EnvironmentReady = false;
                return;
            }
            // ConfigureAwait(true) resumes on the captured context, because observable properties
            // are set after each await.
            var status = await _buildService.ProbeEnvironmentAsync(cancellationToken).ConfigureAwait(true);
            EnvironmentReady = status.MetaEditorFound && status.Mql5RootFound && status.WorkspaceWritable;
            MetaEditorPath = status.MetaEditorPath ?? "";
            Mql5Root = status.Mql5RootPath ?? "";
            EnvironmentStatus = status.Message;

            if (_buildPathStore != null)
            {
                var paths = await _buildPathStore.LoadAsync().ConfigureAwait(true);
                // LoadAsync takes no token, so cancellation is checked right after it returns.
                cancellationToken.ThrowIfCancellationRequested();
                Mt5TerminalRoot = paths.Mt5TerminalPath;
                Ex5OutputPath = paths.Ex5OutputPath;
                var writable = await BuildPathSettingsStore.IsOutputPathWritableAsync(paths.Ex5OutputPath, cancellationToken).ConfigureAwait(true);
                // &= means a writable output folder can never turn a failed probe into a ready
                // one.
                EnvironmentReady &= writable;
                // The note is added only when an output path is configured. With a blank path,
                // readiness still follows the check but no note is appended.
                if (!writable && !string.IsNullOrWhiteSpace(paths.Ex5OutputPath))
                {
                    EnvironmentStatus += " EX5 output folder is not writable.";
                }
            }
        }
        catch (OperationCanceledException)
        {
            // OperationCanceledException is caught before the general handler, so cancellation
            // gets its own status instead of the failure text.
            EnvironmentReady = false;
            EnvironmentStatus = "Environment probe cancelled.";
        }
        catch (Exception ex)
        {
            EnvironmentReady = false;
            // GetBaseException unwraps nested exceptions so that the innermost message is shown.
            EnvironmentStatus = "Environment probe failed: " + (ex.GetBaseException().Message ?? ex.Message);
            MetaEditorPath ??= "";
            Mql5Root ??= "";
        }
        finally
        {
            // Runs on every exit path, including the early return when no build service is
            // present.
            IsProbing = false;
        }
    }

    public void SetProgress(string stage, string? detail = null)
    {
        ProgressStage = stage;
        ProgressDetail = detail ?? "";
        // Any stage other than the four terminal names, for example "Building", counts as building
        // in progress.
        IsBuilding = stage is not ("Idle" or "Succeeded" or "Failed" or "Blocked");
    }

    public void RecordBuildResult(EaBuildResult result, string module)
    {
        // Both success statuses map to "Succeeded". Other statuses, such as Cancelled, keep the
        // current stage, while IsBuilding is still cleared below.
        ProgressStage = result.Status switch
        {
            BuildStatus.Succeeded or BuildStatus.SucceededWithWarnings => "Succeeded",
            BuildStatus.Failed => "Failed",
            BuildStatus.Blocked => "Blocked",
            _ => ProgressStage
        };
        IsBuilding = false;
        LastBuildStatus = result.Status switch
        {
            BuildStatus.Succeeded => "✓ Build succeeded",
            BuildStatus.SucceededWithWarnings => "✓ Build succeeded with warnings",
            BuildStatus.Failed => "✕ Build failed",
            BuildStatus.Blocked => "Blocked",
            _ => result.Status == BuildStatus.Cancelled ? "Cancelled" : result.Status.ToString()
        };
        LastBuildMessage = result.Message;
        LastOutputPath = result.OutputPath;
        LastErrorCount = result.ErrorCount;
        LastWarningCount = result.WarningCount;

        Diagnostics.Clear();
        FirstDiagnostic = string.Empty;
        foreach (var d in result.Diagnostics.Take(50))
        {
            var loc = d.File == null ? string.Empty : d.File ?? "";
            if (d.Line is int ln) loc += $"({ln}{(d.Column is int col ? "," + col : string.Empty)})";
            var codePart = string.IsNullOrWhiteSpace(d.Code) ? string.Empty : " [" + d.Code + "]";
            var text = d.Severity.ToUpperInvariant() + codePart + ": " + d.Message
                + (loc.Length > 0 ? " — " + loc : string.Empty);
            Diagnostics.Add(text);
        }
        // Taken from the full list, without code or location. When there are no diagnostics, it
        // falls back to the result message.
        var first = result.Diagnostics.FirstOrDefault();
        FirstDiagnostic = first != null
            ? first.Severity.ToUpperInvariant() + ": " + first.Message
            : result.Message;
        CompilerOutput = result.CompilerOutput ?? string.Empty;

        // Inserting at index 0 keeps the newest entry first, stamped with local time at the moment
        // of recording.
        History.Insert(0, new BuildHistoryItem(
            DateTime.Now,
            module,
            result.Status.ToString(),
            result.OutputFileName,
            result.ErrorCount,
            result.WarningCount,
            result.SourceExported));
        // Removes the oldest entries from the end until exactly 50 remain.
        while (History.Count > 50)
        {
            History.RemoveAt(History.Count - 1);
        }

        // Resolved again after each result so the remaining-builds text shows the state after this
        // build.
        RefreshEntitlementUi();
    }
}

/*
 * Drives the collection-merging screen: the user picks collection files, tunes filter settings or
 * presets, runs a merge pipeline, then browses, charts, splits and exports the strategies that
 * survive. Most heavy work goes to CollectionManagerService, often on Task.Run, and the results
 * come back as projections that the Apply* methods copy into observable collections bound to the
 * view. _currentStrategies holds the latest result and feeds search, sort, charts, heatmap, splits
 * and exports. _previousStrategies keeps one earlier result for undo, and _lastFrequencyStrategies
 * with _indicatorConfig drives the indicator panel. Computed Can* and label properties have no
 * backing field, so change hooks and event handlers raise their notifications and re-query command
 * CanExecute by hand.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using LiveChartsCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlraRen.App.Dialogs;
using AlraRen.App.Services;
using AlraRen.Engine.CollectionManager;
using AlraRen.Engine.Shared;
using Microsoft.Win32;

namespace AlraRen.App.ViewModels;

public partial class CollectionManagerViewModel : ObservableObject
{
    /// <summary>
    /// Most operations in this class go to this service. The view model gathers inputs from its own
    /// properties, calls the service, and copies what comes back into bindable collections.
    /// </summary>
    private readonly CollectionManagerService _service;
    private readonly FileSystemConfigPresetStore _presetStore;
    private readonly LicenseManager _licenseManager;
    /// <summary>
    /// Optional. Every use is null-conditional, so without a theme service IsLightTheme stays false
    /// and no theme-driven chart refresh happens.
    /// </summary>
    private readonly ThemeService? _themeService;
    private readonly IWorkspaceHandoffBus? _handoffBus;
    /// <summary>
    /// Incremented by each preload request. A preload applies its result only if the counter still
    /// equals the value it took at the start, so a slower, older preload never overwrites a newer
    /// one.
    /// </summary>
    private int _preloadGeneration;
    /// <summary>
    /// Non-null only while a split export runs. CancelSplitExport and ClearAllFiles cancel through
    /// it, and each export method sets it back to null in its finally block.
    /// </summary>
    private CancellationTokenSource? _splitExportCancellation;

    /// <summary>
    /// The toolkit's source generator turns each [ObservableProperty] field into a public property
    /// (for example _splitMode becomes SplitMode) and a partial On…Changed hook. The hooks
    /// implemented at the end of the class react to these values.
    /// </summary>
    [ObservableProperty] private bool _isIndicatorPreloading;
    [ObservableProperty] private string _preloadStatus = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isSplitExporting;
    [ObservableProperty] private string _statusMessage = "Ready";
    [ObservableProperty] private double _progress;
    [ObservableProperty] private int _fileCount;
    [ObservableProperty] private int _strategyCount;
    [ObservableProperty] private int _duplicatesRemoved;
    [ObservableProperty] private int _familyRejected;
    [ObservableProperty] private int _duplicateIndicatorRejected;
    [ObservableProperty] private int _metricRejected;
    [ObservableProperty] private int _correlationRejected;
    [ObservableProperty] private int _finalCount;
    [ObservableProperty] private bool _hasResults;
    [ObservableProperty] private bool _showUndoBanner;
    [ObservableProperty] private bool _hasSplitResults;
    [ObservableProperty] private string _splitSummaryText = string.Empty;
    [ObservableProperty] private string _splitEstimatedSize = string.Empty;
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// Passed first into PipelineSettings. ApplyPreset overwrites it and also copies it into
    /// SelectedPresetName.
    /// </summary>
    [ObservableProperty] private string _sortMetric = "SystemQualityNumber";
    [ObservableProperty] private bool _enableCorrelation = true;
    [ObservableProperty] private bool _absoluteCorrelation = true;
    /// <summary>
    /// The correlation threshold passed to the pipeline through BuildSettings. MaxCorrelationText
    /// shows it with two decimals.
    /// </summary>
    [ObservableProperty] private double _maxCorrelation = 0.8;
    [ObservableProperty] private bool _removeDuplicates = true;
    [ObservableProperty] private bool _familyFilter = true;
    [ObservableProperty] private bool _duplicateIndicatorFilter;
    [ObservableProperty] private double _minMetric;
    [ObservableProperty] private string _minMetricType = "SystemQualityNumber";
    [ObservableProperty] private int _targetPortfolio;
    /// <summary>
    /// Compared only against "Balance" (any case). CorrelationSourceKey maps it to the point-series
    /// key handed to the service, and a change redraws the charts and the heatmap when a result
    /// exists.
    /// </summary>
    [ObservableProperty] private string _correlationSource = "Equity";
    [ObservableProperty] private int _maxIndicatorCount = 1;
    [ObservableProperty] private string _collectionFilename = string.Empty;
    [ObservableProperty] private bool _splitEnabled;
    /// <summary>
    /// SplitCount is used in "count" mode and SplitSize in "size" mode. RebuildSplits lowers
    /// whichever one is active to the number of strategies. ClearAllFiles restores these four split
    /// defaults.
    /// </summary>
    [ObservableProperty] private int _splitCount = 5;
    [ObservableProperty] private string _splitMode = "count";
    [ObservableProperty] private int _splitSize = 400;
    /// <summary>
    /// The {base} and {n} tokens are passed to the service unchanged when split previews are built.
    /// </summary>
    [ObservableProperty] private string _splitPattern = "{base}_split_{n}";
    [ObservableProperty] private string _selectedPresetName = "balanced";
    [ObservableProperty] private string _customPresetName = string.Empty;
    [ObservableProperty] private string _avgSqn = "-";
    [ObservableProperty] private string _avgSharpe = "-";
    [ObservableProperty] private string _avgProfitFactor = "-";
    [ObservableProperty] private string _avgDrawdown = "-";
    [ObservableProperty] private string _totalAnnualizedProfit = "-";
    [ObservableProperty] private string _totalBalance = "-";
    [ObservableProperty] private bool _showIndicatorPanel;
    [ObservableProperty] private int _duplicateIndicatorStrategyCount;
    [ObservableProperty] private int _uniqueIndicatorCount;
    [ObservableProperty] private int _includedIndicatorCount;
    [ObservableProperty] private string _previewCountLabel = string.Empty;
    [ObservableProperty] private bool _previewIsCapped;
    /// <summary>
    /// The same text is restored by ClearAllFiles, ResetResultMetrics and UpdateStrategyGrid when
    /// no result exists, so the three places must be kept in step.
    /// </summary>
    [ObservableProperty] private string _previewEmptyMessage = "No strategies yet. Run the pipeline to see results.";
    [ObservableProperty] private string _sqnHistogramMinLabel = "-";
    [ObservableProperty] private string _sqnHistogramMaxLabel = "-";
    [ObservableProperty] private string _drawdownHistogramMinLabel = "-";
    [ObservableProperty] private string _drawdownHistogramMaxLabel = "-";
    [ObservableProperty] private string _profitFactorHistogramMinLabel = "-";
    [ObservableProperty] private string _profitFactorHistogramMaxLabel = "-";

    /// <summary>
    /// A one-level undo snapshot. RunPipelineAsync fills it with a copy of the previous result, and
    /// UndoPipeline and ClearAllFiles empty it.
    /// </summary>
    private List<JsonObject> _previousStrategies = new();
    /// <summary>
    /// The latest pipeline result. It is the source for search, sort, charts, heatmap, splits and
    /// the merged and CSV exports.
    /// </summary>
    private List<JsonObject> _currentStrategies = new();
    /// <summary>
    /// The strategies the indicator panel is recomputed from. It is filled after a run and used by
    /// every include/max edit without reloading files.
    /// </summary>
    private List<JsonObject> _lastFrequencyStrategies = new();
    /// <summary>
    /// A plain property, so SetSplitProgress raises its change notification by hand.
    /// </summary>
    public string SplitProgressLabel { get; private set; } = "Zipping...";
    public ObservableCollection<CollectionFileItemViewModel> Files { get; } = new();
    public ObservableCollection<StrategyRowViewModel> Strategies { get; } = new();
    public ObservableCollection<IndicatorFrequencyViewModel> IndicatorFrequency { get; } = new();
    public ObservableCollection<EquitySeriesViewModel> EquitySeries { get; } = new();
    /// <summary>
    /// LiveCharts line series rebuilt in ApplyCharts alongside EquitySeries. Its Count &gt; 0 is
    /// used as the test for whether a chart is currently drawn.
    /// </summary>
    public ObservableCollection<ISeries> EquityChartSeries { get; } = new();
    public ObservableCollection<FunnelBarViewModel> Funnel { get; } = new();
    public ObservableCollection<SplitCardViewModel> SplitCards { get; } = new();
    public ObservableCollection<LogEntry> LogEntries { get; } = new();
    public ObservableCollection<StepStateViewModel> PipelineSteps { get; } = new();
    public ObservableCollection<HistogramBarViewModel> SqnHistogram { get; } = new();
    public ObservableCollection<HistogramBarViewModel> DrawdownHistogram { get; } = new();
    public ObservableCollection<HistogramBarViewModel> ProfitFactorHistogram { get; } = new();
    public ObservableCollection<HeatmapRowViewModel> HeatmapRows { get; } = new();
    public ObservableCollection<int> HeatmapColumns { get; } = new();

    /// <summary>
    /// Per-indicator include and max settings keyed by indicator name with ordinal comparison. It
    /// is mutated by service calls and passed into merges and preloads.
    /// </summary>
    private readonly Dictionary<string, IndicatorConfig> _indicatorConfig = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-file contribution values keyed by full path. They are kept so ReorderFile can reattach
    /// them after it recreates the row view models.
    /// </summary>
    private readonly Dictionary<string, int> _fileContributions = new(StringComparer.Ordinal);

    /// <summary>
    /// Applying the balanced preset here runs the property change hooks while _currentStrategies
    /// and _lastFrequencyStrategies are still empty, so none of them redraws charts or rebuilds
    /// splits. The theme handlers are attached only when a ThemeService is supplied.
    /// </summary>
    public CollectionManagerViewModel(CollectionManagerService service, FileSystemConfigPresetStore presetStore,
        LicenseManager licenseManager, ThemeService? themeService = null, IWorkspaceHandoffBus? handoffBus = null)
    {
        CrashBreadcrumbs.Mark("CollectionManagerViewModel.ctor:start");
        _service = service;
        _presetStore = presetStore;
        _licenseManager = licenseManager;
        _themeService = themeService;
        _handoffBus = handoffBus;
        _licenseManager.LicenseStateChanged += LicenseManager_LicenseStateChanged;
        CrashBreadcrumbs.Mark("CollectionManagerViewModel.ctor:before-ApplyPreset");
        ApplyPreset("balanced");
        CrashBreadcrumbs.Mark("CollectionManagerViewModel.ctor:after-ApplyPreset");
        if (themeService is not null)
        {
            themeService.ChartRefreshRequested += OnThemeChartRefreshRequested;
            // IsLightTheme is computed from the service, so a theme change has to raise it
            // explicitly for bindings to update.
            themeService.ThemeChanged += (_, _) => OnPropertyChanged(nameof(IsLightTheme));
        }
        CrashBreadcrumbs.Mark("CollectionManagerViewModel.ctor:end");
    }

    /// <summary>
    /// Rebuilds the line series from the current result when the theme service asks for it. It does
    /// nothing when no chart has been drawn or no result exists.
    /// </summary>
    private void OnThemeChartRefreshRequested(object? sender, EventArgs e)
    {
        if (EquityChartSeries.Count == 0 || _currentStrategies.Count == 0)
        {
            return;
        }

        UpdateCharts(_currentStrategies);
    }

    /// <summary>
    /// Passes the service a flag saying whether a chart is drawn and a callback that redraws it
    /// from _currentStrategies. The returned bool comes from the service.
    /// </summary>
    public Task<bool> ToggleThemeAsync(bool isLight) =>
        _service.ToggleThemeAsync(isLight, chartExists: EquityChartSeries.Count > 0,
            () => UpdateCharts(_currentStrategies), CancellationToken.None);

    public string Heading => "SELNOTO Pro Collection Manager";

    /// <summary>
    /// Needs two or more rows. ApplyHeatmap and ClearAllFiles raise this property after changing
    /// HeatmapRows because it is computed.
    /// </summary>
    public bool HasHeatmap => HeatmapRows.Count >= 2;

    /// <summary>
    /// These Can* guards back the commands' CanExecute checks. They have no backing field, so
    /// OnIsBusyChanged, OnIsSplitExportingChanged, OnHasResultsChanged, OnHasSplitResultsChanged,
    /// RefreshUndoUi and the license handler raise them by hand.
    /// </summary>
    public bool CanUndo => !IsBusy && _previousStrategies.Count > 0;

    public bool CanDownloadMerged => !IsBusy && HasResults;

    public bool CanRunPipeline => !IsBusy;

    public bool CanExportSplits => !IsBusy && !IsSplitExporting && HasSplitResults;

    public bool CanCancelSplitExport => IsSplitExporting;

    public bool CanShowUndoBanner => CanUndo && ShowUndoBanner;

    public bool HasCustomPreset => !string.IsNullOrWhiteSpace(CustomPresetName);

    public bool IsLightTheme => _themeService?.CurrentTheme == AppTheme.Light;

    public bool IsCollectionLicensed => true;

    /// <summary>
    /// Dims whichever split field is inactive to 0.45 opacity. Any SplitMode other than "size"
    /// counts as count mode here.
    /// </summary>
    public double SplitCountFieldOpacity => string.Equals(SplitMode, "size", StringComparison.OrdinalIgnoreCase) ? 0.45 : 1d;

    public double SplitSizeFieldOpacity => string.Equals(SplitMode, "size", StringComparison.OrdinalIgnoreCase) ? 1d : 0.45;

    public bool ShowSplitProgress { get; private set; }

    public int SplitProgress { get; private set; }

    public string RunPipelineButtonText => IsBusy ? "... Running..." : "Run Pipeline";

    public string IndicatorPreloadButtonText => IsIndicatorPreloading
        ? "Refreshing indicator analysis..."
        : "Refreshes automatically when files change";

    public string DisplayedStrategyCount => HasResults ? $"{FinalCount} strategies" : "No results";

    /// <summary>
    /// Re-raises every property and command state that bindings read, so the view re-evaluates them
    /// when the license state changes.
    /// </summary>
    private void LicenseManager_LicenseStateChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(IsCollectionLicensed));
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanDownloadMerged));
        OnPropertyChanged(nameof(CanRunPipeline));
        OnPropertyChanged(nameof(CanShowUndoBanner));
        RunPipelineCommand.NotifyCanExecuteChanged();
        DownloadMergedCommand.NotifyCanExecuteChanged();
        UndoPipelineCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Call this after changing _previousStrategies or ShowUndoBanner. A plain field change raises
    /// nothing, so the undo command and banner would otherwise show stale state.
    /// </summary>
    private void RefreshUndoUi()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanShowUndoBanner));
        UndoPipelineCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// "Balance" in any case maps to "BalancePoints". Every other value, including "Equity", maps
    /// to "EquityPoints".
    /// </summary>
    public string CorrelationSourceKey => string.Equals(CorrelationSource, "Balance", StringComparison.OrdinalIgnoreCase)
        ? "BalancePoints"
        : "EquityPoints";

    /// <summary>
    /// Formats with two decimals in the current culture. The default 0.8 shows as "0.80" where the
    /// culture uses a period.
    /// </summary>
    public string MaxCorrelationText => MaxCorrelation.ToString("F2");

    [RelayCommand]
    private void ToggleTheme()
    {
        _themeService?.ToggleTheme();
        OnPropertyChanged(nameof(IsLightTheme));
    }

    [RelayCommand]
    private async Task BrowseFilesAsync()
    {
        // Multiselect lets several collections be added in one pass. A cancelled dialog adds
        // nothing.
        var dialog = new OpenFileDialog
        {
            Title = "Select SELNOTO Pro .coll collections",
            Filter = "SELNOTO Pro Collections (*.coll)|*.coll|All files (*.*)|*.*",
            Multiselect = true
        };

        if (dialog.ShowDialog() == true)
        {
            await AddFilePathsAsync(dialog.FileNames);
        }
    }

    /// <summary>
    /// Copies the current file models, lets the service merge the new paths into that list off the
    /// UI thread, and then rebuilds the Files rows from the list. Paths that do not exist are
    /// dropped before the service sees them, and the new rows get no contribution value attached.
    /// </summary>
    public async Task AddFilePathsAsync(IEnumerable<string> paths)
    {
        var selected = Files.Select(f => f.Selected).ToList();
        // Materialised on the UI thread so the caller's enumerable is never enumerated from the
        // background task.
        var pathSnapshot = paths.ToArray();
        var addResult = await Task.Run(() =>
        {
            var discovered = pathSnapshot.Where(File.Exists).Select(path =>
            {
                var info = new FileInfo(path);
                return new SelectedCollectionFile(info.FullName, info.Name, info.Length, enabled: true);
            }).ToArray();
            // The service decides which files to accept and reports the Added and SkippedNonColl
            // counts. The local list may be changed in place, which is why Files is rebuilt from
            // it afterwards.
            return _service.AddFiles(selected, discovered);
        });
        Files.Clear();
        foreach (var file in selected)
        {
            Files.Add(new CollectionFileItemViewModel(file, this));
        }

        // If any non-.coll file was skipped, that warning replaces the "Added" message, even when
        // other files were added.
        PreloadStatus = addResult.SkippedNonColl > 0
            ? $"Ignored {addResult.SkippedNonColl} file(s) - only .coll accepted."
            : $"Added {addResult.Added} collection(s).";
        // Each change to the file list refreshes the indicator analysis.
        await PreloadIndicatorAnalysisAsync();
    }

    public async Task AddDroppedFilesAsync(IEnumerable<string> paths)
    {
        await AddFilePathsAsync(paths);
    }

    private void ClearPipelineLog()
    {
        // Clears the service's log as well as the visible entries, so the copied log and the panel
        // stay in step.
        _service.ClearLog();
        LogEntries.Clear();
    }

    /// <summary>
    /// Runs on the UI thread because the Progress&lt;T&gt; that calls it is created in
    /// RunPipelineAsync on that thread.
    /// </summary>
    private void UpdatePipelineProgress(PipelineProgress update)
    {
        SetPipelineStep(update.StepIndex, update.State);
        Progress = update.Percent;
    }

    /// <summary>
    /// Clamps the percent to 0–100, so 120 shows as 100 and -5 as 0. All three values are plain
    /// properties and are raised by hand.
    /// </summary>
    private void SetSplitProgress(bool visible, int percent, string label)
    {
        ShowSplitProgress = visible;
        SplitProgress = Math.Clamp(percent, 0, 100);
        SplitProgressLabel = label;
        OnPropertyChanged(nameof(ShowSplitProgress));
        OnPropertyChanged(nameof(SplitProgress));
        OnPropertyChanged(nameof(SplitProgressLabel));
    }

    /// <summary>
    /// Writes the bytes to a uniquely named temporary file beside the target, flushes it to disk,
    /// and only then replaces or creates the target. A failed or cancelled write never leaves a
    /// half-written file at the target path.
    /// </summary>
    private static Task WriteFileAtomicallyAsync(
        string path,
        byte[] bytes,
        CancellationToken cancellationToken = default) => Task.Run(async () =>
    {
        var directory = Path.GetDirectoryName(path);
        // A bare file name has no directory part, and nothing is created for it.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Keeping the temporary file in the target's folder keeps File.Replace and File.Move on
        // the same volume. The GUID keeps two exports to the same target from sharing a temporary
        // file.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // CreateNew fails instead of overwriting an existing file. WriteThrough together with
            // Flush(flushToDisk: true) pushes the data past the OS cache before the target is
            // swapped.
            await using (var stream = new FileStream(
                temp,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024,
                options: FileOptions.Asynchronous | FileOptions.WriteThrough | FileOptions.SequentialScan))
            {
                await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }

            // Checked before publishing, so a cancellation that arrives after the bytes are
            // written still leaves the old target untouched.
            cancellationToken.ThrowIfCancellationRequested();
            // File.Replace swaps the content into the existing file with no backup copy. File.Move
            // is used when there is nothing to replace.
            if (File.Exists(path))
            {
                File.Replace(temp, path, destinationBackupFileName: null);
            }
            else
            {
                File.Move(temp, path);
            }
        }
        finally
        {
            // After a successful publish the temporary file no longer exists. It remains only
            // after a failure or cancellation, and is removed here.
            try
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            catch
            {
                // Cleanup must not mask the original export failure.
            }
        }
    }, cancellationToken);

    [RelayCommand]
    private void ClearAllFiles()
    {
        // Any split export in progress is cancelled first, so it stops before the state it reads
        // is cleared.
        _splitExportCancellation?.Cancel();
        _service.ClearAllFiles();
        Files.Clear();
        Strategies.Clear();
        _currentStrategies.Clear();
        IndicatorFrequency.Clear();
        EquitySeries.Clear();
        EquityChartSeries.Clear();
        Funnel.Clear();
        PipelineSteps.Clear();
        HeatmapRows.Clear();
        HeatmapColumns.Clear();
        OnPropertyChanged(nameof(HasHeatmap));
        SqnHistogram.Clear();
        DrawdownHistogram.Clear();
        ProfitFactorHistogram.Clear();
        SplitCards.Clear();
        // Only the split settings go back to their defaults. The filter settings and the chosen
        // preset keep their current values.
        SplitEnabled = false;
        SplitCount = 5;
        SplitMode = "count";
        SplitSize = 400;
        SplitPattern = "{base}_split_{n}";
        SetSplitProgress(false, 0, "Zipping...");
        _indicatorConfig.Clear();
        _fileContributions.Clear();
        foreach (var file in Files)
        {
            file.SetContribution(null);
        }
        _previousStrategies.Clear();
        ShowUndoBanner = false;
        RefreshUndoUi();
        _lastFrequencyStrategies.Clear();
        PreloadStatus = string.Empty;
        ShowIndicatorPanel = false;
        DuplicateIndicatorStrategyCount = 0;
        UniqueIndicatorCount = 0;
        IncludedIndicatorCount = 0;
        PreviewCountLabel = string.Empty;
        PreviewIsCapped = false;
        PreviewEmptyMessage = "No strategies yet. Run the pipeline to see results.";
        ResetResultMetrics();
        // The log is emptied before this single entry is written, so afterwards the log holds only
        // the reset note.
        LogEntries.Clear();
        LogMessage("Cleared all files and reset results.", "info");
    }

    [RelayCommand(CanExecute = nameof(CanRunPipeline))]
    private async Task RunPipelineAsync()
    {
        // Guards against re-entry if the method is reached while a run is already under way, in
        // addition to the command's CanExecute.
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            StatusMessage = "Running pipeline...";
            Progress = 5;
            InitializePipelineSteps();
            SetPipelineStep(0, "active");
            SplitCards.Clear();
            HasSplitResults = false;
            SplitSummaryText = string.Empty;
            SplitEstimatedSize = string.Empty;
            SetSplitProgress(false, 0, "Zipping...");
            // A copy is taken so later changes to _currentStrategies cannot alter the undo
            // snapshot. An empty current result leaves nothing to undo and keeps the banner
            // hidden.
            _previousStrategies = _currentStrategies.Count > 0 ? _currentStrategies.ToList() : new List<JsonObject>();
            ShowUndoBanner = _previousStrategies.Count > 0;
            RefreshUndoUi();
            ClearPipelineLog();
            HasResults = false;
            ShowIndicatorPanel = false;
            FileCount = Files.Count(x => x.IsEnabled);
            StrategyCount = 0;
            DuplicatesRemoved = 0;
            FamilyRejected = 0;
            DuplicateIndicatorRejected = 0;
            MetricRejected = 0;
            CorrelationRejected = 0;
            FinalCount = 0;
            OnPropertyChanged(nameof(DisplayedStrategyCount));

            if (Regex.IsMatch(CollectionFilename ?? string.Empty, "^MergedCollection_[\\d-T]+$"))
            {
                CollectionFilename = string.Empty;
            }

            var enabledFiles = Files.Where(x => x.IsEnabled).ToList();
            // Kept separately so the messages can report how many collections were requested when
            // some or all of them fail to load.
            var requestedFileCount = enabledFiles.Count;

            LogMessage($"Reading {enabledFiles.Count} collection file(s)…", "info");
            CrashBreadcrumbs.Mark("ViewModel:before-batch-LoadCollectionFileAsync",
                $"count={enabledFiles.Count}");
            // Loads the files one after another on a background thread. A file that throws is
            // recorded as failed instead of stopping the batch. Log notes are buffered and written
            // only after ConfigureAwait(true) resumes on the UI thread, because LogEntries is a
            // bound collection.
            var (collectionFiles, failedFiles, notes) = await Task.Run(async () =>
            {
                var ok = new List<CollectionFile>();
                var fail = new List<string>();
                var notes = new List<(string Type, string Message)>();
                foreach (var file in enabledFiles)
                {
                    try
                    {
                        var loaded = await _service.LoadCollectionFileAsync(file.FullPath).ConfigureAwait(false);
                        // Every loaded file is marked Enabled, since only enabled rows were
                        // queued.
                        ok.Add(loaded with { Enabled = true });
                        notes.Add(("ok", $"  -> {file.FileName}: {loaded.Strategies.Count} strategies"));
                    }
                    catch (Exception ex)
                    {
                        fail.Add(file.FileName);
                        notes.Add(("err", $"Error: {file.FileName}: {ex.Message}"));
                    }
                }

                return (ok, fail, notes);
            }).ConfigureAwait(true);
            foreach (var (type, message) in notes) LogMessage(message, type);
            CrashBreadcrumbs.Mark("ViewModel:after-batch-LoadCollectionFileAsync",
                $"ok={collectionFiles.Count} fail={failedFiles.Count}");

            // Stops the run when nothing loaded. For example, three enabled files that all fail
            // give "0 of 3 collections loaded", and no enabled files gives the "select at least
            // one" message.
            if (collectionFiles.Count == 0)
            {
                Progress = 0;
                ResetPipelineSteps();
                StatusMessage = requestedFileCount == 0
                    ? "Select at least one valid .coll file."
                    : $"Pipeline failed — 0 of {requestedFileCount} collections loaded.";
                LogMessage(StatusMessage, "warn");
                return;
            }

            // Settings are read here, after loading, so they reflect the UI values at the moment
            // the merge starts.
            var settings = BuildSettings();
            SetPipelineStep(0, "done");
            SetPipelineStep(1, "active");
            Progress = 12;
            var progress = new Progress<PipelineProgress>(UpdatePipelineProgress);
            CrashBreadcrumbs.Mark("ViewModel:before-MergeCollectionsAsync",
                $"files={collectionFiles.Count}");
            // Progress updates map the service's step index and percent onto PipelineSteps and
            // Progress through UpdatePipelineProgress.
            var result = await _service.MergeCollectionsAsync(collectionFiles, settings, _indicatorConfig, progress: progress);
            CrashBreadcrumbs.Mark("ViewModel:after-MergeCollectionsAsync");
            // A validation message from the service ends the run with the steps reset and no
            // result applied.
            if (result.ValidationMessage is not null)
            {
                Progress = 0;
                ResetPipelineSteps();
                StatusMessage = result.ValidationMessage;
                LogMessage($"[!] {result.ValidationMessage}", "warn");
                return;
            }

            FileCount = result.FilesLoaded;
            StrategyCount = result.StrategyCount;
            DuplicatesRemoved = result.DuplicatesRemoved;
            FamilyRejected = result.FamilyRejected;
            DuplicateIndicatorRejected = result.DuplicateIndicatorRejected;
            MetricRejected = result.MetricRejected;
            CorrelationRejected = result.CorrelationRejected;
            FinalCount = result.Strategies.Count;
            HasResults = FinalCount > 0;
            _fileContributions.Clear();
            // Contributions are cached by full path for ReorderFile and then pushed onto each row.
            // Rows whose path is missing from the result get the dictionary type's default.
            foreach (var contribution in result.FileContributions)
            {
                _fileContributions[contribution.Key] = contribution.Value;
            }

            foreach (var file in Files)
            {
                file.SetContribution(result.FileContributions.GetValueOrDefault(file.FullPath));
            }

            // The strategies and every setting the projection needs are copied into locals before
            // Task.Run, so the background work reads fixed values even if the user edits the UI
            // meanwhile.
            var strategySnapshot = result.Strategies.ToArray();
            var projectionSearchText = SearchText;
            var projectionCorrelationSource = CorrelationSourceKey;
            var projectionSplitEnabled = SplitEnabled;
            var projectionSplitMode = SplitMode;
            var projectionSplitCount = SplitCount;
            var projectionSplitSize = SplitSize;
            var projectionCollectionFilename = CollectionFilename;
            var projectionSplitPattern = SplitPattern;
            var projection = await Task.Run(() => _service.PreparePipelineProjection(
                strategySnapshot,
                result.Funnel,
                projectionSearchText,
                projectionCorrelationSource,
                projectionSplitEnabled,
                projectionSplitMode,
                projectionSplitCount,
                projectionSplitSize,
                projectionCollectionFilename,
                projectionSplitPattern)).ConfigureAwait(true);
            // Two separate copies, so indicator edits that work on _lastFrequencyStrategies and
            // undo or clear operations on _currentStrategies never share one list.
            _currentStrategies = strategySnapshot.ToList();
            _lastFrequencyStrategies = strategySnapshot.ToList();

            CrashBreadcrumbs.Mark("ViewModel:before-UpdateIndicatorFrequency");
            UpdateIndicatorFrequency(result.IndicatorAnalysis);
            CrashBreadcrumbs.Mark("ViewModel:before-SetPipelineStep-done");
            // The merge has finished, so steps 1 through 7 of the eight created by
            // InitializePipelineSteps are all marked done together.
            SetPipelineStep(1, "done");
            SetPipelineStep(2, "done");
            SetPipelineStep(3, "done");
            SetPipelineStep(4, "done");
            SetPipelineStep(5, "done");
            SetPipelineStep(6, "done");
            SetPipelineStep(7, "done");
            Progress = 100;
            CrashBreadcrumbs.Mark("ViewModel:before-UpdateStrategyGrid",
                $"count={result.Strategies.Count}");
            // Passing the prepared rows skips refiltering. sourceHasStrategies chooses between the
            // "no matching" and "no strategies yet" empty messages.
            UpdateStrategyGrid(projection.TableStrategies, projection.TableRows,
                sourceHasStrategies: result.Strategies.Count > 0);
            CrashBreadcrumbs.Mark("ViewModel:before-UpdateCharts");
            ApplyCharts(projection.EquitySeries);
            CrashBreadcrumbs.Mark("ViewModel:before-UpdateSummary");
            ApplySummary(projection.Summary);
            CrashBreadcrumbs.Mark("ViewModel:before-UpdateFunnel");
            ApplyFunnel(projection.Funnel);
            CrashBreadcrumbs.Mark("ViewModel:before-UpdateHeatmap");
            ApplyHeatmap(projection.Heatmap);
            CrashBreadcrumbs.Mark("ViewModel:after-UpdateHeatmap");
            // Uses the split flag captured with the projection. When splitting was off, the split
            // cards stay as they were cleared at the start of the run.
            if (projectionSplitEnabled)
            {
                ApplySplitProjection(projection.Splits, projection.SplitSummary);
            }

            // Runs only when strategies were produced and no name is set, which includes a name
            // cleared by the pattern check above.
            if (FinalCount > 0 && string.IsNullOrWhiteSpace(CollectionFilename))
            {
                CollectionFilename = _service.DefaultBaseName();
            }

            Progress = 100;
            // A partial load still counts as a completed run. Each failed file is listed in the
            // log after the summary warning.
            if (failedFiles.Count > 0)
            {
                StatusMessage = $"Pipeline completed with warnings — {collectionFiles.Count} of {requestedFileCount} collections loaded, {failedFiles.Count} failed, {FinalCount} strategies produced.";
                LogMessage($"[!] {StatusMessage}", "warn");
                foreach (var failed in failedFiles)
                {
                    LogMessage($"  failed input: {failed}", "err");
                }
            }
            else
            {
                StatusMessage = $"Pipeline complete - {FinalCount} strategies";
                LogMessage($"[OK] Pipeline complete - {FinalCount} strategies", "ok");
            }
        }
        catch (Exception ex)
        {
            // Any step still marked active when an exception escapes is shown as failed.
            foreach (var step in PipelineSteps.Where(step => step.State == "active"))
            {
                step.State = "err";
            }
            StatusMessage = "Pipeline failed";
            LogMessage($"X Pipeline error: {ex.Message}", "err");
        }
        finally
        {
            // Clearing IsBusy runs OnIsBusyChanged, which re-enables the commands whether the run
            // succeeded, returned early or threw.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Restores the single saved result and empties the snapshot, so CanUndo stays false until the
    /// next run saves one again. The grid, charts, summary, heatmap and splits are rebuilt from the
    /// restored list through the service's Update* paths.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void UndoPipeline()
    {
        if (!CanUndo)
        {
            return;
        }

        _currentStrategies = _previousStrategies.ToList();
        _previousStrategies.Clear();
        ShowUndoBanner = false;
        RefreshUndoUi();
        FinalCount = _currentStrategies.Count;
        HasResults = FinalCount > 0;
        UpdateStrategyGrid(_currentStrategies);
        UpdateCharts(_currentStrategies);
        UpdateSummary(_currentStrategies);
        UpdateHeatmap(_currentStrategies);
        if (SplitEnabled && HasResults)
        {
            RebuildSplits(_currentStrategies);
        }
        else
        {
            SplitCards.Clear();
            HasSplitResults = false;
        }
        // These labels are set from the full restored count, with the same 200-row preview cap
        // that RenderTablePage uses.
        PreviewCountLabel = FinalCount > 0 ? $"({FinalCount} strategies)" : string.Empty;
        PreviewIsCapped = FinalCount > 200;
        PreviewEmptyMessage = FinalCount > 0 ? string.Empty : "No matching strategies";
        LogMessage("Previous run restored", "ok");
        StatusMessage = "Previous pipeline result restored";
    }

    [RelayCommand]
    private void DismissUndoBanner()
    {
        // Only hides the banner. The snapshot stays, so the Undo command remains available.
        if (!CanUndo) return;
        ShowUndoBanner = false;
    }

    [RelayCommand]
    private async Task ExportCsv()
    {
        // The bytes are built off the UI thread, and a null export means there is nothing to
        // write. The save dialog then picks the target, and WriteFileAtomicallyAsync publishes it.
        // Failures go to the log and the status bar. The other export commands follow the same
        // sequence.
        var strategies = _currentStrategies;
        var export = await Task.Run(() =>
            _service.ExportCsv(strategies)).ConfigureAwait(true);
        if (export is null)
        {
            return;
        }

        var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = export.FileName };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var path = dialog.FileName;
            var bytes = export.Bytes;
            await WriteFileAtomicallyAsync(path, bytes);
            LogMessage($"Exported: {path}", "ok");
        }
        catch (Exception ex)
        {
            LogMessage($"Export failed: {ex.Message}", "err");
            StatusMessage = "Export failed: " + ex.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(CanDownloadMerged))]
    private async Task DownloadMerged()
    {
        var strategies = _currentStrategies;
        // The current collection name is passed so the service can derive the merged file name
        // from it.
        var name = CollectionFilename;
        var export = await Task.Run(() =>
            _service.DownloadMerged(strategies, name)).ConfigureAwait(true);
        if (export is null)
        {
            return;
        }

        var dialog = new SaveFileDialog { Filter = "SELNOTO Pro Collection (*.coll)|*.coll", FileName = export.FileName };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var path = dialog.FileName;
            var bytes = export.Bytes;
            await WriteFileAtomicallyAsync(path, bytes);
            LogMessage($"Exported: {path}", "ok");
            StatusMessage = "Exported: " + Path.GetFileName(path);
        }
        catch (Exception ex)
        {
            LogMessage($"Export failed: {ex.Message}", "err");
            StatusMessage = "Export failed: " + ex.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(CanExportSplits))]
    private async Task DownloadSingleSplit(SplitCardViewModel? card)
    {
        if (card is null)
        {
            return;
        }

        // All split models are passed along with the zero-based index. The card's Split.Index is
        // one-based, so card 3 becomes index 2.
        var models = BuildSplitModels();
        var index = card.Split.Index - 1;
        var export = await Task.Run(() => _service.DownloadSingleSplit(models, index)).ConfigureAwait(true);
        if (export is null)
        {
            return;
        }

        var dialog = new SaveFileDialog { Filter = "SELNOTO Pro Collection (*.coll)|*.coll", FileName = export.FileName };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var path = dialog.FileName;
            var bytes = export.Bytes;
            await WriteFileAtomicallyAsync(path, bytes);
            LogMessage($"Exported: {path}", "ok");
        }
        catch (Exception ex)
        {
            LogMessage($"Export failed: {ex.Message}", "err");
            StatusMessage = "Export failed: " + ex.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(CanExportSplits))]
    private async Task DownloadAllSplitsSeparatelyAsync()
    {
        // The split models come from the preview cards, so the export writes exactly what the
        // preview shows. It does nothing when there is no preview.
        var splits = BuildSplitModels();
        if (splits.Count == 0)
        {
            return;
        }

        var folderDialog = new OpenFolderDialogCompat();
        var folder = folderDialog.ShowDialog();
        // A cancelled or blank folder choice aborts before any export state is set.
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        // Disposed when the method exits, after the finally block has cleared the field that
        // pointed to it.
        using var cancellation = new CancellationTokenSource();
        _splitExportCancellation = cancellation;
        IsSplitExporting = true;
        var completed = 0;
        var failed = new List<string>();

        try
        {
            SetSplitProgress(true, 0, "Exporting collections...");
            // The service builds every export's bytes in one background call before any file is
            // written.
            var exports = await Task.Run(
                () => _service.DownloadAllSplitsSeparately(splits, cancellation.Token),
                cancellation.Token).ConfigureAwait(true);
            foreach (var export in exports)
            {
                // Cancellation between files throws to the outer handler, which also hides the
                // progress bar.
                cancellation.Token.ThrowIfCancellationRequested();
                try
                {
                    await WriteFileAtomicallyAsync(
                        Path.Combine(folder, export.FileName),
                        export.Bytes,
                        cancellation.Token);
                    completed++;
                    // Progress is in whole percent. For example, 3 of 7 files gives 300 / 7 = 42.
                    // Math.Max guards the division even though an empty list returned earlier.
                    SetSplitProgress(true, completed * 100 / Math.Max(1, splits.Count),
                        $"Exporting collections... {completed}/{splits.Count}");
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    failed.Add(export.FileName + ": " + ex.Message);
                    LogMessage($"Export failed: {export.FileName}: {ex.Message}", "err");
                }
            }

            // Cancellation takes priority over partial failure when the status is chosen. On full
            // success the progress bar stays visible.
            if (cancellation.IsCancellationRequested)
            {
                StatusMessage = $"Separate export cancelled — {completed} of {splits.Count} files completed.";
                LogMessage(StatusMessage, "warn");
            }
            else if (failed.Count > 0)
            {
                StatusMessage = $"Separate export partially completed — {completed} of {splits.Count} files written; {failed.Count} failed.";
                LogMessage(StatusMessage, "warn");
            }
            else
            {
                LogMessage($"Exported all {splits.Count} split collections", "ok");
                StatusMessage = $"Exported all {splits.Count} split collections";
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            SetSplitProgress(false, 0, "Exporting collections...");
            StatusMessage = $"Separate export cancelled — {completed} of {splits.Count} files completed.";
            LogMessage(StatusMessage, "warn");
        }
        catch (Exception ex)
        {
            SetSplitProgress(false, 0, "Exporting collections...");
            StatusMessage = $"Separate export failed after {completed} of {splits.Count} files: {ex.Message}";
            LogMessage(StatusMessage, "err");
        }
        finally
        {
            _splitExportCancellation = null;
            IsSplitExporting = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanExportSplits))]
    private async Task DownloadAllSplitsAsZipAsync()
    {
        var splits = BuildSplitModels();
        if (splits.Count == 0)
        {
            return;
        }

        // A sanitised name that comes back blank falls back to the service's default, so the
        // suggested ZIP name is never just ".zip".
        var baseName = _service.SanitizeBaseName(CollectionFilename);
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = _service.DefaultBaseName();
        }

        var dialog = new SaveFileDialog { Filter = "ZIP archive (*.zip)|*.zip", FileName = baseName + ".zip" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        using var cancellation = new CancellationTokenSource();
        _splitExportCancellation = cancellation;
        IsSplitExporting = true;
        SetSplitProgress(true, 0, "Zipping collections...");
        // Created on the UI thread, so each percent reported from the background task updates the
        // bar there. A value of 100 switches the label to "ZIP ready".
        var zipProgress = new Progress<int>(value =>
        {
            SetSplitProgress(true, value, value >= 100 ? "ZIP ready" : $"Zipping collections... {value}%");
        });

        try
        {
            var outputPath = dialog.FileName;
            await Task.Run(
                () => _service.WriteAllSplitsAsZipToFile(splits, outputPath, zipProgress, cancellation.Token),
                cancellation.Token).ConfigureAwait(true);
            // Catches a cancellation that the service returned from without throwing, so success
            // is never reported for a cancelled export.
            cancellation.Token.ThrowIfCancellationRequested();
            SetSplitProgress(true, 100, "ZIP ready");
            LogMessage($"Exported ZIP: {outputPath}", "ok");
            StatusMessage = "Exported: " + Path.GetFileName(outputPath);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            SetSplitProgress(false, 0, "Zipping...");
            StatusMessage = "ZIP export cancelled. No partial archive was published.";
            LogMessage(StatusMessage, "warn");
        }
        catch (Exception ex)
        {
            SetSplitProgress(false, 0, "Zipping...");
            StatusMessage = "ZIP export failed: " + ex.Message;
            LogMessage($"X ZIP export failed: {ex.Message}", "err");
        }
        finally
        {
            _splitExportCancellation = null;
            IsSplitExporting = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCancelSplitExport))]
    private void CancelSplitExport() => _splitExportCancellation?.Cancel();

    [RelayCommand]
    private async Task SavePreset()
    {
        var name = TextPromptDialog.Show("Name for this preset:", "Save preset", "My Preset");
        // An empty or cancelled prompt saves nothing.
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        await SavePresetCoreAsync(name);
    }

    private async Task SavePresetCoreAsync(string name)
    {
        try
        {
            await _service.SavePresetAsync(_presetStore, name, CurrentPreset());
            // The custom preset name changes only after the store accepted the save.
            CustomPresetName = name;
            StatusMessage = "Preset \"" + name + "\" saved";
        }
        catch (Exception ex)
        {
            StatusMessage = "Preset save failed: " + ex.Message;
            LogMessage(StatusMessage, "err");
        }
    }

    [RelayCommand]
    private async Task LoadCustomPresetAsync()
    {
        try
        {
            var preset = await _service.LoadCustomPresetAsync(_presetStore);
            // A null preset means none is stored, and the current settings are left unchanged.
            if (preset is null)
            {
                StatusMessage = "No custom preset saved";
                return;
            }

            // A stored preset without a stored name is labelled "Custom".
            var presetName = await _presetStore.LoadNameAsync() ?? "Custom";
            ApplyPreset(preset);
            CustomPresetName = presetName;
            StatusMessage = "Custom preset \"" + CustomPresetName + "\" applied";
        }
        catch (Exception ex)
        {
            StatusMessage = "Preset load failed: " + ex.Message;
            LogMessage(StatusMessage, "err");
        }
    }

    [RelayCommand]
    private async Task DeleteCustomPresetAsync()
    {
        // The confirmation shows "Custom" when no name is known. CustomPresetName is cleared only
        // if the delete succeeds.
        var name = string.IsNullOrWhiteSpace(CustomPresetName) ? "Custom" : CustomPresetName;
        if (MessageBox.Show($"Delete preset \"{name}\"?", "Delete preset", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            await _service.DeleteCustomPresetAsync(_presetStore);
            CustomPresetName = string.Empty;
            StatusMessage = "Custom preset deleted";
        }
        catch (Exception ex)
        {
            StatusMessage = "Preset delete failed; the saved preset was not cleared: " + ex.Message;
            LogMessage(StatusMessage, "err");
        }
    }

    [RelayCommand]
    private async Task CopyLog()
    {
        var text = _service.CopyLog(LogEntries);
        // Tries the clipboard up to three times, 50 ms apart, because another process may hold it
        // open. The first two COMExceptions retry, and the third reports the clipboard as busy.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                Clipboard.SetText(text);
                StatusMessage = "Pipeline log copied";
                break;
            }
            catch (COMException) when (attempt < 3)
            {
                await Task.Delay(50).ConfigureAwait(true);
            }
            catch (COMException)
            {
                StatusMessage = "Could not copy log - clipboard is in use. Please try again.";
                break;
            }
        }
    }

    [RelayCommand]
    private void ClearLog()
    {
        _service.ClearLog();
        LogEntries.Clear();
        StatusMessage = "Pipeline log cleared";
    }

    [RelayCommand]
    private void IncludeAllIndicators()
    {
        // Include-all, exclude-all and the other indicator edits below change _indicatorConfig
        // through the service. They then recompute the panel from the cached strategies without
        // reloading any file.
        _service.SetAllIncluded(_indicatorConfig, true, _lastFrequencyStrategies);
        RefreshIndicatorFrequencyProjection();
    }

    [RelayCommand]
    private void ExcludeAllIndicators()
    {
        _service.SetAllIncluded(_indicatorConfig, false, _lastFrequencyStrategies);
        RefreshIndicatorFrequencyProjection();
    }

    [RelayCommand]
    private async Task ExportPreset()
    {
        // Built synchronously with the current settings, and with the custom name available for
        // the file name. A null result means nothing is exported.
        var export = _service.ExportPreset(CurrentPreset(), CustomPresetName);
        if (export is null)
        {
            return;
        }

        var dialog = new SaveFileDialog { Filter = "JSON preset (*.json)|*.json", FileName = export.FileName };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var path = dialog.FileName;
            var bytes = export.Bytes;
            await WriteFileAtomicallyAsync(path, bytes);
            LogMessage($"Preset exported: {path}", "ok");
        }
        catch (Exception ex)
        {
            LogMessage($"Preset export failed: {ex.Message}", "err");
            StatusMessage = "Preset export failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task ImportPreset()
    {
        var dialog = new OpenFileDialog { Filter = "JSON preset (*.json)|*.json" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The file's base name is suggested as the preset name.
        var suggestedName = Path.GetFileNameWithoutExtension(dialog.FileName);
        byte[] bytes;
        var selectedPath = dialog.FileName;
        try
        {
            // Reads at most 16 * 1024 * 1024 = 16,777,216 bytes, on a background thread. A read
            // failure stops the import before any parsing.
            bytes = await Task.Run(() =>
                BoundedFileReader.ReadAllBytes(selectedPath, 16 * 1024 * 1024)).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusMessage = "Preset import failed while reading the file: " + ex.Message;
            LogMessage(StatusMessage, "err");
            return;
        }

        // Invalid content is rejected before the user is asked for a name, and the service's
        // message explains why.
        var result = _service.ImportPreset(bytes, suggestedName);
        if (!result.IsValid || result.Preset is null)
        {
            StatusMessage = result.Message;
            return;
        }

        var name = TextPromptDialog.Show($"Import preset from \"{Path.GetFileName(dialog.FileName)}\".\nName for this preset:", "Import preset", suggestedName);
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        try
        {
            // Saved before it is applied, so a failed save leaves the current settings in place,
            // as the message says.
            await _service.SavePresetAsync(_presetStore, name, result.Preset);
            ApplyPreset(result.Preset);
            CustomPresetName = name;
            StatusMessage = "Preset \"" + CustomPresetName + "\" imported & applied";
        }
        catch (Exception ex)
        {
            StatusMessage = "Preset import failed; current settings were kept: " + ex.Message;
            LogMessage(StatusMessage, "err");
        }
    }

    [RelayCommand]
    private void LoadConservativePreset() => ApplyPreset("conservative");

    [RelayCommand]
    private void LoadBalancedPreset() => ApplyPreset("balanced");

    [RelayCommand]
    private void LoadAggressivePreset() => ApplyPreset("aggressive");

    [RelayCommand]
    private void ApplyGlobalMax()
    {
        // The service applies MaxIndicatorCount to every indicator entry, using the cached
        // strategies as context.
        _service.ApplyGlobalMaxToAll(_indicatorConfig, MaxIndicatorCount, _lastFrequencyStrategies);
        RefreshIndicatorFrequencyProjection();
    }

    [RelayCommand]
    private void SetAllIncluded(bool included)
    {
        _service.SetAllIncluded(_indicatorConfig, included, _lastFrequencyStrategies);
        RefreshIndicatorFrequencyProjection();
    }

    [RelayCommand]
    private void ResetIndicatorConfig()
    {
        // The service resets the indicator configuration using MaxIndicatorCount and the cached
        // strategies.
        _service.ResetIndicatorConfig(_indicatorConfig, MaxIndicatorCount, _lastFrequencyStrategies);
        RefreshIndicatorFrequencyProjection();
    }

    [RelayCommand]
    private void AdjustSplitCount(int delta)
    {
        // A changed SplitCount already rebuilds through OnSplitCountChanged when results exist.
        // The explicit call also rebuilds when the value did not change, or when no result exists,
        // in which case RebuildSplits only clears the preview.
        SplitCount = _service.AdjustSplitCount(SplitCount, delta);
        if (SplitEnabled)
        {
            RebuildSplits();
        }
    }

    [RelayCommand]
    private void MoveFileUp(CollectionFileItemViewModel? file)
    {
        if (file is null)
        {
            return;
        }

        // IndexOf returns -1 for a row no longer in Files, and that fails this check as well as
        // the first position.
        var index = Files.IndexOf(file);
        if (index <= 0)
        {
            return;
        }

        ReorderFile(index, index - 1);
    }

    [RelayCommand]
    private void MoveFileDown(CollectionFileItemViewModel? file)
    {
        if (file is null)
        {
            return;
        }

        var index = Files.IndexOf(file);
        // The last row cannot move down, and a missing row (-1) is ignored.
        if (index < 0 || index >= Files.Count - 1)
        {
            return;
        }

        ReorderFile(index, index + 1);
    }

    [RelayCommand]
    private void RemoveFile(CollectionFileItemViewModel? file)
    {
        if (file is null)
        {
            return;
        }

        // Only the row is removed. The discarded preload task catches its own exceptions and
        // refreshes the indicator panel for the remaining files.
        Files.Remove(file);
        _ = PreloadIndicatorAnalysisAsync();
    }

    [RelayCommand]
    private void ToggleFile(CollectionFileItemViewModel? file)
    {
        if (file is null)
        {
            return;
        }

        // The service gets a fresh list of the file models and the row's position, and its
        // returned flag becomes the row's enabled state.
        file.IsEnabled = _service.ToggleFileEnabled(Files.Select(x => x.Selected).ToList(), Files.IndexOf(file));
        _ = PreloadIndicatorAnalysisAsync();
    }

    /// <summary>
    /// Lets the service reorder a copy of the models, then recreates every row. Cached
    /// contributions are reattached by full path so the rows do not lose their per-file counts.
    /// </summary>
    public void ReorderFile(int from, int to)
    {
        var files = Files.Select(x => x.Selected).ToList();
        _service.ReorderFile(files, from, to);
        Files.Clear();
        foreach (var file in files)
        {
            var item = new CollectionFileItemViewModel(file, this);
            item.SetContribution(_fileContributions.GetValueOrDefault(file.FullPath));
            Files.Add(item);
        }
    }

    /// <summary>
    /// Analyses the indicators of the current file list. The generation check keeps only the newest
    /// request's result when several overlap.
    /// </summary>
    public async Task PreloadIndicatorAnalysisAsync()
    {
        var generation = Interlocked.Increment(ref _preloadGeneration);
        // Taken before the first await, so the service analyses the list as it was at the moment
        // of the request.
        var activeFiles = Files.Select(x => x.Selected).ToList();
        // The counter was already incremented, so an empty list also makes any preload still
        // running stale before the panel is cleared.
        if (Files.Count == 0)
        {
            _lastFrequencyStrategies.Clear();
            IndicatorFrequency.Clear();
            PreloadStatus = string.Empty;
            IsIndicatorPreloading = false;
            return;
        }

        IsIndicatorPreloading = true;
        PreloadStatus = "Preloading indicator analysis...";
        try
        {
            var analysis = await _service.PreloadIndicatorAnalysisAsync(activeFiles, _indicatorConfig, MaxIndicatorCount);
            // A newer request started while this one awaited, so its result is dropped.
            if (generation != Volatile.Read(ref _preloadGeneration))
            {
                return;
            }
            UpdateIndicatorFrequency(analysis);
            foreach (var warning in analysis.Warnings)
            {
                // Warnings starting with "Error:" (any case) are logged as errors, and the rest as
                // warnings.
                LogMessage(warning, warning.StartsWith("Error:", StringComparison.OrdinalIgnoreCase) ? "err" : "warn");
            }
            PreloadStatus = $"Preloaded {analysis.LoadedStrategyCount} strategies from {analysis.ActiveFileCount} file(s).";
        }
        catch (Exception ex)
        {
            // A stale failure is dropped silently so it cannot overwrite the status of the newer
            // request.
            if (generation != Volatile.Read(ref _preloadGeneration))
            {
                return;
            }
            PreloadStatus = "Preload failed: " + ex.Message;
        }
        finally
        {
            // Only the newest request clears the flag, so an older one finishing does not hide the
            // indicator while a newer one is still running.
            if (generation == Volatile.Read(ref _preloadGeneration))
            {
                IsIndicatorPreloading = false;
            }
        }
    }

    private PipelineSettings BuildSettings()
    {
        // The arguments are positional, so their order must match the PipelineSettings
        // constructor.
        return new PipelineSettings(
            SortMetric,
            EnableCorrelation,
            AbsoluteCorrelation,
            MaxCorrelation,
            RemoveDuplicates,
            FamilyFilter,
            DuplicateIndicatorFilter,
            MinMetric,
            MinMetricType,
            TargetPortfolio,
            CorrelationSourceKey,
            MaxIndicatorCount);
    }

    private CollectionPreset CurrentPreset()
    {
        // The service turns the pipeline settings into a preset for saving or export.
        return _service.GetCurrentSettings(BuildSettings());
    }

    private void ApplyPreset(string name)
    {
        var preset = _service.LoadPreset(name);
        if (preset is not null)
        {
            ApplyPreset(preset);
        }
    }

    /// <summary>
    /// Copies ten settings from the preset. CorrelationSource, MaxIndicatorCount and the split
    /// settings keep their current values. The preset's MinSQN feeds MinMetric.
    /// </summary>
    private void ApplyPreset(CollectionPreset preset)
    {
        SortMetric = preset.SortMetric;
        EnableCorrelation = preset.EnableCorrelation;
        AbsoluteCorrelation = preset.AbsoluteCorrelation;
        MaxCorrelation = preset.MaxCorrelation;
        RemoveDuplicates = preset.RemoveDuplicates;
        FamilyFilter = preset.FamilyFilter;
        DuplicateIndicatorFilter = preset.DuplicateIndicatorFilter;
        MinMetric = preset.MinSQN;
        MinMetricType = preset.MinMetricType;
        TargetPortfolio = preset.TargetPortfolio;
        SelectedPresetName = preset.SortMetric;
        OnPropertyChanged(nameof(MaxCorrelationText));
    }

    /// <summary>
    /// A null analysis zeroes the counters and hides the panel. Otherwise each record becomes a row
    /// view model that calls back into this instance when it is edited.
    /// </summary>
    private void UpdateIndicatorFrequency(IndicatorFrequencyAnalysis? analysis)
    {
        IndicatorFrequency.Clear();
        if (analysis is null)
        {
            DuplicateIndicatorStrategyCount = 0;
            UniqueIndicatorCount = 0;
            IncludedIndicatorCount = 0;
            ShowIndicatorPanel = false;
            return;
        }

        foreach (var record in analysis.Records)
        {
            IndicatorFrequency.Add(new IndicatorFrequencyViewModel(record, _service, this));
        }

        DuplicateIndicatorStrategyCount = analysis.DuplicateStrategyCount;
        UniqueIndicatorCount = analysis.UniqueIndicatorCount;
        IncludedIndicatorCount = analysis.Records.Count(x => x.Included);
        ShowIndicatorPanel = true;
    }

    /// <summary>
    /// Handles two cases. With preparedRows, strategies is already the filtered list the rows index
    /// into. Without them, the method filters by SearchText and renders up to 200 rows itself.
    /// </summary>
    private void UpdateStrategyGrid(
        IReadOnlyList<JsonObject> strategies,
        IReadOnlyList<StrategyTableRow>? preparedRows = null,
        bool? sourceHasStrategies = null)
    {
        Strategies.Clear();
        var filtered = preparedRows is null ? _service.FilterTable(strategies, SearchText) : strategies;
        var rows = preparedRows ?? _service.RenderTablePage(filtered, cap: 200);
        foreach (var row in rows)
        {
            // row.Index is one-based, so index 1 reads filtered[0].
            var source = filtered[row.Index - 1];
            Strategies.Add(StrategyRowViewModel.FromStrategy(source, _service, row.Index));
        }

        PreviewCountLabel = filtered.Count > 0 ? $"({filtered.Count} strategies)" : string.Empty;
        PreviewIsCapped = filtered.Count > 200;
        // An empty grid says "No matching strategies" when the source had strategies.
        // sourceHasStrategies overrides the count check when it is given.
        PreviewEmptyMessage = filtered.Count == 0
            ? sourceHasStrategies ?? strategies.Count > 0 ? "No matching strategies" : "No strategies yet. Run the pipeline to see results."
            : string.Empty;
        OnPropertyChanged(nameof(DisplayedStrategyCount));
    }

    /// <summary>
    /// Runs on every SearchText change. With no result it clears only the labels, and with a result
    /// it refilters _currentStrategies and renders the first 200 matches.
    /// </summary>
    private void RefreshStrategyGrid()
    {
        if (!HasResults)
        {
            PreviewCountLabel = string.Empty;
            PreviewIsCapped = false;
            return;
        }

        var filtered = _service.FilterTable(_currentStrategies, SearchText);
        var rows = _service.RenderTablePage(filtered, cap: 200);
        Strategies.Clear();
        foreach (var row in rows)
        {
            var source = filtered[row.Index - 1];
            Strategies.Add(StrategyRowViewModel.FromStrategy(source, _service, row.Index));
        }

        PreviewCountLabel = filtered.Count > 0 ? $"({filtered.Count} strategies)" : string.Empty;
        PreviewIsCapped = filtered.Count > 200;
        PreviewEmptyMessage = filtered.Count == 0 ? "No matching strategies" : string.Empty;
    }

    /// <summary>
    /// Filters by the current search, sorts with the service, and numbers the rows by display
    /// position 1 to 200, not by their earlier rank.
    /// </summary>
    public void SortStrategyGrid(string column, bool ascending)
    {
        var filtered = _service.FilterTable(_currentStrategies, SearchText).ToArray();
        var sorted = _service.SortTableData(filtered, column, ascending);
        Strategies.Clear();
        foreach (var strategy in sorted.Take(200))
        {
            Strategies.Add(StrategyRowViewModel.FromStrategy(strategy, _service, Strategies.Count + 1));
        }

        PreviewCountLabel = sorted.Count > 0 ? $"({sorted.Count} strategies)" : string.Empty;
        PreviewIsCapped = sorted.Count > 200;
        PreviewEmptyMessage = sorted.Count == 0 ? "No matching strategies" : string.Empty;
    }

    /// <summary>
    /// Renders from the strategies using the current correlation source key, so switching source
    /// changes which point series is plotted.
    /// </summary>
    private void UpdateCharts(IReadOnlyList<JsonObject> strategies)
    {
        ApplyCharts(_service.RenderEquityChart(strategies, CorrelationSourceKey));
    }

    /// <summary>
    /// Rebuilds both the descriptive list and the LiveCharts series in the same order, labelling
    /// each series "#" plus its index.
    /// </summary>
    private void ApplyCharts(IReadOnlyList<EquitySeries> series)
    {
        EquitySeries.Clear();
        EquityChartSeries.Clear();
        foreach (var item in series)
        {
            EquitySeries.Add(new EquitySeriesViewModel(item));
            // GeometrySize 0 and the null fills and strokes draw plain lines with no point markers
            // or area fill.
            EquityChartSeries.Add(new LiveChartsCore.SkiaSharpView.LineSeries<double>
            {
                Name = "#" + item.Index,
                Values = item.Values,
                GeometrySize = 0,
                LineSmoothness = 0.3,
                Fill = null,
                GeometryFill = null,
                GeometryStroke = null
            });
        }
    }

    private void UpdateSummary(IReadOnlyList<JsonObject> strategies)
    {
        ApplySummary(_service.RenderPortfolioSummary(strategies));
    }

    /// <summary>
    /// The summary values arrive as ready-formatted strings. Each histogram also yields min and max
    /// labels for its axis.
    /// </summary>
    private void ApplySummary(PortfolioSummary summary)
    {
        AvgSqn = summary.AvgSQN;
        AvgSharpe = summary.AvgSharpe;
        AvgProfitFactor = summary.AvgProfitFactor;
        AvgDrawdown = summary.AvgMaxDrawdown;
        TotalAnnualizedProfit = summary.TotalAnnualizedProfit;
        TotalBalance = summary.TotalBalance;

        PopulateHistogram(SqnHistogram, summary.SQNHistogram, out var sqnMin, out var sqnMax);
        PopulateHistogram(DrawdownHistogram, summary.DDHistogram, out var ddMin, out var ddMax);
        PopulateHistogram(ProfitFactorHistogram, summary.PFHistogram, out var pfMin, out var pfMax);
        SqnHistogramMinLabel = sqnMin;
        SqnHistogramMaxLabel = sqnMax;
        DrawdownHistogramMinLabel = ddMin;
        DrawdownHistogramMaxLabel = ddMax;
        ProfitFactorHistogramMinLabel = pfMin;
        ProfitFactorHistogramMaxLabel = pfMax;
    }

    /// <summary>
    /// Splits the Min–Max span evenly across the buckets and scales bar heights to the tallest
    /// bucket. For example, Min 0, Max 2 and counts [1,3,2,0] give ranges 0.0-0.5 through 1.5-2.0
    /// and heights 33.3, 100, 66.7 and 0. Empty counts give "-" labels.
    /// </summary>
    private static void PopulateHistogram(
        ObservableCollection<HistogramBarViewModel> target,
        HistogramProjection projection,
        out string minLabel,
        out string maxLabel)
    {
        target.Clear();
        minLabel = projection.Counts.Count == 0 ? "-" : projection.Min.ToString("F1");
        maxLabel = projection.Counts.Count == 0 ? "-" : projection.Max.ToString("F1");
        if (projection.Counts.Count == 0)
        {
            return;
        }

        // Math.Max keeps the division defined when every count is zero.
        var maxCount = Math.Max(1, projection.Counts.Max());
        // Holds the whole span, not one bucket's width. A zero span (Min equals Max) is treated as
        // 1 so the ranges still widen.
        var step = projection.Max - projection.Min == 0 ? 1 : projection.Max - projection.Min;
        for (var index = 0; index < projection.Counts.Count; index++)
        {
            var min = projection.Min + step * index / projection.Counts.Count;
            var max = projection.Min + step * (index + 1) / projection.Counts.Count;
            target.Add(new HistogramBarViewModel(projection.Counts[index], projection.Counts[index] / (double)maxCount * 100d, $"{min:F1}-{max:F1}"));
        }
    }

    private void UpdateFunnel(IReadOnlyList<FunnelStep> steps)
    {
        ApplyFunnel(_service.RenderFunnel(steps));
    }

    private void ApplyFunnel(IReadOnlyList<FunnelBar> bars)
    {
        Funnel.Clear();
        foreach (var bar in bars)
        {
            Funnel.Add(new FunnelBarViewModel(bar));
        }
    }

    /// <summary>
    /// Rebuilds the correlation heatmap from the given strategies with the current source key.
    /// </summary>
    private void UpdateHeatmap(IReadOnlyList<JsonObject> strategies)
    {
        ApplyHeatmap(_service.RenderHeatmap(strategies, CorrelationSourceKey));
    }

    private void ApplyHeatmap(IReadOnlyList<HeatmapRow> rows)
    {
        HeatmapRows.Clear();
        HeatmapColumns.Clear();
        foreach (var row in rows)
        {
            HeatmapRows.Add(new HeatmapRowViewModel(row));
        }

        // The column count follows the widest row. For example, rows with 3 and 4 correlations
        // give column headers 1 through 4.
        var columnCount = HeatmapRows.Count == 0 ? 0 : HeatmapRows.Max(x => x.Correlations.Count);
        for (var i = 1; i <= columnCount; i++)
        {
            HeatmapColumns.Add(i);
        }

        OnPropertyChanged(nameof(HasHeatmap));
    }

    /// <summary>
    /// Copies precomputed splits into cards. With no splits the summary texts are blanked and
    /// export is disabled.
    /// </summary>
    private void ApplySplitProjection(IReadOnlyList<CollectionSplit> splits, SplitSummary summary)
    {
        SplitCards.Clear();
        foreach (var split in splits)
        {
            SplitCards.Add(new SplitCardViewModel(split));
        }

        if (splits.Count == 0)
        {
            SplitSummaryText = string.Empty;
            SplitEstimatedSize = string.Empty;
            HasSplitResults = false;
            return;
        }

        SplitSummaryText = $"Will create {summary.SplitCount} collections from {summary.StrategyCount} strategies - {summary.MinPerSplit}-{summary.MaxPerSplit} strategies each. Base name: {summary.BaseName}";
        SplitEstimatedSize = $"Estimated total size: ~{summary.EstimatedSize} across {summary.SplitCount} files";
        HasSplitResults = true;
    }

    private void InitializePipelineSteps()
    {
        PipelineSteps.Clear();
        // Eight steps at indices 0 through 7. RunPipelineAsync sets them by these positions.
        string[] names = ["Load", "Dedupe", "Indicators", "Sort", "Family", "Metric", "Correlation", "Done"];
        for (var i = 0; i < names.Length; i++)
        {
            PipelineSteps.Add(new StepStateViewModel(i, names[i], i == 0 ? "active" : string.Empty));
        }
    }

    private void SetPipelineStep(int index, string state)
    {
        // Out-of-range indices are ignored. After ClearAllFiles empties the steps, late progress
        // updates change nothing.
        if (index < 0 || index >= PipelineSteps.Count)
        {
            return;
        }

        PipelineSteps[index].State = state;
    }

    private void ResetPipelineSteps()
    {
        for (var i = 0; i < PipelineSteps.Count; i++)
        {
            PipelineSteps[i].State = string.Empty;
        }
    }

    /// <summary>
    /// Recomputes the split preview from the given strategies, or from a copy of the current
    /// result. An empty source only clears the preview.
    /// </summary>
    private void RebuildSplits(IReadOnlyList<JsonObject>? source = null)
    {
        var strategies = source ?? _currentStrategies.ToArray();
        if (strategies.Count == 0)
        {
            SplitCards.Clear();
            HasSplitResults = false;
            SplitSummaryText = string.Empty;
            SplitEstimatedSize = string.Empty;
            return;
        }

        // Lowers the active value to the strategy count. For example, 3 strategies with SplitCount
        // 5 sets it to 3. That assignment raises the change hook, which rebuilds once with the new
        // value before this call carries on.
        if (string.Equals(SplitMode, "count", StringComparison.OrdinalIgnoreCase) && SplitCount > strategies.Count)
        {
            SplitCount = strategies.Count;
        }
        if (string.Equals(SplitMode, "size", StringComparison.OrdinalIgnoreCase) && SplitSize > strategies.Count)
        {
            SplitSize = strategies.Count;
        }

        var splits = _service.UpdateSplitPreview(strategies, SplitMode, SplitCount, SplitSize, CollectionFilename, SplitPattern);
        SplitCards.Clear();
        foreach (var split in splits)
        {
            SplitCards.Add(new SplitCardViewModel(split));
        }

        // A blank sanitised name falls back to the default, so the summary always shows a base
        // name.
        var baseName = _service.SanitizeBaseName(CollectionFilename);
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = _service.DefaultBaseName();
        }

        var rendered = _service.RenderSplitCards(splits, baseName);
        SplitSummaryText = $"Will create {rendered.SplitCount} collections from {rendered.StrategyCount} strategies - {rendered.MinPerSplit}-{rendered.MaxPerSplit} strategies each. Base name: {rendered.BaseName}";
        SplitEstimatedSize = $"Estimated total size: ~{rendered.EstimatedSize} across {rendered.SplitCount} files";
        HasSplitResults = SplitCards.Count > 0;
    }

    /// <summary>
    /// Exports read the cards' models, so they always write what the preview currently shows.
    /// </summary>
    private List<CollectionSplit> BuildSplitModels()
    {
        return SplitCards.Select(x => x.Split).ToList();
    }

    private void ResetResultMetrics()
    {
        // The chained assignment sets all eight counters to zero at once.
        FileCount = StrategyCount = DuplicatesRemoved = FamilyRejected = DuplicateIndicatorRejected = MetricRejected = CorrelationRejected = FinalCount = 0;
        Progress = 0;
        HasResults = false;
        HasSplitResults = false;
        SplitSummaryText = string.Empty;
        SplitEstimatedSize = string.Empty;
        AvgSqn = AvgSharpe = AvgProfitFactor = AvgDrawdown = TotalAnnualizedProfit = TotalBalance = "-";
        PreviewCountLabel = string.Empty;
        PreviewIsCapped = false;
        PreviewEmptyMessage = "No strategies yet. Run the pipeline to see results.";
        SqnHistogram.Clear();
        DrawdownHistogram.Clear();
        ProfitFactorHistogram.Clear();
        HeatmapRows.Clear();
        Funnel.Clear();
        PipelineSteps.Clear();
        OnPropertyChanged(nameof(DisplayedStrategyCount));
    }

    internal void LogMessage(string message, string type = "")
    {
        // The service builds each entry from the message and type, and this method only appends it
        // to the bound list.
        LogEntries.Add(_service.Log(message, type));
    }

    /// <summary>
    /// Entry points for edits on single indicator rows. The service updates _indicatorConfig and
    /// the panel is recomputed from the cached strategies.
    /// </summary>
    internal void OnIndicatorIncludeChanged(string key, bool value)
    {
        _service.OnIndicatorIncludeChange(_indicatorConfig, key, value, _lastFrequencyStrategies);
        RefreshIndicatorFrequencyProjection();
    }

    internal void OnIndicatorMaxChanged(string key, int value)
    {
        _service.OnIndicatorMaxChange(_indicatorConfig, key, value, _lastFrequencyStrategies);
        RefreshIndicatorFrequencyProjection();
    }

    /// <summary>
    /// Only reports the rejection. No setting changes, so the previous max count stays in effect.
    /// </summary>
    internal void RejectInvalidIndicatorMaxCount(int value)
    {
        StatusMessage = $"Max count must be a whole number from 1 to 10,000. The previous value was kept (attempted: {value}).";
    }

    private void RefreshIndicatorFrequencyProjection()
    {
        var refreshed = _service.RefreshIndicatorAnalysis(_lastFrequencyStrategies, _indicatorConfig);
        UpdateIndicatorFrequency(refreshed);
    }

    internal void OnFileEnabledChanged()
    {
        // Refreshes the indicator analysis when a file row's enabled state changes, and discards
        // the task.
        _ = PreloadIndicatorAnalysisAsync();
    }

    /// <summary>
    /// Returns null for a missing key or a JSON null. A non-string node falls back to its ToString
    /// text, so a number 42 gives "42".
    /// </summary>
    private static string? ReadJsonString(JsonObject obj, string key)
    {
        if (!obj.TryGetPropertyValue(key, out var node) || node is null)
        {
            return null;
        }

        try
        {
            return node.GetValue<string>();
        }
        catch
        {
            return node.ToString();
        }
    }

    /// <summary>
    /// IsBusy gates running, undo, merged download and all split exports, so every one of those
    /// commands re-queries CanExecute here.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(RunPipelineButtonText));
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanDownloadMerged));
        OnPropertyChanged(nameof(CanRunPipeline));
        OnPropertyChanged(nameof(CanShowUndoBanner));
        UndoPipelineCommand.NotifyCanExecuteChanged();
        DownloadMergedCommand.NotifyCanExecuteChanged();
        RunPipelineCommand.NotifyCanExecuteChanged();
        DownloadSingleSplitCommand.NotifyCanExecuteChanged();
        DownloadAllSplitsSeparatelyCommand.NotifyCanExecuteChanged();
        DownloadAllSplitsAsZipCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Split exports and cancel are mutually exclusive, so both sets of commands are re-queried
    /// together.
    /// </summary>
    partial void OnIsSplitExportingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanExportSplits));
        OnPropertyChanged(nameof(CanCancelSplitExport));
        DownloadSingleSplitCommand.NotifyCanExecuteChanged();
        DownloadAllSplitsSeparatelyCommand.NotifyCanExecuteChanged();
        DownloadAllSplitsAsZipCommand.NotifyCanExecuteChanged();
        CancelSplitExportCommand.NotifyCanExecuteChanged();
    }

    partial void OnHasResultsChanged(bool value)
    {
        OnPropertyChanged(nameof(CanDownloadMerged));
        DownloadMergedCommand.NotifyCanExecuteChanged();
    }

    partial void OnShowUndoBannerChanged(bool value)
    {
        OnPropertyChanged(nameof(CanShowUndoBanner));
    }

    partial void OnHasSplitResultsChanged(bool value)
    {
        OnPropertyChanged(nameof(CanExportSplits));
        DownloadSingleSplitCommand.NotifyCanExecuteChanged();
        DownloadAllSplitsSeparatelyCommand.NotifyCanExecuteChanged();
        DownloadAllSplitsAsZipCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Every keystroke in the search box refilters the grid from _currentStrategies.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        RefreshStrategyGrid();
    }

    partial void OnMaxCorrelationChanged(double value)
    {
        OnPropertyChanged(nameof(MaxCorrelationText));
    }

    /// <summary>
    /// Redraws only when a result exists. The charts and the heatmap both depend on the correlation
    /// source key.
    /// </summary>
    partial void OnCorrelationSourceChanged(string value)
    {
        if (_currentStrategies.Count == 0)
        {
            return;
        }

        UpdateCharts(_currentStrategies);
        UpdateHeatmap(_currentStrategies);
    }

    /// <summary>
    /// Recomputes the panel only when cached strategies exist. Before any run or preload there is
    /// nothing to recount.
    /// </summary>
    partial void OnMaxIndicatorCountChanged(int value)
    {
        if (_lastFrequencyStrategies.Count > 0)
        {
            RefreshIndicatorFrequencyProjection();
        }
    }

    /// <summary>
    /// The split file names depend on the collection name, so the preview is rebuilt when splitting
    /// is on and a result exists.
    /// </summary>
    partial void OnCollectionFilenameChanged(string value)
    {
        if (SplitEnabled && HasResults)
        {
            RebuildSplits();
        }
    }

    /// <summary>
    /// Turning splitting on with a result builds the preview. Turning it off, or having no result,
    /// clears it. Export stays enabled only while splitting is on and cards exist.
    /// </summary>
    partial void OnSplitEnabledChanged(bool value)
    {
        if (value && HasResults)
        {
            RebuildSplits();
        }
        else
        {
            SplitCards.Clear();
            SplitSummaryText = string.Empty;
            SplitEstimatedSize = string.Empty;
        }

        HasSplitResults = value && SplitCards.Count > 0;
    }

    /// <summary>
    /// SplitCount, SplitMode, SplitSize and SplitPattern each rebuild the preview when splitting is
    /// on and a result exists.
    /// </summary>
    partial void OnSplitCountChanged(int value)
    {
        if (SplitEnabled && HasResults)
        {
            RebuildSplits();
        }
    }

    partial void OnSplitModeChanged(string value)
    {
        // Both opacity properties are computed from SplitMode, so they are raised on every mode
        // change.
        OnPropertyChanged(nameof(SplitCountFieldOpacity));
        OnPropertyChanged(nameof(SplitSizeFieldOpacity));
        if (SplitEnabled && HasResults)
        {
            RebuildSplits();
        }
    }

    partial void OnSplitSizeChanged(int value)
    {
        if (SplitEnabled && HasResults)
        {
            RebuildSplits();
        }
    }

    partial void OnSplitPatternChanged(string value)
    {
        if (SplitEnabled && HasResults)
        {
            RebuildSplits();
        }
    }

    partial void OnCustomPresetNameChanged(string value)
    {
        // HasCustomPreset is computed from the name, so it is raised here.
        OnPropertyChanged(nameof(HasCustomPreset));
    }
}

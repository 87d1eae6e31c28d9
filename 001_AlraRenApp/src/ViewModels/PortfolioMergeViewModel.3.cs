/*
 * Keeps the portfolio merge view model's generated output consistent with its inputs, imports EA
 * files for merging, and maps enhancement options to and from key/value snapshots. Changes to
 * ordinary inputs bump `_stateVersion` and clear the generated output through `InvalidateOutput`,
 * while `_invalidatingOutput` stops the view model's own output and summary notifications from
 * re-entering that path. Imports run in `LoadAsync`: it snapshots settings on the caller's thread,
 * parses files on a worker in `PrepareImport`, then adds the results to `Files` unless a newer
 * operation has started. License changes and check-all toggles re-raise the derived labels and
 * command states the view binds to. Preset application resolves each incoming key to a writable
 * property by reflection and converts the value to that property's type.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlraRen.Engine;
using AlraRen.Engine.EaEnhancement;
using AlraRen.Engine.Shared;

namespace AlraRen.App.ViewModels;

public partial class PortfolioMergeViewModel : ObservableObject
{
    /// <summary>
    /// Swaps the license source and keeps exactly one subscription: the early return on the same
    /// instance avoids subscribing twice, and the old handler is removed before the new one is
    /// added, so a replaced manager no longer drives this view model. Afterwards it re-raises the
    /// license-dependent properties and command states, and it discards any generated output the
    /// new license does not allow exporting.
    /// </summary>
    internal void SetLicenseManager(AlraRen.App.Services.LicenseManager licenseManager)
    {
        if (ReferenceEquals(_licenseManager, licenseManager)) return;
        if (_licenseManager is not null) _licenseManager.LicenseStateChanged -= LicenseStateChanged;
        _licenseManager = licenseManager;
        if (_licenseManager is not null) _licenseManager.LicenseStateChanged += LicenseStateChanged;
        OnPropertyChanged(nameof(CanExportSource));
        OnPropertyChanged(nameof(ShowGeneratedSource));
        OnPropertyChanged(nameof(ShowGeneratedCode));
        OnPropertyChanged(nameof(OutputToggleLabel));
        NotifyExportCommands();
        if (!CanExportSource) InvalidateOutput();
    }

    /// <summary>
    /// Does the same refresh as the tail of SetLicenseManager whenever the current manager reports
    /// a change, so a downgrade while output is shown clears that output at once.
    /// </summary>
    private void LicenseStateChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(CanExportSource));
        OnPropertyChanged(nameof(ShowGeneratedSource));
        OnPropertyChanged(nameof(ShowGeneratedCode));
        OnPropertyChanged(nameof(OutputToggleLabel));
        NotifyExportCommands();
        if (!CanExportSource) InvalidateOutput();
    }

    /// <summary>
    /// Treats any property change as an input change unless it is one of the listed output, status
    /// or derived summary properties. Without that filter, InvalidateOutput clearing Output,
    /// HasOutput and OutputVisible would count as a new input change. The version is bumped here,
    /// so InvalidateOutput is called with false so that it does not bump it a second time.
    /// </summary>
    private void PortfolioPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_invalidatingOutput) return;
        if (e.PropertyName is nameof(Output) or nameof(Status) or nameof(IsBusy) or nameof(HasOutput) or nameof(OutputVisible) or nameof(Findings) or nameof(MetadataDescriptionPreview) or nameof(PortfolioLotInputsLockHint) or nameof(MetadataDescriptionBudget)
            or nameof(CanExportSource) or nameof(ShowGeneratedSource) or nameof(ShowGeneratedCode) or nameof(OutputToggleLabel)
            or nameof(EnabledEnhancementCount) or nameof(EnabledSummary) or nameof(EnhCheckAllLabel) or nameof(DimensionModeSummary)
            or nameof(PortfolioEntryLotInputsEnabled)) return;
        _stateVersion++;
        InvalidateOutput(false);
        NotifyExportCommands();
    }

    /// <summary>
    /// Re-queries CanExecute for every export command and for MergeCommand, so buttons follow busy,
    /// license and output-version changes.
    /// </summary>
    private void NotifyExportCommands()
    {
        SaveOutputCommand.NotifyCanExecuteChanged();
        CopyOutputCommand.NotifyCanExecuteChanged();
        SendToProtectionCommand.NotifyCanExecuteChanged();
        MergeCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Clears the generated output and marks it stale. Setting `_generatedStateVersion` to -1 makes
    /// it differ from any current state version. The guard flag stops the Output, HasOutput and
    /// OutputVisible setters from re-entering through PortfolioPropertyChanged and is reset in
    /// finally even if a setter throws. Each property is written only when it is not already
    /// cleared, which avoids redundant change notifications.
    /// </summary>
    private void InvalidateOutput(bool notifyState = true)
    {
        if (_invalidatingOutput) return;
        _invalidatingOutput = true;
        try
        {
            if (notifyState) _stateVersion++;
            _generatedStateVersion = -1;
            _generatedSource = string.Empty;
            if (!string.IsNullOrEmpty(Output)) Output = string.Empty;
            if (HasOutput) HasOutput = false;
            if (OutputVisible) OutputVisible = false;
            OnPropertyChanged(nameof(ShowGeneratedSource));
            OnPropertyChanged(nameof(ShowGeneratedCode));
            OnPropertyChanged(nameof(OutputToggleLabel));
        }
        finally { _invalidatingOutput = false; }
    }

    // Lot sizing is exclusive across all modes: when any mode toggle is
    // checked, the multiplier field input is LOCKED at 0
    private double LotSizingSafeMartingale()
    {
        // While any lot-sizing mode toggle is enabled, the multiplier
        // field input must show the safe 0, regardless of prior history.
        return (MmEnable || GridPointsEnabled || GridAtrEnabled) ? 0.0
            : (!(MartingaleMultiplier < 0.0) ? MartingaleMultiplier : 0.0);
    }

    /// <summary>
    /// Shows a modal warning. Any exception from showing the box is discarded, so a failed warning
    /// never interrupts the calling code.
    /// </summary>
    private static void WarnLotSizing(string title, string message)
    {
        try { MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning); }
        catch { }
    }

    /// <summary>
    /// Turning any module on also turns the master EnhEnable switch on. Turning a module off leaves
    /// the master switch as it is.
    /// </summary>
    private void OnEnhancementModuleChanged(bool value)
    {
        if (value) EnhEnable = true;
        RefreshSummary();
    }

    /// <summary>
    /// Counts the flags that drive the check-all button; EnhCheckAllLabel and CheckAllEnhancements
    /// both use this count with the same threshold of 31.
    /// </summary>
    private int CountCheckAllEnhancements()
    {
        var flags = new[]
        {
            EnhDd, EnhSpread, EnhExecRetry, EnhWin, EnhLoss, EnhTime, EnhSession, EnhNews,
            EnhLotCap, GridPointsEnabled, GridAtrEnabled, EnhVerbose, EnhDailyPl, EnhConsecHalt, EnhGlobalNBars,
            EnhGlobalExits, EnhAtrSl, EnhAtrTp, EnhAtrBe, EnhAtrTsl, EnhDailyTradeLimit, EnhOrdersPerBar,
            PerStrategyPositionCapEnabled, EnhCooldown, EnhNewsNamed, EnhCsvLogger, EnhSessionLotCap, EnhEnrichComment,
            HideStrategyInputs, HideSelnotoInputs, PortfolioDashboardEnabled, SymbolOverrides, PeriodOverrides
        };
        // Counts the true entries, so the result lies between 0 and the number of listed flags.
        return flags.Count(x => x);
    }

    /// <summary>
    /// Toggles every listed enhancement together. Fewer than 31 enabled flags means check all, and
    /// 31 or more means uncheck all. For example, with 5 enabled every flag becomes true, and with
    /// 31 enabled every flag becomes false.
    /// </summary>
    [RelayCommand]
    private void CheckAllEnhancements()
    {
        var enabled = CountCheckAllEnhancements();
        // The threshold allows for the lot-sizing rule below, which leaves GridPointsEnabled off
        // after a check-all, so a fully checked state does not count every flag.
        var value = enabled < 31;
        EnhDd = value; EnhSpread = value; EnhExecRetry = value; EnhWin = value; EnhLoss = value;
        EnhTime = value; EnhSession = value; EnhNews = value;
        EnhLotCap = value; GridPointsEnabled = value; GridAtrEnabled = value;
        EnhVerbose = value; EnhDailyPl = value; EnhConsecHalt = value; EnhGlobalNBars = value;
        EnhGlobalExits = value;
        EnhAtrSl = value; EnhAtrTp = value; EnhAtrBe = value; EnhAtrTsl = value;
        EnhDailyTradeLimit = value; EnhOrdersPerBar = value; PerStrategyPositionCapEnabled = value;
        EnhCooldown = value;
        EnhNewsNamed = value; EnhCsvLogger = value; EnhSessionLotCap = value; EnhEnrichComment = value;
        HideStrategyInputs = value; HideSelnotoInputs = value; PortfolioDashboardEnabled = value;
        SymbolOverrides = value; PeriodOverrides = value;
        EnhSessWeekEnable = value; EnhSessDailyEnable = value; EnhSessCloseAtEnd = value;
        // The master switch is only forced on. Unchecking all leaves EnhEnable unchanged.
        if (value) EnhEnable = true; // include the Enhancement Module in the check-all

        // Lot sizing is exclusive: checking all selects Adaptive
        // Lot Sizing; uncheck-all returns to no sizing enabled.
        if (value) { MmEnable = false; GridPointsEnabled = false; GridAtrEnabled = true; }
        else { GridPointsEnabled = false; GridAtrEnabled = false; }

        // Re-raises the summary and the lock hints, because the bulk assignments above change
        // several of their inputs at once.
        RefreshSummary();
        OnPropertyChanged(nameof(EnhCheckAllLabel));
    }

    /// <summary>
    /// Text for the check-all button, derived from the same count as the command. 0 gives "Check
    /// All", 12 gives "12/32 enabled", and 31 or more gives "Uncheck All", which matches the point
    /// where the command switches to unchecking.
    /// </summary>
    public string EnhCheckAllLabel
    {
        get
        {
            var c = CountCheckAllEnhancements();
            if (c == 0) return "Check All";
            return c < 31 ? $"{c}/32 enabled" : "Uncheck All";
        }
    }

    /// <summary>
    /// Re-raises every summary and lot-input property that depends on the enhancement flags.
    /// PortfolioPropertyChanged ignores these names, so raising them does not invalidate output.
    /// </summary>
    private void RefreshSummary()
    {
        OnPropertyChanged(nameof(EnabledEnhancementCount));
        OnPropertyChanged(nameof(EnabledSummary));
        OnPropertyChanged(nameof(EnhCheckAllLabel));
        OnPropertyChanged(nameof(PortfolioEntryLotInputsEnabled));
        OnPropertyChanged(nameof(PortfolioLotInputsLockHint));
    }

    [RelayCommand]
    private async Task BrowseAsync()
    {
        // Allows several files at once. A cancelled dialog returns false and nothing is loaded.
        var dialog = new OpenFileDialog { Filter = "MQL5 EAs & ZIP (*.mq5;*.zip)|*.mq5;*.zip|MQL5 EAs (*.mq5)|*.mq5|ZIP archives (*.zip)|*.zip|All files (*.*)|*.*", Multiselect = true };
        if (dialog.ShowDialog().GetValueOrDefault()) await LoadAsync(dialog.FileNames);
    }

    /// <summary>
    /// Entry points for drag-and-drop and programmatic import, all routed through the same
    /// LoadAsync path and its busy guard.
    /// </summary>
    public async Task LoadDroppedAsync(IEnumerable<string> paths) => await LoadAsync(paths);

    public async Task ImportPathsAsync(IEnumerable<string> paths) => await LoadAsync(paths);

    /// <summary>
    /// Public alias that runs the merge.
    /// </summary>
    public async Task GenerateAsync() => await Merge();

    /// <summary>
    /// Returns whatever ClearCore reports.
    /// </summary>
    public bool ClearAll() => ClearCore();

    /// <summary>
    /// Runs an import while guarding against overlap. A second call while busy only updates Status.
    /// Each run takes a new generation number, and after the worker finishes, results are applied
    /// only if that number is still current, so a superseded run leaves Files and IsBusy to the
    /// newer one.
    /// </summary>
    private async Task LoadAsync(IEnumerable<string> paths)
    {
        CrashBreadcrumbs.Mark("Import.PortfolioMerge.LoadAsync:start", "");
        if (IsBusy)
        {
            Status = "Portfolio import is already in progress; wait for it to finish or cancel it first.";
            return;
        }

        // The previous token source is disposed before it is replaced so that it is not leaked.
        // The new token reaches both Task.Run and the worker loop.
        var operation = ++_operationGeneration;
        _operationCts?.Dispose();
        _operationCts = new CancellationTokenSource();
        var token = _operationCts.Token;
        IsBusy = true;
        try
        {
            // Existing rows, findings and the output flag are cleared before parsing, so a failed
            // import leaves an empty list rather than a mix of old and new files.
            Files.Clear(); Findings.Clear(); HasOutput = false;
            // A null sequence is treated as empty, and blank paths are dropped. Paths are trimmed
            // and then deduplicated ignoring case, so " C:\a.mq5" and "c:\A.MQ5" load once.
            var supplied = (paths ?? []).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // AutoHedge and BaseMagic are read here, before the worker starts, so the background
            // parse sees one consistent snapshot even if the user edits them during the import.
            var autoHedge = AutoHedge;
            var baseMagic = BaseMagic;
            var batch = await Task.Run(() => PrepareImport(supplied, autoHedge, baseMagic, token), token);
            token.ThrowIfCancellationRequested();
            if (operation != _operationGeneration) return;
            foreach (var file in batch.Files)
            {
                CrashBreadcrumbs.Mark("Import.PortfolioMerge.LoadAsync:before-ui-update", file.Name);
                Add(file);
                CrashBreadcrumbs.Mark("Import.PortfolioMerge.LoadAsync:after-ui-update", file.Name);
            }
            // Exposure options are only switched on when hard-coded indicator symbols or
            // timeframes are found. They are never switched off here.
            if (batch.HasExternalIndicatorSymbols) SymbolOverrides = true;
            if (batch.HasExternalIndicatorPeriods) PeriodOverrides = true;
            var exposureNote = batch.HasExternalIndicatorSymbols || batch.HasExternalIndicatorPeriods
                ? " Native SELNOTO indicator dependencies detected; " + (batch.HasExternalIndicatorSymbols ? "symbol exposure " : string.Empty)
                  + (batch.HasExternalIndicatorPeriods ? "timeframe exposure " : string.Empty)
                  + "was enabled for the merge. Fixed external indicator symbols/timeframes remain strategy-native; Multi-Symbol/MTF changes the trading context only."
                : string.Empty;
            // For example, two loaded files and one rejection give "Loaded 2 EA file(s). Rejected
            // file(s): x.txt", followed by the exposure note when one applies.
            Status = (batch.Rejected.Count == 0 ? $"Loaded {Files.Count} EA file(s)." : $"Loaded {Files.Count} EA file(s). Rejected file(s): {string.Join(", ", batch.Rejected)}") + exposureNote;
            CrashBreadcrumbs.Mark("Import.PortfolioMerge.LoadAsync:complete", $"count={Files.Count}");
        }
        catch (OperationCanceledException)
        {
            // A cancellation reports status only for the current operation, so a stale run stays
            // silent.
            if (operation == _operationGeneration) Status = "Portfolio import canceled.";
        }
        catch (Exception ex)
        {
            CrashBreadcrumbs.Mark("Import.PortfolioMerge.LoadAsync:EXCEPTION", ex.ToString());
            Status = "Portfolio merge import failed: " + ex.Message;
        }
        finally
        {
            // Only the current operation clears IsBusy and its token source. A run that another
            // operation has superseded leaves both for that operation.
            if (operation == _operationGeneration)
            {
                IsBusy = false;
                _operationCts?.Dispose();
                _operationCts = null;
                NotifyExportCommands();
            }
        }
    }

    /// <summary>
    /// Runs off the UI thread and builds the import batch. Each path is rejected or expanded into
    /// named sources, and each source is parsed with autoHedge and a placeholder magic of 0.
    /// RenderFileList then assigns the final list using baseMagic. Missing paths and unsupported
    /// extensions are rejected with a reason. Format and I/O errors reject only their own file,
    /// while any other exception aborts the whole batch.
    /// </summary>
    private PortfolioImportBatch PrepareImport(IEnumerable<string> paths, bool autoHedge, int baseMagic, CancellationToken token)
    {
        var parsedFiles = new List<PortfolioFile>();
        var rejected = new List<string>();
        foreach (var selected in paths)
        {
            token.ThrowIfCancellationRequested();
            if (!File.Exists(selected)) { rejected.Add(selected + " (not a file or not found)"); continue; }
            var info = new FileInfo(selected);
            string derivedName = info.Name;
            try
            {
                IReadOnlyList<(string name, string source)> entries;
                if (info.Extension.Equals(".mq5", StringComparison.OrdinalIgnoreCase))
                    {
                        CrashBreadcrumbs.Mark("Import.PortfolioMerge.LoadAsync:before-read", derivedName);
                        // A single .mq5 file becomes one entry, read with a cap of 8 MiB. The
                        // bounded async read is waited on synchronously because this method
                        // already runs on a worker thread.
                        entries = [(derivedName, BoundedFileReader.ReadAllTextAsync(selected, 8 * 1024 * 1024, token).GetAwaiter().GetResult())];
                    }
                else if (info.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        CrashBreadcrumbs.Mark("Import.PortfolioMerge.LoadAsync:before-zip", derivedName);
                        entries = _portfolio.PIngestZip(selected, token);
                    }
                else
                    {
                        // Any extension other than .mq5 or .zip is rejected by bare file name and
                        // never read.
                        rejected.Add(derivedName);
                        continue;
                    }
                    foreach (var entry in entries)
                    {
                        token.ThrowIfCancellationRequested();
                        parsedFiles.Add(_portfolio.PReadFile(entry.name, entry.source, autoHedge, 0));
                    }
                // An archive that yields no .mq5 entries is reported as rejected even though it
                // opened without error.
                if (info.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase) && entries.Count == 0) rejected.Add($"{derivedName} (no .mq5 entries)");
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                rejected.Add($"{selected} ({ex.Message})");
            }
        }
        var files = _portfolio.RenderFileList(parsedFiles, baseMagic);
        var hasSymbols = false;
        var hasPeriods = false;
        // Scans the rendered sources for hard-coded indicator symbols and timeframes, and stops
        // early once both kinds have been found.
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            hasSymbols |= _portfolio.ExtractHardcodedIndicatorSymbols(file.Content).Count > 0;
            hasPeriods |= _portfolio.ExtractHardcodedIndicatorPeriods(file.Content).Count > 0;
            if (hasSymbols && hasPeriods) break;
        }
        return new PortfolioImportBatch(files, rejected, hasSymbols, hasPeriods);
    }

    /// <summary>
    /// Wraps a parsed file as a list row. A missing magic shows "-", and an invalid analysis shows
    /// its error text, or "Invalid" when it has none.
    /// </summary>
    private void Add(PortfolioFile parsed) => Files.Add(new PortfolioMergeItem(parsed.Name, parsed.Content, parsed.Analysis.StrategyName, parsed.Analysis.Magic?.ToString() ?? "-", parsed.Analysis.Valid ? "Valid" : parsed.Analysis.Error ?? "Invalid", parsed.WasHedged) { AssignedMagic = parsed.AssignedMagic });

    /// <summary>
    /// Renumbers magics by list position: BaseMagic 1000 with three rows gives 1000, 1001 and 1002.
    /// </summary>
    private void ReassignMagic() { for (int i = 0; i < Files.Count; i++) Files[i].AssignedMagic = BaseMagic + i; }

    /// <summary>Returns a case-insensitive copy of the current enhancement options.</summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, object> GetEnhancementOptionsSnapshot()
        => new System.Collections.Generic.Dictionary<string, object>(BuildEnhancementOptions(), StringComparer.OrdinalIgnoreCase);

    /// <summary>Applies preset/project producer keys by bare key (case-insensitive),
    /// converting each value to the target property's CLR type.
    /// Also accepts legacy-key aliases.</summary>
    public void ApplyEnhancementOptionsSnapshot(System.Collections.Generic.IReadOnlyDictionary<string, object> values)
    {
        // Writable public properties are keyed by their NormalizeKey form, ignoring case. ToDictionary
        // throws if two property names collapse to the same key.
        var props = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Where(p => p.CanWrite).ToDictionary(p => NormalizeKey(p.Name), p => p, StringComparer.OrdinalIgnoreCase);

        // Maps producer register names, and multi-symbol or multi-timeframe keys, to property
        // names where the names differ. The lookup ignores case.
        var map = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // session-week (named session family; generated names enhsessionweek*)
            ["enhsession"] = "EnhSession", ["enhsessiondailyenable"] = "EnhSessDailyEnable",
            ["enhsessionstarth"] = "EnhSessStartH", ["enhsessionstartm"] = "EnhSessStartM",
            ["enhsessionendh"] = "EnhSessEndH", ["enhsessionendm"] = "EnhSessEndM", ["enhsessionfactor"] = "EnhSessFactor",
            ["enhsessioncloseatend"] = "EnhSessCloseAtEnd",
            ["enhsessionweekenable"] = "EnhSessWeekEnable", ["enhsessionweekstartday"] = "EnhSessWeekStartDay",
            ["enhsessionweekstarth"] = "EnhSessWeekStartH", ["enhsessionweekstartm"] = "EnhSessWeekStartM",
            ["enhsessionweekendday"] = "EnhSessWeekEndDay", ["enhsessionweekendh"] = "EnhSessWeekEndH",
            ["enhsessionweekendm"] = "EnhSessWeekEndM", ["enhsessionweekclose"] = "EnhSessWeekClose",
            // lot cap, streaks, grid, ATR, per-strategy cap and news
            ["enhcap"] = "EnhLotCap", ["enhcaplots"] = "EnhLotCapMaxLots",
            ["enhwinstreak"] = "EnhWin", ["enhlossstreak"] = "EnhLoss",
            ["enhgridpoints"] = "GridPointsEnabled", ["enhgridatr"] = "GridAtrEnabled",
            ["enhgridatrperiod"] = "GridAtrPeriod", ["enhgridatrstepmult"] = "GridAtrStepMultiplier",
            ["enhgridatrstepalpha"] = "GridAtrStepEmaAlpha",
            ["enhatrperiod"] = "EnhAtrSlPeriod", ["enhatrmultiplier"] = "EnhAtrSlMultiplier", ["enhatrtimeframe"] = "EnhAtrSlTimeframe",
            ["enhperstratcap"] = "PerStrategyPositionCapEnabled", ["enhperstratmaxpos"] = "PerStrategyMaxPositions",
            ["enhnewscur"] = "EnhNewsCurrencies", ["enhnewsclose"] = "EnhNewsClose",
            // exposure + dashboard + hide inputs (producer register names)
            ["enhexposeindsymbols"] = "SymbolOverrides",
            ["enhexposeindperiods"] = "PeriodOverrides", ["enhdashboard"] = "PortfolioDashboardEnabled",
            ["enhopenpricesopt"] = "OpenPricesOpt",
            ["enhhidestratinputs"] = "HideStrategyInputs",
            // on-chart multi-symbol / multi-symbol multi-timeframe named keys
            ["nhsmsenablemultisymbol"] = "MultiSymbolEnabled",
            ["nhsmssymbollist"] = "MultiSymbolSymbolList", ["nhsmsenableresolution"] = "MultiSymbolEnableResolution",
            ["nhsmsdeduplicate"] = "MultiSymbolDeduplicate", ["nhsmsskipunresolved"] = "MultiSymbolSkipUnresolved",
            ["nhsmsautoaddchartsymbol"] = "MultiSymbolAutoAddChartSymbol", ["nhsmsusederivedmagic"] = "MultiSymbolUseDerivedMagic",
            ["nhsmsdashboardhedgingaware"] = "MultiSymbolDashboardHedgingAware", ["nhsmsdashboardaware"] = "MultiSymbolDashboardAware",
            ["nhsmshedgingaware"] = "MultiSymbolHedgingAware", ["nhsmslogresolution"] = "MultiSymbolLogResolution",
            ["nhsmsmaxbrokerextrachars"] = "MultiSymbolMaxBrokerExtraChars", ["nhsmslogsizing"] = "MultiSymbolLogSizing",
            ["nhsmsenabletimer"] = "MultiSymbolEnableTimer", ["nhsmstimermilliseconds"] = "MultiSymbolTimerMilliseconds",
            ["nhsmshistoryretryseconds"] = "MultiSymbolHistoryRetrySeconds", ["nhsmspendinghistorylogseconds"] = "MultiSymbolPendingHistoryLogSeconds",
            ["nhsmtfenable"] = "MultiTimeframeEnabled",
            ["nhsmtftimeframe1"] = "MultiTimeframeSlot1", ["nhsmtftimeframe2"] = "MultiTimeframeSlot2", ["nhsmtftimeframe3"] = "MultiTimeframeSlot3",
            ["nhsmtftimeframe4"] = "MultiTimeframeSlot4", ["nhsmtftimeframe5"] = "MultiTimeframeSlot5", ["nhsmtftimeframe6"] = "MultiTimeframeSlot6",
            ["nhsmtftimeframe7"] = "MultiTimeframeSlot7", ["nhsmtftimeframe8"] = "MultiTimeframeSlot8", ["nhsmtftimeframe9"] = "MultiTimeframeSlot9",
            ["nhsmtfusederivedmagic"] = "MultiTimeframeUseDerivedMagic", ["nhsmtfdeduplicate"] = "MultiTimeframeDeduplicate",
            ["nhsmtfdashboardaware"] = "MultiTimeframeDashboardAware", ["nhsmtfhedgingaware"] = "MultiTimeframeHedgingAware",
            ["nhsmtflogsizing"] = "MultiTimeframeLogSizing", ["nhsmtfenabletimer"] = "MultiTimeframeEnableTimer",
            ["nhsmtftimermilliseconds"] = "MultiTimeframeTimerMilliseconds", ["nhsmtfhistoryretryseconds"] = "MultiTimeframeHistoryRetrySeconds",
            ["nhsmtfpendinghistorylogseconds"] = "MultiTimeframePendingHistoryLogSeconds", ["enhhidefsbinputs"] = "HideSelnotoInputs"
        };

        // Keys that resolve to no property, and entries with null values, are skipped and leave
        // their property unchanged.
        foreach (var kv in values)
        {
            // Both sides go through NormalizeKey before lookup: the incoming key, and (when building props)
            // each property name. A mapped target is passed through NormalizeKey again, so a map value must
            // survive that same normalisation to find its property.
            var key = NormalizeKey(kv.Key);
            // When the key has no entry in the map, two short legacy keys are checked as aliases
            // for the hide-inputs properties.
            if (!map.TryGetValue(key, out var mapped))
            {
                // Legacy project/preset aliases.
                if (key.Equals("enhhidefsb", StringComparison.OrdinalIgnoreCase)) mapped = nameof(HideSelnotoInputs);
                else if (key.Equals("enhhidestrat", StringComparison.OrdinalIgnoreCase)) mapped = nameof(HideStrategyInputs);
            }
            PropertyInfo? prop = null;
            // A mapped target is looked up directly. If that lookup fails, there is no suffix
            // fallback, and the key is skipped.
            if (mapped != null) { props.TryGetValue(NormalizeKey(mapped), out prop); }
            else if (!props.TryGetValue(key, out prop))
            {
                // Last fallback: unique case-insensitive suffix so any register
                // keeps working regardless of producer/CLR-property naming skew.
                var matches = props.Where(kvp => kvp.Key.EndsWith(key, StringComparison.OrdinalIgnoreCase)).Select(kvp => kvp.Value).ToList();
                // The suffix match is used only when exactly one property fits. An ambiguous or
                // empty match skips the key.
                if (matches.Count == 1) prop = matches[0];
            }
            if (prop is null || kv.Value is null) continue;
            try
            {
                // Nullable property types are unwrapped so that values convert to the underlying
                // type.
                var t = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                object? v;
                // Conversion uses invariant culture, so "1.5" parses the same on every locale.
                // Enum names are matched ignoring case, and the converted value goes through the
                // property's public setter, so any side effects of that setter run.
                if (t == typeof(bool)) v = Convert.ToBoolean(kv.Value, CultureInfo.InvariantCulture);
                else if (t == typeof(string)) v = Convert.ToString(kv.Value, CultureInfo.InvariantCulture) ?? string.Empty;
                else if (t.IsEnum) v = Enum.Parse(t, Convert.ToString(kv.Value, CultureInfo.InvariantCulture) ?? string.Empty, true);
                else v = Convert.ChangeType(kv.Value, t, CultureInfo.InvariantCulture);
                prop.SetValue(this, v);
            }
            catch { /* unknown/mismatched preset key — ignore safely */ }
        }
        // Re-raises only the two enhancement summaries; other dependent properties are left to the
        // individual setters.
        OnPropertyChanged(nameof(EnabledEnhancementCount));
        OnPropertyChanged(nameof(EnabledSummary));
    }

    /// <summary>Returns the current advanced enhancement options.</summary>
    public PortfolioAdvancedEnhancementOptions GetAdvancedEnhancementsSnapshot() => BuildAdvanced();

    /// <summary>Returns the advanced enhancement fields keyed by their prefixed property names.</summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, object> GetAdvancedEnhancementsDictionary() =>
        GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Where(p => p.CanRead && IsGridOrPositionCapProperty(p))
            .ToDictionary(p => "grid_" + p.Name, p => p.GetValue(this), StringComparer.OrdinalIgnoreCase);
}

/*
 * Backs the injector, portfolio and protection panels: it loads one .mq5 source for
 * money-management injection, validates and collects the injection options, runs injection and the
 * optional multi-symbol/multi-timeframe emitters in the background, and publishes the result.
 * Generation counters (`_injectorImportGeneration`, `_injectorSourceGeneration`,
 * `_injectorOptionsGeneration`, `_hedgeOptionsGeneration`) are bumped whenever the source or
 * options change; async work captures them first and drops its result if they moved.
 * `_injectorProcessing` and `_operationCts` let source or option changes cancel a running
 * injection. Portfolio commands forward to `PortfolioMerge` and mirror its status and output, and
 * the protection commands activate or lock an identity and clear derived protection values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlraRen.Engine.EaEnhancement;
using AlraRen.Engine.Shared;
using Microsoft.Win32;

namespace AlraRen.App.ViewModels;

public partial class EaEnhancerViewModel : ObservableObject
{
    private async Task LoadInjectorFileAsync(string path)
    {
        // Takes a new import ticket first, so any older import still awaiting its read or
        // recognition will fail the IsCurrent check below and not overwrite this one.
        long generation = Interlocked.Increment(ref _injectorImportGeneration);
        if (_injectorProcessing) _operationCts?.Cancel();
        // Bumping the source generation before clearing `_injectorSource` makes any injection
        // already in flight fail its generation comparison and discard its output, even if its
        // cancellation is not observed in time.
        Interlocked.Increment(ref _injectorSourceGeneration);
        _injectorSource = string.Empty;
        InjectorFileName = string.Empty;
        InjectorFileSize = string.Empty;
        HasInjectorFile = false;
        IsInjectorSourceRecognized = false;
        InjectorRecognitionStatus = "Loading injector source…";
        InjectorFindings.Clear();
        InvalidateInjectorOutput();
        InjectorChangeLog.Clear();
        // Only one import may own `_injectorImportCts`; the previous one is canceled and the new
        // source replaces it before any awaiting starts.
        _injectorImportCts?.Cancel();
        var importCts = new CancellationTokenSource();
        _injectorImportCts = importCts;
        try
        {
            var loaded = await ReadSingleMq5Async(path, "Only .mq5 files are accepted.", importCts.Token);
            // Checked right after the await so an import canceled during the file read stops
            // before touching the loaded state.
            importCts.Token.ThrowIfCancellationRequested();
            if (!loaded.Exists) { StatusMessage = $"Selected injector input path is missing or is not a file: {path}"; return; }
            if (!loaded.IsMq5) { StatusMessage = loaded.Source; return; }
            string source = loaded.Source;
            // Recognition runs on the thread pool so a large source does not block the UI thread;
            // the token also cancels the task if it has not yet started.
            var recognition = await Task.Run(() => _selnotoRecognizer.Analyze(source), importCts.Token);
            importCts.Token.ThrowIfCancellationRequested();
            // Passes the captured ticket, the current counter and the token to IsCurrent and
            // returns when it reports this import is no longer the latest, leaving the newer
            // import's state alone.
            if (!IsCurrent(generation, _injectorImportGeneration, importCts.Token)) return;
            _injectorSource = source;
            // Second bump of the source generation, now that the new source is in place;
            // injections started against the empty interim state are also discarded.
            _injectorSourceGeneration++;
            bool portfolioSource = IsPortfolioEaSource(source);
            // A portfolio source blocks injection even when the recognizer accepts it, so
            // `IsInjectorSourceRecognized`, which feeds CanInjectMm, needs both conditions.
            IsInjectorSourceRecognized = recognition.IsRecognized && !portfolioSource;
            InjectorRecognitionStatus = portfolioSource
                ? "This EA type is not supported by the independent Injector."
                : recognition.IsRecognized
                ? "Recognized SELNOTO Pro MQL5 EA. Injection is available."
                : "Unrecognized SELNOTO source. Load a genuine Forex Strategy Builder Professional EA; injection is blocked.";
            // Cleared again because the findings list may have gained entries between the reset
            // above and this point.
            InjectorFindings.Clear();
            foreach (string diagnostic in recognition.Diagnostics)
                InjectorFindings.Add(diagnostic);
            if (portfolioSource)
                InjectorFindings.Add("The selected EA type is not supported by this Injector.");
            InjectorFileName = loaded.Name;
            InjectorFileSize = $"{loaded.Length:N0} bytes";
            HasInjectorFile = true;
            HasInjectorOutput = false;
            InjectorOutput = string.Empty;
            InjectorOutputVisible = false;
            InjectorChangeLog.Clear();
            // The command's CanExecute reads HasInjectorFile and IsInjectorSourceRecognized, which
            // both just changed, so the button state must be refreshed.
            InjectMmCommand.NotifyCanExecuteChanged();
            StatusMessage = portfolioSource
                ? $"Loaded {loaded.Name}, but this EA type is not supported by the Injector."
                : recognition.IsRecognized
                ? $"Loaded {loaded.Name}"
                : $"Loaded {loaded.Name}, but it is not a recognizable SELNOTO Pro EA. Generation is blocked.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // A failed import reports its error only if no newer import has started, so an old
            // failure cannot replace the status of the current load.
            if (generation == _injectorImportGeneration)
                StatusMessage = $"Injector EA import failed: {ex.Message}";
        }
        finally
        {
            // The field is cleared only while it still points at this import's source; a newer
            // import may already have stored its own, which must stay in place.
            if (ReferenceEquals(_injectorImportCts, importCts)) _injectorImportCts = null;
            importCts.Dispose();
        }
    }

    /// <summary>
    /// Enables injection only for a loaded, recognized source while no other operation holds
    /// IsBusy.
    /// </summary>
    private bool CanInjectMm() => HasInjectorFile && IsInjectorSourceRecognized && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanInjectMm))]
    private async Task InjectMm()
    {
        // The license check runs before the other guards, so an unlicensed user sees that message
        // first.
        if (!EnsureLicensedAction("EA money-management injection")) return;
        if (!IsInjectorSourceRecognized)
        {
            StatusMessage = "MM injection blocked: load a recognizable SELNOTO Pro EA first.";
            return;
        }
        // ValidateMmInputs writes its own StatusMessage on failure, so this returns without
        // setting one.
        if (!HasInjectorFile || !ValidateMmInputs()) return;
        if (IsBusy) return;
        // Setting `_injectorProcessing` is what makes InvalidateInjectorOutput,
        // NotifyInjectorOptionChanged, LoadInjectorFileAsync and RemoveInjectorFile cancel
        // `_operationCts` while this runs.
        _injectorProcessing = true;
        IsBusy = true;
        StatusMessage = "Injecting money-management and dimensions…";
        try
        {
            // Options and metadata are built on the UI thread from bound properties before the
            // background work starts.
            var options = BuildMmOptions();
            string metadata = _metadata.BuildMetaPropertyLines(
                MmIconFilename, MmIconEnable, MmIconPathMode,
                MmDescriptionLines.Select(x => x.Value), MmDescEnable, MmDescMode);
            // Everything the background lambda needs is copied into locals here so it never reads
            // view-model state from the thread pool; the two generation values let the code detect
            // a source or option change once it is back.
            string injectorSource = _injectorSource;
            long injectorGeneration = _injectorSourceGeneration;
            var multiSymbolSettings = InjectorEnhancements.GetMultiSymbolSettings();
            var mtfSettings = InjectorEnhancements.GetMultiTimeframeSettings();
            var multiSymbolTarget = MultiSymbolTarget.Single;
            long optionsGeneration = Interlocked.Read(ref _injectorOptionsGeneration);
            var metadataService = _metadata;
            var mmInjector = _mmInjector;
            // Uses the shared operation token, which the invalidation paths cancel; the
            // null-forgiving operator means this code requires `_operationCts` to already exist.
            var token = _operationCts!.Token;
            var (result, dimensionResult) = await Task.Run(() =>
            {
                // Injects money management into the captured source in single mode; its Code feeds
                // every emitter branch below and its Changes feed the change log.
                var injected = metadataService.WaitForMMInject(
                    injectorSource,
                    "single",
                    mmInjector,
                    options,
                    metadata);
                MultiTimeframeEmissionResult combined;
                // Only the combined emitter handles both dimensions; the multi-symbol-only result
                // is wrapped into a MultiTimeframeEmissionResult so all three branches yield the
                // same type, and the last branch runs whenever multi-symbol is disabled.
                if (multiSymbolSettings.Enabled && mtfSettings.Enabled)
                {
                    combined = MultiSymbolMultiTimeframeEmitter.Apply(
                        injected.Code,
                        multiSymbolSettings,
                        mtfSettings,
                        multiSymbolTarget);
                }
                else if (multiSymbolSettings.Enabled)
                {
                    var symbolOnly = MultiSymbolEmitter.Apply(injected.Code, multiSymbolSettings, multiSymbolTarget);
                    combined = new MultiTimeframeEmissionResult(
                        symbolOnly.Code,
                        multiSymbolTarget,
                        symbolOnly.Changed,
                        symbolOnly.Diagnostics);
                }
                else
                {
                    combined = MultiTimeframeEmitter.Apply(injected.Code, mtfSettings, multiSymbolTarget);
                }
                // The trade-safety patch is applied to every branch's output; Changed becomes true
                // if an emitter reported a change or the patch altered the text under ordinal
                // comparison.
                string safetyHardened = Mql5TradeSafetyPatcher.Patch(combined.Code);
                combined = new MultiTimeframeEmissionResult(
                    safetyHardened,
                    combined.Target,
                    combined.Changed || !string.Equals(safetyHardened, combined.Code, StringComparison.Ordinal),
                    combined.Diagnostics);
                // Checked before returning so a canceled run throws and reaches the cancellation
                // handler rather than publishing.
                token.ThrowIfCancellationRequested();
                return (injected, combined);
            }, token).ConfigureAwait(true);
            OperationProgress = 90;
            // Both generations are compared with the values captured before the background work; a
            // change in either means the result was built from stale inputs and is dropped.
            if (injectorGeneration != _injectorSourceGeneration || optionsGeneration != Interlocked.Read(ref _injectorOptionsGeneration))
            {
                StatusMessage = "Injection discarded because its source or options changed."; return;
            }
            // Keeps the final emitted text for the ordinal comparison with the money-management
            // output when the change log is written.
            string multiSymbol = dimensionResult.Code;
            // A blank MmOutputName derives the name from the loaded file plus a suffix, with a
            // fixed fallback name passed as well; a supplied name goes through EnsureMq5.
            InjectorOutputFileName = string.IsNullOrWhiteSpace(MmOutputName)
                ? BuildOutputName(InjectorFileName, "-SELNOTO-Pro-Money-Management-Enhanced",
                    "SELNOTO-Pro-Money-Management-Enhanced.mq5")
                : EnsureMq5(MmOutputName);
            // The two callbacks write InjectorOutput and HasInjectorOutput only while both
            // generations still match and the token is not canceled, so a late publish cannot
            // overwrite output for newer inputs. The icon resources are awaited before this call
            // is made.
            var publish = await PublishThroughBuildCenterAsync(
                dimensionResult.Code,
                InjectorOutputFileName,
                code =>
                {
                    if (injectorGeneration == _injectorSourceGeneration
                        && optionsGeneration == Interlocked.Read(ref _injectorOptionsGeneration)
                        && !token.IsCancellationRequested)
                        InjectorOutput = code;
                },
                has =>
                {
                    if (injectorGeneration == _injectorSourceGeneration
                        && optionsGeneration == Interlocked.Read(ref _injectorOptionsGeneration)
                        && !token.IsCancellationRequested)
                        HasInjectorOutput = has;
                },
                token,
                forceServerCompile: true,
                resources: await BuildIconResourcesAsync(token).ConfigureAwait(true));
            // A cancellation that arrives during publishing still ends in the cancellation
            // handler, not in the status updates below.
            token.ThrowIfCancellationRequested();
            if (injectorGeneration != _injectorSourceGeneration || optionsGeneration != Interlocked.Read(ref _injectorOptionsGeneration)) return;
            // Shows a line count only when source export is allowed; otherwise the label says "EX5
            // only".
            InjectorLines = CanExportSource ? $"{CountLines(dimensionResult.Code):N0} lines" : "EX5 only";
            // On a failed publish only the message is shown; the change log keeps its previous
            // entries.
            if (!publish.Ok)
            {
                StatusMessage = publish.Message;
                return;
            }
            InjectorChangeLog.Clear();
            // Each MM injector change becomes one "[tag] text" entry.
            foreach (var change in result.Changes)
                InjectorChangeLog.Add($"[{change.Tag}] {change.Text}");
            // This entry is added whenever the final code differs from the MM injection output,
            // which also covers a change made only by the trade-safety patch.
            if (!string.Equals(multiSymbol, result.Code, StringComparison.Ordinal))
                InjectorChangeLog.Add("[added] Native C# Multi-Symbol runtime emitted with fixture-compatible lifecycle dispatch and identity context.");
            // Blank diagnostics and ones already in the log as exact text are skipped; the rest
            // get a "[dimension]" prefix.
            foreach (string diagnostic in dimensionResult.Diagnostics)
                if (!string.IsNullOrWhiteSpace(diagnostic) && !InjectorChangeLog.Contains(diagnostic))
                    InjectorChangeLog.Add($"[dimension] {diagnostic}");
            StatusMessage = publish.Message;
        }
        catch (OperationCanceledException) { StatusMessage = "Operation canceled. The last valid output was preserved."; }
        catch (Exception ex)
        {
            // Never leave a partial or source-only emission in the output viewer.
            HasInjectorOutput = false;
            // Output text is wiped together with its flag so the save and copy guards, which check
            // both, see nothing to export.
            InjectorOutput = string.Empty;
            InjectorChangeLog.Add("Generation could not be completed. Review the source recognition diagnostics and try again.");
            // Records the failure point and message for crash diagnostics while the user sees only
            // a generic status.
            CrashBreadcrumbs.Mark("EaEnhancer.InjectMm", ex.Message);
            StatusMessage = "MM Suite generation failed safely. No output was created.";
        }
        finally { _injectorProcessing = false; IsBusy = false; }
    }

    /// <summary>
    /// A hedge option change invalidates both the bulk and hedge outputs, since each can depend on
    /// those options.
    /// </summary>
    private void MarkHedgeOptionsChanged()
    {
        Interlocked.Increment(ref _hedgeOptionsGeneration);
        InvalidateBulkOutput();
        InvalidateHedgeOutput();
    }

    /// <summary>
    /// Cancels the shared operation when a bulk run is active, then returns early if there is
    /// nothing to clear so no extra change notifications are raised.
    /// </summary>
    private void InvalidateBulkOutput()
    {
        if (_bulkProcessing) _operationCts?.Cancel();
        // Stored bulk results and the HasBulkOutput flag are both checked because either one alone
        // keeps the export command meaningful.
        if (_bulkOutputs.Count == 0 && !HasBulkOutput) return;
        _bulkOutputs.Clear(); BulkOutputSummary = string.Empty; HasBulkOutput = false;
        ExportBulkZipCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Same pattern as the bulk invalidation: cancel an active hedge run, then clear only when an
    /// output flag or text exists.
    /// </summary>
    private void InvalidateHedgeOutput()
    {
        if (_hedgeProcessing) _operationCts?.Cancel();
        if (!HasHedgeOutput && string.IsNullOrEmpty(HedgeOutput)) return;
        HasHedgeOutput = false; HedgeOutput = string.Empty; HedgeChangeLog.Clear();
    }

    /// <summary>
    /// Also hides the output viewer and clears the change log, so no log entries remain for output
    /// that is gone.
    /// </summary>
    private void InvalidateInjectorOutput()
    {
        if (_injectorProcessing) _operationCts?.Cancel();
        if (!HasInjectorOutput && string.IsNullOrEmpty(InjectorOutput)) return;
        HasInjectorOutput = false; InjectorOutput = string.Empty; InjectorOutputVisible = false; InjectorChangeLog.Clear();
    }

    /// <summary>
    /// The options generation is bumped first so an injection already past its background stage
    /// discards its result even if the cancel comes too late.
    /// </summary>
    private void NotifyInjectorOptionChanged()
    {
        Interlocked.Increment(ref _injectorOptionsGeneration);
        if (_injectorProcessing) _operationCts?.Cancel();
        InjectMmCommand.NotifyCanExecuteChanged();
        InvalidateInjectorOutput();
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure sets StatusMessage and returns false, so
    /// only one problem is reported at a time; for example MmMethod 4 with MmAllowMartingale false
    /// fails the first check, and MmMinLots 0.1 with MmMaxLots 0.05 fails the min/max ordering
    /// check.
    /// </summary>
    private bool ValidateMmInputs()
    {
        // NaN compares false against every bound, so the explicit finiteness test is what rejects
        // NaN and infinities in the range checks below.
        static bool Finite(double x) => !double.IsNaN(x) && !double.IsInfinity(x);
        if (MmMethod is < 0 or > 4 || (MmMethod == 4 && !MmAllowMartingale))
        { StatusMessage = "Select one of the supported MM methods; Martingale requires its explicit enable switch."; return false; }
        if (MmPropMode is < 0 or > 1) { StatusMessage = "Proportional mode must be Linear (0) or Sqrt (1)."; return false; }
        if (MmMartScopeMode is < 0 or > 1) { StatusMessage = "Martingale scope must be Per-Strategy (0) or Portfolio (1)."; return false; }
        if (MmDecimals is < 0 or > 8) { StatusMessage = "Lot decimals must be between 0 and 8."; return false; }
        if (!Finite(MmFixedSize) || MmFixedSize <= 0 || !Finite(MmBaseEquity) || MmBaseEquity <= 0 ||
            !Finite(MmBaseLotSize) || MmBaseLotSize <= 0 || !Finite(MmLotsIfNoMm) || MmLotsIfNoMm <= 0)
        { StatusMessage = "Fixed, base, and fallback lot inputs must be finite and greater than zero."; return false; }
        if (!Finite(MmMinLots) || !Finite(MmMaxLots) || MmMinLots <= 0 || MmMaxLots < MmMinLots)
        { StatusMessage = "Minimum and maximum lots must be finite, positive, and ordered."; return false; }
        // Zero risk is accepted here, while fixed and base sizes must be strictly positive.
        if (!Finite(MmRiskPctEquity) || MmRiskPctEquity < 0 || MmRiskPctEquity > 100 || !Finite(MmRiskPctBalance) || MmRiskPctBalance < 0 || MmRiskPctBalance > 100)
        { StatusMessage = "Risk percentages must be between 0 and 100."; return false; }
        if (MmSlPtsEquity < 0 || MmSlPtsBalance < 0 || MmMartSlPtsFallback < 0)
        { StatusMessage = "Stop-loss points cannot be negative."; return false; }
        // The multiplier must be at least 1, so 1.0 is allowed and 0.5 is rejected; maximum steps
        // is limited to 0 through 100.
        if (!Finite(MmMartLotsStart) || MmMartLotsStart <= 0 || !Finite(MmMartMultiplier) || MmMartMultiplier < 1 ||
            !Finite(MmMartMaxRiskReset) || MmMartMaxRiskReset < 0 || MmMartMaxSteps is < 0 or > 100 ||
            MmMartSlPtsFallback < 0)
        { StatusMessage = "Martingale values are out of range."; return false; }
        if (string.IsNullOrWhiteSpace(MmCsvLoggerFile) || MmCsvLoggerFile.Length > 128) { StatusMessage = "CSV logger filename is required and must be 128 characters or fewer."; return false; }
        // Path.GetFileName returns only the last segment, so any directory part makes it differ
        // from the input; "out\\x.mq5" yields "x.mq5" and is rejected. A blank name skips these
        // checks and the default name is used instead.
        if (!string.IsNullOrWhiteSpace(MmOutputName) && (MmOutputName.Length > 128 || Path.GetFileName(MmOutputName) != MmOutputName || MmOutputName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)) { StatusMessage = "Output name must be a filename without a directory or invalid characters, and no longer than 128 characters."; return false; }
        return true;
    }

    /// <summary>
    /// Writes MmEnable into InjectorEnhancements first, then copies that object's option snapshot
    /// into a case-insensitive dictionary. The initializer entries and the dashboard values that
    /// follow overwrite any snapshot key with the same name in any casing, so the view-model values
    /// win.
    /// </summary>
    private Dictionary<string, object> BuildMmOptions()
    {
        InjectorEnhancements.MmEnable = MmEnable;
        var options = new Dictionary<string, object>(InjectorEnhancements.GetEnhancementOptionsSnapshot(), StringComparer.OrdinalIgnoreCase)
        {
            ["enh_CSVLogger_File"] = MmCsvLoggerFile,
            ["mm_Enable"] = MmEnable, ["mm_Method"] = MmMethod, ["mm_AllowMartingale"] = MmAllowMartingale,
            ["mm_FixedSize"] = MmFixedSize, ["mm_RiskPctEquity"] = MmRiskPctEquity,
            ["mm_SLPtsEquity"] = MmSlPtsEquity, ["mm_RiskPctBalance"] = MmRiskPctBalance,
            ["mm_SLPtsBalance"] = MmSlPtsBalance, ["mm_BaseEquity"] = MmBaseEquity,
            ["mm_BaseLotSize"] = MmBaseLotSize, ["mm_PropMode"] = MmPropMode,
            ["mm_MinLots"] = MmMinLots, ["mm_MaxLots"] = MmMaxLots,
            ["mm_LotsIfNoMM"] = MmLotsIfNoMm, ["mm_Decimals"] = MmDecimals,
            ["mm_MartLotsStart"] = MmMartLotsStart, ["mm_MartMultiplier"] = MmMartMultiplier,
            ["mm_MartMaxRiskReset"] = MmMartMaxRiskReset, ["mm_MartMaxSteps"] = MmMartMaxSteps,
            ["mm_MartSlPtsFallback"] = MmMartSlPtsFallback, ["mm_MartSeparateByDir"] = MmMartSeparateByDir,
            ["mm_MartScopeMode"] = MmMartScopeMode,
            ["enh_EnrichComment"] = EnhEnrichComment,
            ["enh_EnrichComment_Mode"] = EnhEnrichCommentMode,
            ["enh_EnrichComment_Text"] = EnhEnrichCommentText,
            ["enh_EnrichComment_Prefix"] = EnhEnrichCommentText,
            ["enh_EnrichComment_Group"] = EnhEnrichCommentGroup,
            ["enh_Verbose"] = EnhVerbose,
            ["enh_GlobalNBars"] = EnhGlobalNBars,
            ["enh_GlobalNBars_Count"] = EnhGlobalNBarsCount,
            ["enh_GlobalExits"] = EnhGlobalExits,
            ["enh_GlobalExits_SL"] = EnhGlobalExitsSl,
            ["enh_GlobalExits_TP"] = EnhGlobalExitsTp,
            ["enh_GlobalExits_BE"] = EnhGlobalExitsBe,
            ["enh_GlobalRegime"] = EnhGlobalRegime,
            ["enh_GlobalRegime_P0"] = EnhGlobalRegimeP0,
            ["enh_GlobalRegime_P1"] = EnhGlobalRegimeP1,
            ["enh_GlobalRegime_P2"] = EnhGlobalRegimeP2,
            ["enh_GlobalRegime_P3"] = EnhGlobalRegimeP3,
            ["enh_GlobalRegime_P4"] = EnhGlobalRegimeP4,
            ["enh_GlobalRegime_P5"] = EnhGlobalRegimeP5,
            ["enh_HUD_Disable"] = EnhHudDisable
        };
        // Dashboard settings read under the "mm" prefix are added last and override any earlier
        // key with the same name.
        var dash = ReadCurrentDashboardSettings("mm");
        options["enh_Dashboard"] = dash.Enabled;
        options["mmDashboard_DefOn"] = dash.DashDefaultOn;
        options["mm-eaDashDisplayName"] = dash.DisplayName;
        options["enh_Dash_Name"] = dash.Name;
        options["enh_DashDailyLoss"] = dash.DailyLoss;
        options["enh_DashMaxDD"] = dash.MaxDd;
        options["enh_DashMarginWarn"] = dash.MarginWarn;
        options["enh_DashMarginLock"] = dash.MarginLock;
        options["enh_DashMaxRisk"] = dash.MaxRisk;
        options["enh_DashPosX"] = dash.PosX;
        options["enh_DashPosY"] = dash.PosY;
        options["enh_DashWidth"] = dash.Width;
        options["enh_DashTimer"] = dash.Timer;
        options["enh_Dash_Theme"] = dash.ThemeIndex;
        options["enh_Dash_DefaultTab"] = dash.DefaultTab;
        options["enh_Dash_StatusDur"] = dash.StatusDuration;
        options["enh_Dash_KillSwitch"] = dash.KillSwitch;
        options["enh_Dash_Persist"] = dash.Persist;
        options["enh_Dash_StatusBar"] = dash.StatusBar;
        options["enh_Dash_TiledStart"] = dash.TiledStart;
        return options;
    }

    /// <summary>
    /// Save and copy need source export to be permitted, an output flag plus non-empty text, and no
    /// busy operation.
    /// </summary>
    private bool CanSaveOrCopyInjectorOutput() => CanExportSource && HasInjectorOutput && !string.IsNullOrEmpty(InjectorOutput) && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSaveOrCopyInjectorOutput))]
    private async Task SaveInjectorOutput()
    {
        // Export permission is checked before the license, and the empty check repeats the
        // CanExecute test in case the output was cleared after the button state was last
        // refreshed.
        if (!EnsureSourceExportAllowed(nameof(SaveInjectorOutput))) return;
        if (!EnsureLicensedAction("EA money-management export")) return;
        if (string.IsNullOrEmpty(InjectorOutput)) return;
        await SaveTextFileAsync(InjectorOutput, InjectorOutputFileName, "MQL5 (*.mq5)|*.mq5|All files (*.*)|*.*");
    }

    [RelayCommand(CanExecute = nameof(CanSaveOrCopyInjectorOutput))]
    private async Task CopyInjectorOutput()
    {
        // Same guard order as saving: export permission, license, then non-empty output.
        if (!EnsureSourceExportAllowed(nameof(CopyInjectorOutput))) return;
        if (!EnsureLicensedAction("EA money-management copy")) return;
        if (string.IsNullOrEmpty(InjectorOutput)) return;
        await CopyTextAsync(InjectorOutput);
    }

    /// <summary>
    /// Mirrors the reset at the start of LoadInjectorFileAsync but loads nothing. The import ticket
    /// and source generation are bumped so any pending import or injection drops its result, and
    /// both the import and operation tokens are canceled.
    /// </summary>
    [RelayCommand]
    private void RemoveInjectorFile()
    {
        Interlocked.Increment(ref _injectorImportGeneration);
        _injectorImportCts?.Cancel();
        if (_injectorProcessing) _operationCts?.Cancel();
        _injectorSourceGeneration++;
        _injectorSource = string.Empty;
        InjectorFileName = string.Empty;
        InjectorFileSize = string.Empty;
        HasInjectorFile = false;
        IsInjectorSourceRecognized = false;
        InjectorRecognitionStatus = "No SELNOTO Pro source loaded.";
        InjectorFindings.Clear();
        HasInjectorOutput = false;
        InjectorOutput = string.Empty;
        InjectorOutputVisible = false;
        InjectorChangeLog.Clear();
        InjectMmCommand.NotifyCanExecuteChanged();
        StatusMessage = "Injector source cleared; active work canceled.";
    }

    /// <summary>
    /// Switches to the portfolio panel, runs the browse command only if it can execute now, and
    /// mirrors the merge status either way.
    /// </summary>
    [RelayCommand]
    private async Task BrowsePortfolioFilesAsync()
    {
        SelectedPanelIndex = 1;
        if (PortfolioMerge.BrowseCommand.CanExecute(null))
            await PortfolioMerge.BrowseCommand.ExecuteAsync(null);
        StatusMessage = PortfolioMerge.Status;
    }

    /// <summary>
    /// Drops go straight to PortfolioMerge after switching to its panel; its status is then shown
    /// as the app status.
    /// </summary>
    public async Task HandlePortfolioDropAsync(IEnumerable<string> paths)
    {
        SelectedPanelIndex = 1;
        await PortfolioMerge.ImportPathsAsync(paths);
        StatusMessage = PortfolioMerge.Status;
    }

    /// <summary>
    /// Copies the stored portfolio preferences into the merge view model; the output name is copied
    /// only when non-blank so the merge keeps its own default otherwise.
    /// </summary>
    private void SyncLegacyPortfolioPrefsIntoMerge()
    {
        PortfolioMerge.BaseMagic = PortfolioBaseMagic;
        PortfolioMerge.AutoHedge = PortfolioAutoHedge;
        PortfolioMerge.SymbolOverrides = PortfolioSymbolOverrides;
        PortfolioMerge.PeriodOverrides = PortfolioPeriodOverrides;
        if (!string.IsNullOrWhiteSpace(PortfolioOutputFileName))
            PortfolioMerge.OutputFileName = PortfolioOutputFileName;
    }

    private bool CanMergePortfolio() => !IsBusy;

    /// <summary>
    /// Checks the license and the file count, delegates generation, and copies output into this
    /// view model only when the merge reports HasOutput; otherwise any earlier portfolio output is
    /// left in place.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMergePortfolio))]
    private async Task MergePortfolio()
    {
        if (!EnsureLicensedAction("EA portfolio merge")) return;
        SelectedPanelIndex = 1;
        if (PortfolioMerge.Files.Count == 0)
        {
            StatusMessage = "Load SELNOTO Pro .mq5 files or a ZIP of .mq5 EAs in Portfolio Builder first.";
            return;
        }

        await PortfolioMerge.GenerateAsync();
        StatusMessage = PortfolioMerge.Status;
        if (PortfolioMerge.HasOutput)
        {
            PortfolioOutput = PortfolioMerge.Output;
            PortfolioOutputFileName = PortfolioMerge.OutputFileName;
            HasPortfolioOutput = true;
        }
        MergePortfolioCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Same rule as the injector output: export permission, an output flag with text, and not busy.
    /// </summary>
    private bool CanSaveOrCopyPortfolioOutput() => CanExportSource && HasPortfolioOutput && !string.IsNullOrEmpty(PortfolioOutput) && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSaveOrCopyPortfolioOutput))]
    private async Task SavePortfolioOutput()
    {
        if (!EnsureSourceExportAllowed(nameof(SavePortfolioOutput))) return;
        if (!EnsureLicensedAction("EA portfolio export")) return;
        if (string.IsNullOrEmpty(PortfolioOutput)) return;
        await SaveTextFileAsync(PortfolioOutput, PortfolioOutputFileName, "MQL5 (*.mq5)|*.mq5|All files (*.*)|*.*");
    }

    [RelayCommand(CanExecute = nameof(CanSaveOrCopyPortfolioOutput))]
    private async Task CopyPortfolioOutput()
    {
        if (!EnsureSourceExportAllowed(nameof(CopyPortfolioOutput))) return;
        if (!EnsureLicensedAction("EA portfolio copy")) return;
        if (string.IsNullOrEmpty(PortfolioOutput)) return;
        await CopyTextAsync(PortfolioOutput);
    }

    /// <summary>
    /// Local portfolio lists are cleared only when PortfolioMerge.ClearAll succeeds; on false its
    /// status is shown and nothing here changes.
    /// </summary>
    [RelayCommand]
    private void ClearPortfolioFiles()
    {
        if (!PortfolioMerge.ClearAll())
        {
            StatusMessage = PortfolioMerge.Status;
            return;
        }
        PortfolioItems.Clear();
        _portfolioFiles.Clear();
        PortfolioFindings.Clear();
        PortfolioOutput = string.Empty;
        HasPortfolioOutput = false;
        MergePortfolioCommand.NotifyCanExecuteChanged();
        StatusMessage = PortfolioMerge.Status;
    }

    /// <summary>
    /// Requires the license and a loaded salt, trims the brand, then requires a non-empty brand and
    /// a passphrase of at least 8 characters. The passphrase is cleared right after activation, so
    /// each activation needs it typed again.
    /// </summary>
    [RelayCommand]
    private void InitializeProtection()
    {
        if (!EnsureLicensedAction("EA protection identity activation")) return;
        if (!ProtectionSaltReady) { StatusMessage = "Protection salt is still loading. Try again in a moment."; return; }
        ProtectionBrand = ProtectionBrand.Trim();
        if (ProtectionBrand.Length == 0 || ProtectionPassphrase.Length < 8) { StatusMessage = "Brand name is required and passphrase must contain at least 8 characters."; return; }
        var state = _protection.ProtActivateIdentity(ProtectionBrand, ProtectionPassphrase, ProtectionSalt, _protectionState);
        ProtectionIdentityLoaded = state.IdentityLoaded; ProtectionLicensorId = state.LicensorId; ProtectionIdentityStatus = state.Status; ProtectionPassphrase = string.Empty;
        StatusMessage = $"Protection identity activated for {ProtectionBrand} ({ProtectionLicensorId}).";
    }

    /// <summary>
    /// Locks the identity and clears every generated protection code, preview and output so no
    /// values built with the unlocked identity remain on screen.
    /// </summary>
    [RelayCommand]
    private void LockProtection()
    {
        if (!EnsureLicensedAction("EA protection identity locking")) return;
        var state = _protection.ProtLockIdentity(_protectionState);
        ProtectionIdentityLoaded = state.IdentityLoaded; ProtectionLicensorId = state.LicensorId; ProtectionIdentityStatus = "Locked";
        ProtectionGeneratedCode = string.Empty; ProtectionCodeVerification = string.Empty; ProtectionCodeDetails = string.Empty; ProtectionCodeLengthWarning = string.Empty; ProtectionRenewalCode = string.Empty; ProtectionPreview = string.Empty; ProtectionPreviewVisible = false; ProtectionOutput = string.Empty; HasProtectionOutput = false;
    }

}

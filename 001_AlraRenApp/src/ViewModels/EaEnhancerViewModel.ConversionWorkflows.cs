/*
 * Runs the EA enhancer's hedge, bulk and injector workflows. Text is pasted or files are chosen or
 * dropped, a recognizer analyzes each source, and only recognized sources enable conversion
 * through the enhancement pipeline. Results stay as exportable source text or, when the
 * entitlement forbids source export, are compiled to EX5 through the Build Center. Counters
 * (_hedgeImportGeneration, _hedgeSourceGeneration, _hedgeOptionsGeneration, _bulkGeneration) are
 * read before each await and compared afterwards, so work that finishes after its input changed is
 * dropped instead of overwriting newer state. CanExecute predicates read IsBusy, the mode and the
 * recognition flags.
 */
using System.IO;
using System.IO.Compression;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using AlraRen.Engine.Shared;

namespace AlraRen.App.ViewModels;

public partial class EaEnhancerViewModel
{
    /// <summary>
    /// Treats the text in HedgeSourceText as a new hedge source. It resets the current source and
    /// output first, then runs the recognizer on a worker thread. The result is applied only if no
    /// later paste, file load or removal has raised _hedgeImportGeneration in the meantime.
    /// </summary>
    [RelayCommand]
    private async Task UseHedgePastedText()
    {
        // Without the source-export entitlement the paste box is emptied and nothing is
        // recognized.
        if (!CurrentBuildEntitlement.CanExportSource)
        {
            HedgeSourceText = string.Empty;
            StatusMessage = "Pasted source is unavailable for the current entitlement.";
            return;
        }
        if (string.IsNullOrWhiteSpace(HedgeSourceText))
            return;

        string source = HedgeSourceText;
        // The byte count runs on a worker thread because a string near the limit is costly to
        // scan, and ConfigureAwait(true) resumes on the UI thread before properties are set. UTF-8
        // bytes, not chars, are measured, so a 3-byte character counts three times toward the
        // limit.
        int utf8Bytes = await Task.Run(() => System.Text.Encoding.UTF8.GetByteCount(source)).ConfigureAwait(true);
        if (utf8Bytes > MaxPastedSourceUtf8Bytes)
        {
            HedgeSourceText = string.Empty;
            StatusMessage = "Pasted source exceeds the 8 MiB UTF-8 limit.";
            return;
        }
        // Taking a new generation makes any earlier paste or file load that is still awaiting
        // recognition stale; that earlier call compares its number after its await and quits.
        long generation = Interlocked.Increment(ref _hedgeImportGeneration);
        // A conversion in progress runs on the shared _operationCts, so it is canceled too,
        // because its source is about to be replaced.
        if (_hedgeProcessing)
            _operationCts?.Cancel();
        // The previous import's token is canceled, and the new source belongs to this call until
        // the finally block releases it.
        _hedgeImportCts?.Cancel();
        CancellationTokenSource cts = new();
        _hedgeImportCts = cts;
        // The source generation is raised before clearing, so a ConvertHedge still in flight sees
        // a changed source and discards its result.
        Interlocked.Increment(ref _hedgeSourceGeneration);
        _hedgeSource = string.Empty;
        // The old source's name, size and output are cleared before the await, so they are not
        // shown next to the new paste while recognition runs.
        InvalidateHedgeOutput();
        HasHedgeFile = false;
        IsHedgeSourceRecognized = false;
        HedgeFileName = string.Empty;
        HedgeFileSize = string.Empty;

        try
        {
            // The token only stops the task if it has not started yet. Analyze does not receive
            // the token, so the check on the next line catches a cancel that arrives during the
            // analysis.
            Engine.EaEnhancement.SelnotoSourceAnalysis recognition = await Task.Run(
                () => _selnotoRecognizer.Analyze(source), cts.Token);
            cts.Token.ThrowIfCancellationRequested();
            // IsCurrent gets the generation snapshot, the live counter and the token; a false
            // result leaves the newer import's state untouched.
            if (!IsCurrent(generation, _hedgeImportGeneration, cts.Token))
                return;
            ApplyPastedHedgeRecognition(source, recognition);
        }
        catch (OperationCanceledException)
        {
            // Cancellation means a newer import or a removal took over and set its own status, so
            // nothing is reported here.
            return;
        }
        catch (Exception ex)
        {
            // An error from a superseded import is dropped so it cannot overwrite the newer
            // import's status.
            if (generation == _hedgeImportGeneration)
                StatusMessage = "Pasted-source recognition failed: " + ex.Message;
        }
        finally
        {
            // The field is cleared only if no newer import has replaced it, so a later call's live
            // token is kept. The source is disposed in every case because this call created it.
            if (ReferenceEquals(_hedgeImportCts, cts))
                _hedgeImportCts = null;
            cts.Dispose();
        }
    }

    /// <summary>
    /// Commits a source and its recognition result to the hedge UI. Paste, file load and the
    /// UI-test path all use it, and file load then overwrites the name and size. Raising
    /// _hedgeSourceGeneration makes a conversion still running on the previous source drop its
    /// result.
    /// </summary>
    private void ApplyPastedHedgeRecognition(string source, Engine.EaEnhancement.SelnotoSourceAnalysis recognition)
    {
        _hedgeSource = source;
        _hedgeSourceGeneration++;
        // Pasted text has no file name, so a fixed name is used; BrowseHedgeFileAsync overwrites
        // it and the size afterwards.
        HedgeFileName = "pasted_input.mq5";
        // The size here counts UTF-16 chars (e.g. "12,345 chars"), unlike the file path, which
        // reports bytes.
        HedgeFileSize = $"{source.Length:N0} chars";
        HasHedgeFile = true;
        IsHedgeSourceRecognized = recognition.IsRecognized;
        HedgeRecognitionStatus = recognition.IsRecognized
            ? "Recognized SELNOTO Pro MQL5 EA. Hedge conversion is available."
            : "Unrecognized SELNOTO source. Load a genuine Forex Strategy Builder Professional EA; conversion is blocked.";
        // The findings list is rebuilt from scratch so diagnostics from the previous source do not
        // linger.
        HedgeFindings.Clear();
        foreach (string finding in recognition.Diagnostics)
            HedgeFindings.Add(finding);
        // This is an ordinal, case-sensitive search for the literal call text, and only recognized
        // sources get this extra finding.
        if (recognition.IsRecognized)
            HedgeFindings.Add(_hedgeSource.Contains("PositionSelect(_Symbol)", StringComparison.Ordinal)
                ? "Blind PositionSelect(_Symbol) detected."
                : "No blind PositionSelect(_Symbol) detected.");
        // CanConvertHedge reads the recognition flag that was just changed, so the button is
        // re-evaluated.
        ConvertHedgeCommand.NotifyCanExecuteChanged();
        StatusMessage = recognition.IsRecognized
            ? "Pasted SELNOTO Pro MQL5 source loaded."
            : "Pasted source is not a recognizable SELNOTO Pro EA. Generation is blocked.";
    }

    /// <summary>
    /// Synchronous counterpart of UseHedgePastedText. It applies the same byte limit but runs
    /// recognition on the calling thread, and it does not check the entitlement or touch the import
    /// generation or tokens.
    /// </summary>
    public void LoadHedgeTextForUiTest(string source)
    {
        // Null becomes an empty string, which passes the size check and is handed to recognition.
        HedgeSourceText = source ?? string.Empty;
        if (System.Text.Encoding.UTF8.GetByteCount(HedgeSourceText) > MaxPastedSourceUtf8Bytes)
        {
            HedgeSourceText = string.Empty;
            StatusMessage = "Pasted source exceeds the 8 MiB UTF-8 limit.";
            return;
        }
        ApplyPastedHedgeRecognition(HedgeSourceText, _selnotoRecognizer.Analyze(HedgeSourceText));
    }

    /// <summary>
    /// Single-file conversion needs single mode, a recognized source and no running operation;
    /// CanProcessBulk requires the opposite mode.
    /// </summary>
    private bool CanConvertHedge() => HedgeSingleMode && IsHedgeSourceRecognized && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanConvertHedge))]
    private async Task ConvertHedge()
    {
        // CanExecute is re-evaluated only when notified, so its conditions are checked again here
        // before any work starts.
        if (!EnsureLicensedAction("EA hedging conversion"))
            return;
        if (!IsHedgeSourceRecognized)
        {
            StatusMessage = "Hedge conversion blocked: load a recognizable SELNOTO Pro EA first.";
            return;
        }
        if (string.IsNullOrEmpty(_hedgeSource))
            return;
        if (IsBusy)
            return;
        // _hedgeProcessing tells the paste and remove commands that _operationCts currently
        // belongs to this conversion and may be canceled.
        _hedgeProcessing = true;
        IsBusy = true;
        StatusMessage = "Converting SELNOTO Pro EA (hedging)…";
        try
        {
            // Each option is read from one Hopt property; the numbering of those properties does
            // not follow the order of the options.
            Engine.EaEnhancement.EnhancementOptions options = new()
            {
                AddHeader = Hopt4,
                FixAggregate = Hopt1,
                FixManageOrder = Hopt2,
                FixFloat = Hopt3,
                FixTicketType = Hopt5,
                FixAddReduce = Hopt6,
                FixDetectClosing = Hopt7
            };
            string sourceSnapshot = _hedgeSource;
            long sourceGeneration = _hedgeSourceGeneration;
            long optionsGeneration = Interlocked.Read(ref _hedgeOptionsGeneration);
            // The same token covers the pipeline and the publication; it is checked after each
            // await because Task.Run only uses it to stop a task that has not started.
            var token = _operationCts!.Token;
            var result = await Task.Run(() => _pipeline.Process(sourceSnapshot, options), token)
                .ConfigureAwait(true);
            token.ThrowIfCancellationRequested();
            // Example: the user pastes new text while the pipeline runs. UseHedgePastedText raises
            // _hedgeSourceGeneration from 4 to 5, and ApplyPastedHedgeRecognition raises it to 6.
            // The snapshot 4 then no longer matches and the output is dropped.
            if (sourceGeneration != _hedgeSourceGeneration ||
                optionsGeneration != Interlocked.Read(ref _hedgeOptionsGeneration))
            {
                StatusMessage = "Hedge conversion discarded because its source or options changed.";
                return;
            }
            OperationProgress = 55;
            // The two callbacks let the Build Center set the visible output and its flag. Each
            // repeats the generation and cancel checks, because publication can call them after
            // the source or options have changed.
            var publication = await PublishThroughBuildCenterAsync(
                result.Code,
                BuildOutputName(HedgeFileName, "-SELNOTO-Pro-Hedging-Enhanced", "SELNOTO-Pro-Hedging-Enhanced.mq5"),
                code =>
                {
                    if (sourceGeneration == _hedgeSourceGeneration &&
                        optionsGeneration == Interlocked.Read(ref _hedgeOptionsGeneration) &&
                        !token.IsCancellationRequested)
                        HedgeOutput = code;
                },
                has =>
                {
                    if (sourceGeneration == _hedgeSourceGeneration &&
                        optionsGeneration == Interlocked.Read(ref _hedgeOptionsGeneration) &&
                        !token.IsCancellationRequested)
                        HasHedgeOutput = has;
                },
                token);
            // A stale publication returns here without touching the output name, line count,
            // change log or status.
            token.ThrowIfCancellationRequested();
            if (sourceGeneration != _hedgeSourceGeneration ||
                optionsGeneration != Interlocked.Read(ref _hedgeOptionsGeneration))
                return;
            // On failure only the status changes; the name, counts and change log of the previous
            // run remain.
            if (!publication.Ok)
            {
                StatusMessage = publication.Message;
                return;
            }
            HedgeOutputFileName = BuildOutputName(HedgeFileName, "-SELNOTO-Pro-Hedging-Enhanced", "SELNOTO-Pro-Hedging-Enhanced.mq5");
            // Without source export the line count is withheld and "EX5 only" is shown instead.
            HedgeLines = CanExportSource ? CountLines(result.Code).ToString("N0") + " lines" : "EX5 only";
            HedgeChanges = result.Changes.Count.ToString("N0") + " changes";
            HedgeChangeLog.Clear();
            foreach (Engine.EaEnhancement.EnhancementChange change in result.Changes)
                HedgeChangeLog.Add("[" + change.Tag + "] " + change.Text);
            StatusMessage = publication.Message;
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Operation canceled. The last valid output was preserved.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Hedge conversion failed: " + ex.Message;
        }
        finally
        {
            // These are reset in finally, so a failure or cancel does not leave the other commands
            // believing a hedge conversion still owns _operationCts.
            _hedgeProcessing = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Bulk processing needs bulk mode, at least one queued file and no running operation.
    /// </summary>
    private bool CanProcessBulk() => !HedgeSingleMode && BulkFiles.Count > 0 && !IsBusy;

    /// <summary>
    /// Converts every queued file with the same options in one background loop. The results are
    /// then kept in memory for ZIP export, or, without the source entitlement, each one is
    /// published to EX5 in turn.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanProcessBulk))]
    private async Task ProcessBulkAsync()
    {
        if (!EnsureLicensedAction("EA bulk conversion"))
            return;
        // A single unrecognized file blocks the whole batch; ClearBulkFiles lets the user rebuild
        // the queue.
        if (BulkFiles.Any(x => !x.IsRecognized))
        {
            StatusMessage = "Bulk conversion blocked: every queued file must be a recognizable SELNOTO Pro EA.";
            return;
        }
        if (BulkFiles.Count == 0 || IsBusy)
            return;
        _bulkProcessing = true;
        IsBusy = true;
        // The bulk generation is raised here and compared after the await, so only the latest
        // batch may publish its outputs.
        long generation = Interlocked.Increment(ref _bulkGeneration);
        var token = _operationCts!.Token;
        // The queue is copied to tuples so the background loop does not enumerate the observable
        // collection the UI may change.
        List<(string Name, string FullPath, string? InlineContent)> files = BulkFiles.Select(item => (item.Name, item.FullPath, item.InlineContent)).ToList();
        Engine.EaEnhancement.EnhancementOptions options = new()
        {
            AddHeader = Hopt4,
            FixAggregate = Hopt1,
            FixManageOrder = Hopt2,
            FixFloat = Hopt3,
            FixTicketType = Hopt5,
            FixAddReduce = Hopt6,
            FixDetectClosing = Hopt7
        };
        // The options and suffix are captured on the UI thread. The loop uses these values even if
        // the toggles change, and the options generation detects such a change afterwards.
        long optionsGeneration = Interlocked.Read(ref _hedgeOptionsGeneration);
        string suffix = BulkSuffix;
        try
        {
            StatusMessage = $"Preparing bulk conversion for {files.Count} file(s)…";
            List<BulkOutputItem> outputs = await Task.Run(() =>
            {
                var results = new List<BulkOutputItem>(files.Count);
                foreach (var file in files)
                {
                    // The token is checked once per file, so a cancel stops the loop between
                    // files, not in the middle of one.
                    token.ThrowIfCancellationRequested();
                    // Inline content takes precedence over the file. Otherwise the file is read
                    // again here, capped at 8 MiB, so edits made after queuing are used.
                    string selectedSource = file.InlineContent ?? BoundedFileReader.ReadAllText(file.FullPath, 8L * 1024L * 1024L);
                    string converted = _pipeline.Process(selectedSource, options).Code;
                    // Example: Alpha.mq5 with an empty or blank suffix becomes Alpha-Hedged.mq5;
                    // with the suffix "_H" it becomes Alpha_H.mq5.
                    string outputName = Path.GetFileNameWithoutExtension(file.Name) + (string.IsNullOrWhiteSpace(suffix) ? "-Hedged" : suffix) + ".mq5";
                    results.Add(new BulkOutputItem(outputName, converted, "Generated in memory; ready for ZIP export."));
                }
                token.ThrowIfCancellationRequested();
                return results;
            }, token);

            token.ThrowIfCancellationRequested();
            // A stale batch returns without a status; the newer batch reports its own.
            if (generation != _bulkGeneration || optionsGeneration != Interlocked.Read(ref _hedgeOptionsGeneration))
                return;
            // The list is cleared before the branch, so the non-source branch leaves no source
            // payloads in _bulkOutputs.
            _bulkOutputs.Clear();
            if (CanExportSource)
            {
                _bulkOutputs.ReplaceRange(outputs);
                BulkOutputSummary = string.Join(Environment.NewLine, outputs.Select(
                    x => $"{x.Name} ({CountLines(x.Content):N0} lines)"));
                HasBulkOutput = outputs.Count > 0;
                StatusMessage = $"Bulk conversion generated {outputs.Count} output(s). Ready to export as ZIP or open Build Center.";
                return;
            }
            // Without source entitlement each output is compiled one at a time on the UI context;
            // a failure is counted and the loop goes on.
            int compiled = 0;
            int failed = 0;
            List<string> summaryLines = new();
            foreach (BulkOutputItem output in outputs)
            {
                token.ThrowIfCancellationRequested();
                // The generation is checked again after each publication await; a newer batch ends
                // this loop without writing a summary.
                if (generation != _bulkGeneration)
                    return;
                // No-op callbacks keep each per-file publication from writing the single-file
                // hedge output properties.
                var publication = await PublishThroughBuildCenterAsync(
                    output.Content,
                    output.Name,
                    _ => { },
                    _ => { },
                    token,
                    applyProtectedOutputState: false).ConfigureAwait(true);
                if (publication.Ok)
                {
                    compiled++;
                    // A summary line reads like "Alpha-Hedged.mq5 → EX5", followed by " · " and
                    // the output file name when a path came back.
                    summaryLines.Add(output.Name + " → EX5" + (string.IsNullOrEmpty(publication.OutputPath) ? "" : " · " + Path.GetFileName(publication.OutputPath)));
                }
                else
                {
                    failed++;
                    summaryLines.Add(output.Name + " · blocked (" + publication.Message + ")");
                }
            }
            BulkOutputSummary = summaryLines.Count == 0 ? "No outputs." : string.Join(Environment.NewLine, summaryLines);
            HasBulkOutput = summaryLines.Count > 0;
            StatusMessage = failed == 0
                ? $"Bulk conversion compiled {compiled} EX5 output(s). Source is not available on this license."
                : $"Bulk conversion finished: {compiled} compiled, {failed} blocked. Source is not available on this license.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Bulk conversion canceled; no stale output was published.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Bulk conversion failed: " + ex.Message;
        }
        finally
        {
            // ExportBulkZip depends on HasBulkOutput and _bulkOutputs, so both commands are
            // re-evaluated once IsBusy is false again.
            _bulkProcessing = false;
            IsBusy = false;
            ExportBulkZipCommand.NotifyCanExecuteChanged();
            ProcessBulkCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// ZIP export needs the source entitlement and in-memory outputs; the non-source branch of
    /// ProcessBulkAsync leaves _bulkOutputs empty, so the command stays disabled there.
    /// </summary>
    private bool CanExportBulkZip() => CanExportSource && HasBulkOutput && _bulkOutputs.Count > 0 && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanExportBulkZip))]
    private async Task ExportBulkZipAsync()
    {
        if (!EnsureSourceExportAllowed("ExportBulkZip"))
            return;
        if (!EnsureLicensedAction("EA bulk export"))
            return;
        // The snapshot is taken on the UI thread so the background writer does not see later
        // changes; outputs with empty content are excluded and are not counted in the status.
        List<BulkOutputItem> snapshot = _bulkOutputs.Where(output => !string.IsNullOrEmpty(output.Content)).ToList();
        if (snapshot.Count == 0)
        {
            StatusMessage = "No exportable source payloads are available for this license.";
            return;
        }
        string path = AlraRen.App.Services.ModernBrowseDialogs.SaveFile("Save bulk MQL5 ZIP", "ZIP archive (*.zip)|*.zip", "SELNOTO-Bulk-Enhanced.zip", "zip");
        // A blank path ends the export with no status change.
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            await Task.Run(() =>
            {
                // Entries are written one at a time. The using declarations close the writer and
                // the entry stream at the end of each iteration, before the next entry is created.
                // UTF8Encoding(false) writes the text without a byte-order mark.
                using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
                foreach (BulkOutputItem item in snapshot)
                {
                    if (string.IsNullOrEmpty(item.Content))
                        continue;
                    ZipArchiveEntry entry = archive.CreateEntry(item.Name, CompressionLevel.Fastest);
                    using Stream stream = entry.Open();
                    using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
                    writer.Write(item.Content);
                }
            });
            StatusMessage = $"Exported {snapshot.Count} generated EA(s) to {Path.GetFileName(path)}.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Bulk ZIP export failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Save and copy share one predicate: source entitlement, an output flagged as present with
    /// non-empty text, and no running work.
    /// </summary>
    private bool CanSaveOrCopyHedgeOutput()
    {
        return CanExportSource && HasHedgeOutput && !string.IsNullOrEmpty(HedgeOutput) && !IsBusy;
    }

    [RelayCommand(CanExecute = nameof(CanSaveOrCopyHedgeOutput))]
    private async Task SaveHedgeOutput()
    {
        if (!EnsureSourceExportAllowed(nameof(SaveHedgeOutput)))
            return;
        if (!EnsureLicensedAction("EA hedging export"))
            return;
        if (!HasHedgeOutput || string.IsNullOrEmpty(HedgeOutput))
            return;

        // HedgeOutputFileName is set by the last successful conversion.
        await SaveTextFileAsync(HedgeOutput, HedgeOutputFileName, "MQL5 (*.mq5)|*.mq5|All files (*.*)|*.*");
    }

    [RelayCommand(CanExecute = nameof(CanSaveOrCopyHedgeOutput))]
    private async Task CopyHedgeOutput()
    {
        if (!EnsureSourceExportAllowed(nameof(CopyHedgeOutput)))
            return;
        if (!EnsureLicensedAction("EA hedging copy"))
            return;
        if (string.IsNullOrEmpty(HedgeOutput))
            return;
        await CopyTextAsync(HedgeOutput);
    }

    private bool CanSendHedgeToProtection()
    {
        return CanExportSource && HasHedgeOutput && !IsBusy && !string.IsNullOrWhiteSpace(HedgeOutput);
    }

    [RelayCommand(CanExecute = nameof(CanSendHedgeToProtection))]
    private void SendHedgeToProtection()
    {
        StageGeneratedEaForProtection(HedgeOutputFileName, HedgeOutput, "Hedge Converter");
    }

    [RelayCommand]
    private void RemoveHedgeFile()
    {
        Interlocked.Increment(ref _hedgeImportGeneration);
        _hedgeImportCts?.Cancel();
        if (_hedgeProcessing)
            _operationCts?.Cancel();
        // The source generation moves as well, so a ConvertHedge that has already passed its
        // cancellation check still fails its generation check.
        _hedgeSourceGeneration++;
        _hedgeSource = string.Empty;
        HedgeSourceText = string.Empty;
        HedgeFileName = string.Empty;
        HedgeFileSize = string.Empty;
        HasHedgeFile = false;
        IsHedgeSourceRecognized = false;
        HedgeRecognitionStatus = "No SELNOTO Pro source loaded.";
        HasHedgeOutput = false;
        HedgeOutput = string.Empty;
        HedgeOutputVisible = false;
        HedgeFindings.Clear();
        HedgeChangeLog.Clear();
        ConvertHedgeCommand.NotifyCanExecuteChanged();
        StatusMessage = "Hedge source cleared; active work canceled.";
    }

    private bool CanSendInjectorToProtection()
    {
        return CanExportSource && HasInjectorOutput && !IsBusy && !string.IsNullOrWhiteSpace(InjectorOutput);
    }

    [RelayCommand(CanExecute = nameof(CanSendInjectorToProtection))]
    private void SendInjectorToProtection()
    {
        StageGeneratedEaForProtection(InjectorOutputFileName, InjectorOutput, "EA Injector");
    }

    [RelayCommand]
    private async Task BrowseInjectorFileAsync()
    {
        OpenFileDialog dlg = new()
        {
            Filter = "MQL5 EA (*.mq5)|*.mq5|All files (*.*)|*.*"
        };
        if (dlg.ShowDialog() != true)
            return;
        await LoadInjectorFileAsync(dlg.FileName);
    }

    [RelayCommand]
    private void SetHedgeSingleMode() => HedgeSingleMode = true;

    [RelayCommand]
    private void SetHedgeBulkMode() => HedgeSingleMode = false;

    /// <summary>The mode decides which of the two hedge commands may run.</summary>
    partial void OnHedgeSingleModeChanged(bool value)
    {
        ConvertHedgeCommand.NotifyCanExecuteChanged();
        ProcessBulkCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Loads one .mq5 file into the single-file hedge converter, as a paste is loaded; a paste still
    /// being recognized is superseded.
    /// </summary>
    [RelayCommand]
    private async Task BrowseHedgeFileAsync()
    {
        OpenFileDialog dlg = new()
        {
            Filter = "MQL5 EA (*.mq5)|*.mq5|All files (*.*)|*.*"
        };
        if (dlg.ShowDialog() != true)
            return;
        // Shares _hedgeImportGeneration with UseHedgePastedText and cancels its token, but gets no
        // token of its own, so only the generation check can end this load early.
        long generation = Interlocked.Increment(ref _hedgeImportGeneration);
        _hedgeImportCts?.Cancel();
        try
        {
            // Reading cannot be canceled. When the file is not .mq5, the returned Source holds the
            // message shown in the status.
            var loaded = await ReadSingleMq5Async(dlg.FileName, "Only .mq5 files are accepted.", CancellationToken.None);
            if (!loaded.Exists) { StatusMessage = $"Selected hedge input path is missing or is not a file: {dlg.FileName}"; return; }
            if (!loaded.IsMq5) { StatusMessage = loaded.Source; return; }
            string source = loaded.Source;
            var recognition = await Task.Run(() => _selnotoRecognizer.Analyze(source));
            // A newer paste or file load started during the awaits wins.
            if (generation != _hedgeImportGeneration)
                return;
            // The old paste and the output of the previous source go, as RemoveHedgeFile drops them.
            HedgeSourceText = string.Empty;
            InvalidateHedgeOutput();
            ApplyPastedHedgeRecognition(source, recognition);
            // Set after ApplyPastedHedgeRecognition has written the paste defaults; here the size
            // is in bytes.
            HedgeFileName = loaded.Name;
            HedgeFileSize = $"{loaded.Length:N0} bytes";
            StatusMessage = recognition.IsRecognized
                ? $"Loaded {loaded.Name}"
                : $"Loaded {loaded.Name}, but it is not a recognizable SELNOTO Pro EA. Generation is blocked.";
        }
        catch (Exception ex)
        {
            // An error from a superseded load is dropped.
            if (generation == _hedgeImportGeneration)
                StatusMessage = $"Hedge EA import failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task BrowseBulkFilesAsync()
    {
        OpenFileDialog dlg = new()
        {
            Filter = "MQL5 EA (*.mq5)|*.mq5|All files (*.*)|*.*",
            Multiselect = true
        };
        if (dlg.ShowDialog() != true)
            return;
        // Multi-select goes through the drop path, so the same filtering, de-duplication and
        // recognition apply.
        await HandleHedgeDropAsync(dlg.FileNames);
    }

    /// <summary>Empties the bulk queue, so files that blocked a batch can be replaced.</summary>
    [RelayCommand]
    private void ClearBulkFiles()
    {
        BulkFiles.Clear();
        ProcessBulkCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Queues .mq5 files dropped onto the hedge converter (or chosen with Browse) for bulk
    /// conversion, each with its recognizer verdict; a path already queued is skipped. A file that
    /// cannot be read, or is over 8 MiB, queues none of them and is reported in the status.
    /// </summary>
    public async Task HandleHedgeDropAsync(IEnumerable<string> paths)
    {
        // Only existing files with a .mq5 extension (in any case) whose path is not already queued
        // pass; both comparisons ignore case.
        string[] files = (paths ?? []).Where(p => p.EndsWith(".mq5", StringComparison.OrdinalIgnoreCase) && File.Exists(p)
            && !BulkFiles.Any(b => string.Equals(b.FullPath, p, StringComparison.OrdinalIgnoreCase))).ToArray();
        try
        {
            // ToList inside Task.Run makes the reads and recognition run on the worker thread
            // rather than later, when the list is enumerated on the UI thread.
            var items = await Task.Run(() => files.Select(path =>
            {
                var recognition = _selnotoRecognizer.Analyze(BoundedFileReader.ReadAllText(path, 8L * 1024L * 1024L));
                return new BulkFileItem(path, Path.GetFileName(path), new FileInfo(path).Length)
                {
                    IsRecognized = recognition.IsRecognized,
                    RecognitionStatus = recognition.IsRecognized ? "recognized" : "not a SELNOTO Pro EA",
                };
            }).ToList());
            foreach (var item in items)
                BulkFiles.Add(item);
            // Queuing any file switches to bulk mode, and no queued file keeps the current mode.
            // Example: 0 items in single mode stays single; 2 items set it false.
            HedgeSingleMode = items.Count == 0 && HedgeSingleMode;
            ProcessBulkCommand.NotifyCanExecuteChanged();
            StatusMessage = $"{items.Count} file(s) queued for bulk hedge conversion.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Bulk hedge import failed: {ex.Message}";
        }
    }

    /// <summary>Accepts one .mq5 file dropped onto the Injector surface.</summary>
    public async Task HandleInjectorDropAsync(IEnumerable<string> paths)
    {
        // Blank entries are removed before counting, so one path plus empty strings still loads
        // that path.
        string[] filtered = (paths ?? []).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        if (filtered.Length == 0)
            return;
        if (filtered.Length > 1)
        {
            StatusMessage = "EA Injector accepts one .mq5 file; no dropped file was loaded.";
            return;
        }
        await LoadInjectorFileAsync(filtered[0]);
    }

    private void OnPortfolioSendToProtectionRequested(object? sender, GeneratedEaHandoff handoff)
    {
        // Handler for the Portfolio Builder's send-to-protection request.
        StageGeneratedEaForProtection(handoff.FileName, handoff.Source, "Portfolio Builder");
    }

    /// <summary>
    /// Compiles a Portfolio Builder handoff straight through the build service without showing or
    /// saving the source. The result is recorded in the build session, and status goes to
    /// PortfolioMerge.Status instead of StatusMessage.
    /// </summary>
    private async Task OnPortfolioCompileOnlyBuildRequested(object? sender, GeneratedEaHandoff handoff)
    {
        Engine.BuildCenter.BuildEntitlement entitlement = CurrentBuildEntitlement;
        // Both the compile right and a remaining build count are required; the entitlement's own
        // message explains a refusal.
        if (!entitlement.CanCompile || !entitlement.HasRemainingBuilds)
        {
            PortfolioMerge.Status = entitlement.Message;
            return;
        }

        try
        {
            if (_buildService is null)
            {
                PortfolioMerge.Status = "Build Center is unavailable; no source was exposed or saved.";
                return;
            }

            string outputName = Path.GetFileNameWithoutExtension(handoff.FileName);
            // Icon resources are built with the portfolio's compile-only token, so canceling it
            // stops both the icon step and the build.
            var artifact = Engine.BuildCenter.GeneratedEaArtifact.FromSource(
                Engine.BuildCenter.EaSourceKind.Selnoto, handoff.Source, outputName,
                await BuildIconResourcesAsync(PortfolioMerge.CompileOnlyOperationToken, PortfolioMerge).ConfigureAwait(true));
            var result = await _buildService.BuildAsync(
                    new Engine.BuildCenter.EaBuildRequest(artifact, false),
                    _licenseManager?.Result,
                    _licenseManager?.StoredLicenseKey,
                    progress: _buildSession?.CreateProgress(),
                    ct: PortfolioMerge.CompileOnlyOperationToken)
                .ConfigureAwait(true);
            // Build details and the session record are updated for any build that returns, whether
            // it succeeded or failed.
            HasBuildDetails = true;
            _buildSession?.Record(result, "Portfolio Builder");
            ViewBuildDetailsCommand.NotifyCanExecuteChanged();
            // Both Succeeded and SucceededWithWarnings count as success.
            PortfolioMerge.Status = result.Status is Engine.BuildCenter.BuildStatus.Succeeded
                or Engine.BuildCenter.BuildStatus.SucceededWithWarnings
                    ? "Portfolio compiled to EX5. Source remains protected. " + result.Message
                    : "Portfolio EX5 build failed: " + result.Message;
        }
        catch (OperationCanceledException)
        {
            PortfolioMerge.Status = "Portfolio EX5 build canceled; no source was exposed.";
        }
        catch (Exception ex)
        {
            // GetBaseException unwraps nested exceptions, such as one inside an
            // AggregateException, so the innermost message is shown.
            PortfolioMerge.Status = "Portfolio EX5 build failed: " + ex.GetBaseException().Message;
        }
    }

    /// <summary>
    /// Copies generated source into the EA Protection panel and re-runs recognition on it. It
    /// clears any earlier protection output and preview, refreshes the protection commands and
    /// changes the selected panel.
    /// </summary>
    private void StageGeneratedEaForProtection(string fileName, string source, string origin)
    {
        if (!CanExportSource || string.IsNullOrWhiteSpace(source))
        {
            StatusMessage = "EA Protection accepts generated source only for source-entitled licenses. Plus/trial builds remain EX5-only.";
            return;
        }

        Engine.EaEnhancement.SelnotoSourceAnalysis recognition = _selnotoRecognizer.Analyze(source);
        _protectionSource = source;
        // The protection source generation is raised the same way as the hedge source generation,
        // so work tied to the previous protection source can be told apart.
        _protectionSourceGeneration++;
        ProtectionFileName = string.IsNullOrWhiteSpace(fileName) ? "Generated-EA.mq5" : fileName;
        // The size is the UTF-8 byte count of the in-memory text; e.g. 10 ASCII chars plus one "é"
        // gives 12 bytes.
        ProtectionFileSize = $"{System.Text.Encoding.UTF8.GetByteCount(source):N0} bytes";
        HasProtectionFile = true;
        IsProtectionSourceRecognized = recognition.IsRecognized;
        // The variant is set only for a recognized source and is an empty string otherwise.
        ProtectionVariant = recognition.IsRecognized
            ? Engine.EaEnhancement.CommercialEaProtectionAdapter.EaVariant.SelnotoProMql5.ToString()
            : string.Empty;
        ProtectionRecognitionStatus = recognition.IsRecognized
            ? "Generated EA received from " + origin + ". EA Protection is ready."
            : "Generated source is not a recognizable SELNOTO Pro EA. Protection is blocked.";
        ProtectionOutput = string.Empty;
        HasProtectionOutput = false;
        ProtectionPreview = string.Empty;
        ProtectionPreviewVisible = false;
        GenerateProtectionPreviewCommand.NotifyCanExecuteChanged();
        InjectProtectionCommand.NotifyCanExecuteChanged();
        ProtectGeneratedEaCommand.NotifyCanExecuteChanged();
        SelectedPanelIndex = 3;
        StatusMessage = recognition.IsRecognized
            ? origin + " EA sent to EA Protection: " + ProtectionFileName + "."
            : origin + " EA was received, but protection recognition failed.";
    }

    /// <summary>
    /// Three marker checks, two ordinal and one case-insensitive; any single match classifies the
    /// source as a portfolio EA, which the injector refuses.
    /// </summary>
    private static bool IsPortfolioEaSource(string source)
    {
        return source.Contains("#define PORTFOLIO_SIZE", StringComparison.Ordinal)
               || source.Contains("SELNOTO Pro Hedging Portfolio EA", StringComparison.OrdinalIgnoreCase)
               || source.Contains("NHS_MTF_MSF_PORTFOLIO_ACTIVE", StringComparison.Ordinal);
    }

    /// <summary>
    /// Loads source into the injector. Injection is enabled only when recognition passes and the
    /// source does not look like a portfolio EA. Output and change log from earlier runs are
    /// cleared.
    /// </summary>
    private void LoadInjectorSource(string fileName, string source)
    {
        _injectorSource = source ?? string.Empty;
        _injectorSourceGeneration++;
        Engine.EaEnhancement.SelnotoSourceAnalysis recognition = _selnotoRecognizer.Analyze(_injectorSource);
        bool unsupportedPortfolio = IsPortfolioEaSource(_injectorSource);
        IsInjectorSourceRecognized = recognition.IsRecognized && !unsupportedPortfolio;
        InjectorRecognitionStatus = unsupportedPortfolio
            ? "This EA type is not supported by the independent Injector."
            : recognition.IsRecognized
                ? "Recognized SELNOTO Pro MQL5 EA. Injection is available."
                : "Unrecognized SELNOTO source. Load a genuine Forex Strategy Builder Professional EA; injection is blocked.";
        InjectorFindings.Clear();
        foreach (string finding in recognition.Diagnostics)
            InjectorFindings.Add(finding);
        if (unsupportedPortfolio)
            InjectorFindings.Add("The selected EA type is not supported by this Injector.");
        InjectorFileName = string.IsNullOrWhiteSpace(fileName) ? "Generated-EA.mq5" : fileName;
        InjectorFileSize = $"{System.Text.Encoding.UTF8.GetByteCount(_injectorSource):N0} bytes";
        // True for any non-blank source, recognized or not, so an unrecognized file still appears
        // as loaded along with its findings; a blank source counts only if the recognizer accepts
        // it.
        HasInjectorFile = recognition.IsRecognized || !string.IsNullOrWhiteSpace(_injectorSource);
        HasInjectorOutput = false;
        InjectorOutput = string.Empty;
        InjectorChangeLog.Clear();
        // InjectMm is re-evaluated after the recognition flag and the output have been reset.
        InjectMmCommand.NotifyCanExecuteChanged();
    }
}

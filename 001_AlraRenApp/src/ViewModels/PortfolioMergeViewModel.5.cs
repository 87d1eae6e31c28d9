/*
 * Lets the user edit EA metadata (icon file, description lines) and runs the portfolio merge, then
 * exports or hands off the generated MQL5 source. A merge snapshots its inputs on the UI thread,
 * reads and generates on a background task under a cancellation token, and publishes results only
 * if the operation generation and state version still match when it resumes. Clear bumps both
 * counters, so an in-flight merge discards its result. Generated code is always kept in
 * _generatedSource, but it is exposed through Output only when CanExportSource holds. Otherwise it
 * is passed to CompileOnlyBuildRequested. Save, copy and send re-check that the output belongs to
 * the current state version.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlraRen.Engine.EaEnhancement;
using AlraRen.App.Services;
using MessageBox = System.Windows.MessageBox;

namespace AlraRen.App.ViewModels;

public sealed partial class PortfolioMergeViewModel
{
    [RelayCommand]
    private async Task BrowseMetadataIcon()
    {
        // A null path is treated as the user backing out of the dialog, and nothing changes.
        var path = ModernBrowseDialogs.PickFile(
                "Select EA icon",
                "Icon files (*.ico)|*.ico|All files (*.*)|*.*",
                null,
                null,
                true);
        if (path is null) return;
        // The existence check runs on the thread pool. ConfigureAwait(true) resumes on the
        // captured context, so the property setters below run there; a file removed after picking
        // is silently ignored.
        if (!await Task.Run(() => File.Exists(path)).ConfigureAwait(true)) return;
        MetadataIconSourcePath = path;
        MetadataIconFilename = Path.GetFileName(path);
        // Picking a file always switches the icon to local mode and enables it, even if it was
        // disabled before.
        MetadataIconPathMode = "local";
        MetadataIconEnabled = true;
    }

    [RelayCommand]
    private void ClearMetadataIcon()
    {
        // Only the path and filename are reset; MetadataIconPathMode and MetadataIconEnabled keep
        // their current values.
        MetadataIconSourcePath = string.Empty;
        MetadataIconFilename = string.Empty;
    }

    private void UpdateMetadataPreview()
    {
        // Normalizing first makes the budget and preview reflect the same lines the editor will
        // hold afterwards.
        NormalizeMetadataLines();
        var rawLines = MetadataDescriptionLines.Select(x => x.Value);
        var (bytes, remaining, lines, _, _) = _metadata.UpdateDescBudget(rawLines, MetadataDescriptionMode);
        MetadataDescriptionBudget = $"{bytes} / {511}  -  {remaining} remaining  -  {lines} line(s)";
        MetadataDescriptionPreview = _metadata.UpdateDescPreview(rawLines, MetadataDescriptionMode);
    }

    [RelayCommand]
    private void AddMetadataDescriptionLine()
    {
        var current = MetadataDescriptionLines.Select(x => x.Value).ToArray();
        // AddDescLine is given the current lines and may return a list no longer than before when
        // it declines to add; only a grown result's last element is appended.
        var next = _metadata.AddDescLine(current, MetadataDescriptionMode, "").ToArray();

        if (next.Length <= current.Length) return;

        AddMetadataLine(next[^1]);
        UpdateMetadataPreview();
    }

    [RelayCommand]
    private void RemoveMetadataDescriptionLine(MetadataDescriptionLine? line)
    {
        if (line is null) return;
        // Remove returns false for a line not in the collection, so a stale or repeated remove
        // does nothing.
        if (!MetadataDescriptionLines.Remove(line)) return;
        // Detaching the handler stops edits on the removed object from driving this view model.
        line.PropertyChanged -= MetadataLine_PropertyChanged;
        // At least one (empty) line is kept so the editor never shows an empty list.
        if (MetadataDescriptionLines.Count == 0) AddMetadataLine(string.Empty);
        UpdateMetadataPreview();
    }

    private void NormalizeMetadataLines()
    {
        // Setting Value below raises PropertyChanged on each line; this flag stops a nested call
        // from starting a second normalization pass while this one runs.
        if (_normalizingMetadataLines) return;
        _normalizingMetadataLines = true;

        try
        {
            var normalized = _metadata.NormalizeDescLines(MetadataDescriptionLines.Select(x => x.Value), MetadataDescriptionMode);

            // Surplus lines are trimmed from the end. The loop below indexes the collection by
            // position, so it relies on normalized being no longer than the collection.
            while (MetadataDescriptionLines.Count > normalized.Count)
            {
                var removed = MetadataDescriptionLines[^1];
                MetadataDescriptionLines.RemoveAt(MetadataDescriptionLines.Count - 1);
                removed.PropertyChanged -= MetadataLine_PropertyChanged;
            }
            for (var i = 0; i < normalized.Count; i++) MetadataDescriptionLines[i].Value = normalized[i];
        }
        finally
        {
            _normalizingMetadataLines = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanMerge))]
    private async Task Merge()
    {
        // Repeats the CanMerge test because the command can be invoked without its CanExecute
        // being re-queried.
        if (Files.Count == 0 || IsBusy) return;
        var validationError = ValidateInputs();
        if (validationError is not null)
        {
            Status = validationError;
            return;
        }
        // Each run gets a fresh generation number; a later Merge or Clear increments it, which
        // marks this run as superseded.
        var operation = ++_operationGeneration;
        _operationCts?.Dispose();
        _operationCts = new CancellationTokenSource();
        var token = _operationCts.Token;
        // The state version at start is compared on completion, so edits during generation cause
        // the result to be dropped.
        _stateVersionAtStart = _stateVersion;
        IsBusy = true;
        MergeCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        Findings.Clear();
        Status = "Preparing portfolio merge…";
        try
        {
            // Inputs and options are copied to plain values here so the background work never
            // touches the observable collections or bound properties.
            var inputs = Files.Select(x => (x.Name, x.Content, x.AssignedMagic)).ToArray();
            var opts = GetPortfolioGenerateOptions();
            var autoHedge = AutoHedge;
            var count = inputs.Length;
            var enabled = EnabledEnhancementCount;
            Status = $"Generating portfolio from {count} EA file(s)…";
            // Passing the token to Task.Run as well means a cancel before the task starts skips it
            // entirely.
            var work = await Task.Run(() => PrepareAndGenerateMerge(inputs, opts, autoHedge, token), token).ConfigureAwait(true);
            token.ThrowIfCancellationRequested();
            // A superseded or outdated run returns without touching findings or output; finally
            // still resets busy state if the generation is unchanged.
            if (operation != _operationGeneration || _stateVersion != _stateVersionAtStart) return;
            foreach (var finding in work.Findings)
                Findings.Add(finding);
            // Detection depends on the exact suffix text written by PrepareAndGenerateMerge; the
            // two strings must change together.
            if (work.Findings.Any(f => f.EndsWith("StrategyManager::GetStrategy not found.", StringComparison.Ordinal)))
            {
                Status = "Merge failed: one or more files are missing StrategyManager::GetStrategy.";
                return;
            }
            var generated = work.Code;
            // For example, "Portfolio" becomes "Portfolio.mq5", while "Portfolio.MQ5" is kept as
            // is because the comparison ignores case.
            OutputFileName = OutputFileName.EndsWith(".mq5", StringComparison.OrdinalIgnoreCase)
                ? OutputFileName
                : OutputFileName + ".mq5";
            _generatedSource = generated;
            // Records which state the code was built from; the export CanExecute checks compare it
            // with _stateVersion.
            _generatedStateVersion = _stateVersion;
            // Without the source entitlement Output stays empty and only _generatedSource holds
            // the code.
            Output = CanExportSource ? generated : string.Empty;
            HasOutput = CanExportSource;
            OutputVisible = false;
            OnPropertyChanged(nameof(ShowGeneratedSource));
            NotifyExportCommands();
            Status = $"Portfolio merge generated from {count} EA file(s) with {enabled}/32 core enhancements.";
            // With no subscriber the null-coalescing falls back to a completed task; with several,
            // a multicast Invoke returns only the last handler's task.
            if (!CanExportSource) await (CompileOnlyBuildRequested?.Invoke(this, new GeneratedEaHandoff(OutputFileName, _generatedSource)) ?? Task.CompletedTask);
        }
        catch (OperationCanceledException)
        {
            // Only the current run reports cancellation, so a run cancelled by Clear does not
            // overwrite "Cleared.".
            if (operation == _operationGeneration) Status = "Portfolio generation canceled.";
        }
        catch (Exception ex)
        {
            if (operation == _operationGeneration)
            {
                Status = "Merge failed: " + ex.Message;
                InvalidateOutput(true);
            }
        }
        finally
        {
            // A superseded run leaves IsBusy and the token source alone because they now belong to
            // the newer run.
            if (operation == _operationGeneration)
            {
                IsBusy = false;
                _operationCts?.Dispose();
                _operationCts = null;
                NotifyExportCommands();
                CancelCommand.NotifyCanExecuteChanged();
            }
        }
    }

    private PortfolioMergeWork PrepareAndGenerateMerge(
        IReadOnlyList<(string Name, string Content, int AssignedMagic)> inputs,
        PortfolioGenerateOptions opts,
        bool autoHedge,
        CancellationToken token)
    {
        // Runs off the UI thread and reads every file even after one lacks GetStrategy, so the
        // findings list a line per file.
        var prepared = new List<PortfolioFile>(inputs.Count);
        var findings = new List<string>(inputs.Count);
        var missingGetStrategy = false;
        foreach (var input in inputs)
        {
            token.ThrowIfCancellationRequested();
            var file = _portfolio.PReadFile(input.Name, input.Content, autoHedge, input.AssignedMagic);
            prepared.Add(file);
            var found = _portfolio.ExtractGetStrategy(file.Content) is not null;
            // The flag accumulates across files; a single miss blocks generation for the whole
            // portfolio.
            missingGetStrategy |= !found;
            findings.Add(found
                ? $"{file.Name}: {file.Analysis.StrategyName} -> Magic {file.AssignedMagic}"
                : $"{file.Name}: StrategyManager::GetStrategy not found.");
        }
        // Returns empty code instead of generating; Merge detects this case from the findings
        // text.
        if (missingGetStrategy)
            return new PortfolioMergeWork(prepared, findings, string.Empty);
        token.ThrowIfCancellationRequested();
        var generated = _indicatorFramework.Generate(prepared, opts);
        token.ThrowIfCancellationRequested();
        return new PortfolioMergeWork(prepared, findings, generated);
    }

    private string? ValidateInputs()
    {
        // Rejects NaN and both infinities, which ordinary range comparisons would let through or
        // mishandle.
        bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        if (BaseMagic <= 0) return "Base magic must be a positive integer.";
        if (!Finite(EntryAmount) || EntryAmount < 0 ||
            !Finite(MaximumAmount) || MaximumAmount < 0 || MaximumAmount < EntryAmount)
            return "Entry and maximum lots must be finite, non-negative values, with maximum at least entry.";
        if (!Finite(AddingAmount) || AddingAmount < 0 ||
            !Finite(ReducingAmount) || ReducingAmount < 0)
            return "Adding and reducing lots must be finite, non-negative values.";
        if (!Finite(MartingaleMultiplier) || MartingaleMultiplier < 0)
            return "Martingale multiplier must be finite and non-negative.";
        // Relational patterns make each bound inclusive, e.g. 0 and 86400 pass, 86401 fails.
        if (BarCloseAdvance is < 0 or > 86400 || ProtectionMinAccount < 0)
            return "Bar-close advance must be 0–86400 seconds and protection minimum account must be non-negative.";
        if (MmMethod is < 0 or > 4
            || MmPropMode is < 0 or > 1
            || MmDecimals is < 0 or > 8)
            return "Money-management method, proportional mode, or lot decimals is outside its supported domain.";
        if (!Finite(MmFixedSize) || MmFixedSize < 0 ||
            !Finite(MmLotsIfNoMm) || MmLotsIfNoMm < 0 ||
            !Finite(MmMinLots) || MmMinLots < 0 || !Finite(MmMaxLots) || MmMaxLots < 0 || MmMaxLots < MmMinLots)
            return "Money-management lots must be finite and non-negative, with max lots at least min lots.";
        if (!Finite(MmRiskPctEquity) || MmRiskPctEquity < 0 || MmRiskPctEquity > 100 ||
            !Finite(MmRiskPctBalance) || MmRiskPctBalance < 0 || MmRiskPctBalance > 100)
            return "Money-management risk percentages must be between 0 and 100.";
        // Time-window fields are validated only while that enhancement is on, so stale values
        // elsewhere don't block a merge.
        if (EnhTime && (EnhTimeStart is < 0 or > 23 || EnhTimeEnd is < 0 or > 23 ||
                       !Finite(EnhTimeFactor) || EnhTimeFactor < 0 || EnhTimeFactor > 1))
            return "Time-window hours must be 0–23 and the risk factor must be between 0 and 1.";
        if (EnhOrdersPerBar && EnhOrdersPerBarMax <= 0)
            return "Orders per bar must be a positive integer when enabled.";
        return null;
    }

    private bool CanMerge() => Files.Count > 0 && !IsBusy;
    private bool CanCancel() => IsBusy;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel()
    {
        _operationCts?.Cancel();
        Status = "Cancellation requested…";
    }

    /// <summary>
    /// Output must come from the current state version, so any edit after generating disables send,
    /// save and copy.
    /// </summary>
    private bool CanSendToProtection() => CanExportSource && HasOutput && _generatedStateVersion == _stateVersion && !string.IsNullOrWhiteSpace(Output) && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSendToProtection))]
    private void SendToProtection()
    {
        if (!CanSendToProtection()) return;
        // Falls back to a default name and adds the extension, as Merge does.
        var handoffName = string.IsNullOrWhiteSpace(OutputFileName) ? "PortfolioEA.mq5" : OutputFileName;
        if (!handoffName.EndsWith(".mq5", StringComparison.OrdinalIgnoreCase)) handoffName += ".mq5";
        // The null-forgiving operator rests on CanSendToProtection having just checked Output.
        SendToProtectionRequested?.Invoke(this, new GeneratedEaHandoff(handoffName, Output!));
        Status = "Portfolio EA sent to EA Protection: " + handoffName + ". Review protection inputs before injecting.";
    }

    [RelayCommand]
    private void Clear() => ClearCore();

    private bool ClearCore()
    {
        // Returns true without asking when there is nothing to clear; the return value tells
        // callers whether the state was actually cleared.
        if (Files.Count == 0 && !HasOutput && string.IsNullOrEmpty(_generatedSource) && !IsBusy)
        {
            Status = "Nothing to clear.";
            return true;
        }
        // Declining the confirmation returns false and leaves everything untouched.
        if (MessageBox.Show($"Clear {Files.Count} loaded EA file(s), findings, and generated output? This cannot be undone.",
                "Clear portfolio inputs and output", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
            return false;
        // The generation is bumped before cancelling, so the running Merge's catch and finally
        // blocks see a mismatch and skip their updates.
        _operationGeneration++;
        _operationCts?.Cancel();
        _operationCts?.Dispose();
        _operationCts = null;
        // Busy is cleared here because the cancelled Merge's finally will no longer do it.
        IsBusy = false;
        _stateVersion++;
        Files.Clear();
        Findings.Clear();
        InvalidateOutput(notifyState: false);
        NotifyExportCommands();
        CancelCommand.NotifyCanExecuteChanged();
        Status = "Cleared.";
        return true;
    }

    private bool CanToggleOutput() => CanExportSource && HasOutput && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanToggleOutput))]
    private void ToggleOutput() => OutputVisible = !OutputVisible;

    private bool CanSaveOutput() => CanExportSource && HasOutput && _generatedStateVersion == _stateVersion && !string.IsNullOrWhiteSpace(Output) && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSaveOutput))]
    private async Task SaveOutput()
    {
        if (!CanSaveOutput()) return;
        // Defensive repeat of the entitlement and content checks, giving an explanatory status in
        // case they fail.
        if (!CanExportSource || string.IsNullOrEmpty(Output))
        {
            Status = "Saving MQL5 source requires a source entitlement. This license delivers compiled EX5 only.";
            return;
        }
        var path = ModernBrowseDialogs.SaveFile(
            "Save MQL5",
            "MQL5 (*.mq5)|*.mq5|All files (*.*)|*.*",
            string.IsNullOrWhiteSpace(OutputFileName) ? "PortfolioEA.mq5" : OutputFileName,
            null,
            "mq5");
        if (string.IsNullOrWhiteSpace(path)) return;

        try
        {
            var payload = Output;
            var targetPath = path;
            await Task.Run(() =>
            {
                var directory = Path.GetDirectoryName(targetPath) ?? ".";
                // The temporary file sits in the target's own directory with a GUID in its name,
                // keeping the later replace or move within one directory.
                var tempPath = Path.Combine(
                    directory,
                    $".{Path.GetFileName(targetPath)}.{Guid.NewGuid():N}.tmp");

                try
                {
                    // CreateNew throws rather than overwrite if the temp name somehow exists, and
                    // FileShare.None blocks other access while writing.
                    using (var stream = new FileStream(
                               tempPath,
                               FileMode.CreateNew,
                               FileAccess.Write,
                               FileShare.None))
                    using (var writer = new StreamWriter(
                               stream,
                               new UTF8Encoding(false)))
                    {
                        writer.Write(payload);
                        writer.Flush();
                        // Flush(true) also asks the OS to flush its buffers to disk, so the data
                        // is written out before the swap.
                        stream.Flush(true);
                    }

                    // File.Replace requires an existing destination, so a new file is moved into
                    // place instead.
                    if (File.Exists(targetPath))
                        File.Replace(tempPath, targetPath, null);
                    else
                        File.Move(tempPath, targetPath);
                }
                finally
                {
                    try
                    {
                        // Removes a leftover temp file after a failure; errors here are swallowed
                        // so they don't hide the original exception.
                        if (File.Exists(tempPath))
                            File.Delete(tempPath);
                    }
                    catch
                    {
                    }
                }
            }).ConfigureAwait(true);

            Status = "Saved " + Path.GetFileName(path);
        }
        catch (Exception ex) { Status = "Save failed: " + ex.Message; }
    }

    private bool CanCopyOutput() => CanExportSource && HasOutput && _generatedStateVersion == _stateVersion && !string.IsNullOrWhiteSpace(Output) && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanCopyOutput))]
    private async Task CopyOutput()
    {
        if (!CanCopyOutput()) return;
        if (!CanExportSource || string.IsNullOrEmpty(Output))
        {
            Status = "Copying MQL5 source requires a source entitlement. This license delivers compiled EX5 only.";
            return;
        }
        // The clipboard can be held by another process and throw COMException; up to three
        // attempts are made 50 ms apart, and a third failure reports the conflict.
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                System.Windows.Clipboard.SetText(Output);
                Status = "Portfolio output copied to the clipboard.";
                break;
            }
            catch (COMException) when (attempt < 3)
            {
                await Task.Delay(50).ConfigureAwait(true);
            }
            catch (COMException)
            {
                Status = "Could not copy to the clipboard because another application is using it. Please try again.";
                break;
            }
        }
    }
}

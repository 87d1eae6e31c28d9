/*
 * Holds the command handlers and property-change hooks for a WPF view model with several tools:
 * hedge conversion (single or bulk), an injector that adds encrypted protection, a portfolio
 * merge, and license-code protection with a record ledger. The commands read bound text and
 * options, pass them to injected services (`_store`, `_converter`, `_protection`, `_mergeEngine`,
 * `_bulkStore`, `_packageRepositoryService`), and write the results back into observable
 * properties that the view shows. Long-running commands wrap their work in `SetBusy(true,
 * ...)`/`SetBusy(false)`, and the `CanExecute` predicates read the same flags, so the partial
 * change hooks must call `NotifyCanExecuteChanged` whenever those flags move. Ledger deletes and
 * restores sync the remote copy first and touch the local store only after that sync returns
 * without throwing.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlraRen.App.Services;
using AlraRen.Engine.EaEnhancement;

namespace AlraRen.App.ViewModels;

public partial class EaEnhancerViewModel : ObservableObject
{
    /// <summary>
    /// Both protection commands read the file flag in their enable checks, so they are asked to
    /// re-evaluate whenever it changes.
    /// </summary>
    partial void OnHasProtectionFileChanged(bool value)
    {
        GenerateProtectionPreviewCommand.NotifyCanExecuteChanged();
        InjectProtectionCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// This mirrors the file-flag hook because recognition is the other input that decides whether
    /// preview generation and injection are allowed.
    /// </summary>
    partial void OnIsProtectionSourceRecognizedChanged(bool value)
    {
        GenerateProtectionPreviewCommand.NotifyCanExecuteChanged();
        InjectProtectionCommand.NotifyCanExecuteChanged();
    }

    partial void OnHasProtectionOutputChanged(bool value)
    {
        // Any change in whether output exists collapses the output pane. A caller that wants the
        // pane open must therefore set `ProtectionOutputVisible` after setting
        // `HasProtectionOutput`, as `GenerateProtectionCodeAsync` does.
        ProtectionOutputVisible = false;
        // These three dependent properties are raised explicitly because the collapse above raises
        // nothing when the pane was already closed.
        OnPropertyChanged(nameof(ShowProtectionSourceOutput));
        OnPropertyChanged(nameof(ShowProtectionOutputCode));
        OnPropertyChanged(nameof(ProtectionOutputToggleLabel));
        SaveProtectionOutputCommand.NotifyCanExecuteChanged();
        CopyProtectionOutputCommand.NotifyCanExecuteChanged();
        ToggleProtectionOutputCommand.NotifyCanExecuteChanged();
    }

    partial void OnProtectionPreviewVisibleChanged(bool value)
    {
        // Whether the preview pane shows depends on this flag together with the preview text, so
        // both hooks re-raise it.
        OnPropertyChanged(nameof(ShowProtectionPreviewPane));
        OnPropertyChanged(nameof(ProtectionPreviewToggleLabel));
    }

    partial void OnProtectionPreviewChanged(string value)
    {
        // An empty preview should hide the pane and disable copy and toggle, so every text change
        // re-raises those dependents and commands.
        OnPropertyChanged(nameof(ShowProtectionPreviewPane));
        OnPropertyChanged(nameof(HasProtectionPreview));
        CopyProtectionPreviewCommand.NotifyCanExecuteChanged();
        ToggleProtectionPreviewCommand.NotifyCanExecuteChanged();
    }

    partial void OnProtectionOutputVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowProtectionOutputCode));
        OnPropertyChanged(nameof(ProtectionOutputToggleLabel));
    }

    partial void OnProtectionLedgerSearchChanged(string value)
    {
        // Each edit to the search text rebuilds the filtered ledger view at once; there is no
        // debounce.
        RefreshProtectionLedgerView();
    }

    partial void OnProtectionLedgerStatusFilterChanged(string value)
    {
        // The status filter shares the same refresh path as the search text, so the two filters
        // combine on every change.
        RefreshProtectionLedgerView();
    }

    partial void OnProtectionRenewalExpiryChanged(string value)
    {
        // A renewal code is only invalidated when one was prepared for a pending record; editing
        // the expiry with nothing pending does nothing.
        if (_pendingRenewalRecord is null)
        {
            return;
        }

        // Changing the expiry makes a previously generated renewal code stale, so the code and its
        // pending record are dropped together and `HasRenewalCode` is re-raised for the view.
        ProtectionRenewalCode = string.Empty;
        _pendingRenewalRecord = null;
        OnPropertyChanged(nameof(HasRenewalCode));
    }

    partial void OnProtectionRenewalLicenseTypeChanged(string value)
    {
        // The record is found by exact ordinal id match. When no ledger entry has the selected
        // renewal id, or the new license type is blank, the expiry and code are left as they are.
        ProtectionRecord? record = ProtectionLedger.FirstOrDefault(r => string.Equals(r.Id, ProtectionRenewalRecordId, StringComparison.Ordinal));
        if (record is null || string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // A new expiry is derived from the chosen license type and the record's current expiry,
        // which is converted from Unix seconds. The generated setter calls the expiry hook only
        // when the value actually differs, so the lines below clear the code even when the
        // computed expiry is unchanged.
        ProtectionRenewalExpiry = _protection.ProtRenewalAutoExpiry(value, FromUnixSeconds(record.ExpiryTimestamp)).Trim();
        ProtectionRenewalCode = string.Empty;
        _pendingRenewalRecord = null;
        OnPropertyChanged(nameof(HasRenewalCode));
    }

    partial void OnMmOutputNameChanged(string value)
    {
        // The output name is one of the injector options, so editing it goes through the shared
        // option-change notification.
        NotifyInjectorOptionChanged();
    }

    [RelayCommand]
    private void OpenBuildCenter()
    {
        // The build snapshot is merged before navigating so that the build-center page opens with
        // current data.
        MergeBuildSnapshot();
        _mainWindow.ShowPage("mergebuild");
    }

    /// <summary>
    /// Build details become available only once a build has recorded facts in `_lastBuildFacts`.
    /// </summary>
    private bool CanViewBuildDetails() => _lastBuildFacts is not null;

    [RelayCommand(CanExecute = nameof(CanViewBuildDetails))]
    private void ViewBuildDetails()
    {
        _mainWindow.ShowPage("design");
    }

    /// <summary>
    /// Cancel is offered only while busy and while a cancellation source exists for the running
    /// operation.
    /// </summary>
    private bool CanCancelOperation() => IsBusy && _operationCancellation is not null;

    [RelayCommand(CanExecute = nameof(CanCancelOperation))]
    private void CancelOperation()
    {
        // The token is signalled and the busy state is cleared right away, without waiting for the
        // running task to reach its own `finally`.
        _operationCancellation?.Cancel();
        SetBusy(false);
        StatusMessage = "Operation cancelled.";
        LogDebug(StatusMessage);
    }

    [RelayCommand]
    private async Task UseHedgePastedTextAsync()
    {
        // Pasted text is first offered to the injector path; if that handler takes it, the hedge
        // loader is skipped entirely.
        if (TryHandleInjectorEaInput(HedgeSourceText, "pasted source"))
        {
            return;
        }

        // Validation returns an empty string for acceptable text; any non-empty string is the
        // error shown to the user.
        string error = _store.ValidatePastedSource(HedgeSourceText);
        if (error.Length > 0)
        {
            Services.MessageBoxService.ShowError(_window, error);
            return;
        }

        await Task.CompletedTask;
        // The pasted text is loaded as the hedge source while keeping the previously chosen
        // original path, which later seeds the save dialog.
        LoadHedgeText(HedgeSourceText, _hedgeOriginalPath);
    }

    /// <summary>
    /// Single conversion is disabled in bulk mode, for unrecognized sources and while another
    /// operation is busy.
    /// </summary>
    private bool CanConvertHedge() => !HedgeBulkMode && IsHedgeSourceRecognized && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanConvertHedge))]
    private async Task ConvertHedgeAsync()
    {
        SetBusy(true, "Converting hedge EA...", showOverlay: true);
        try
        {
            EaConversionOptions opts = BuildHedgeConvertOptions();
            ConversionResult result = await _converter.ConvertText(HedgeSourceText, opts, CancellationToken.None);
            // A non-zero status means failure. The message is shown and the existing hedge output
            // is left untouched.
            if (result.Status != 0)
            {
                Services.MessageBoxService.ShowError(_window, result.Message);
                StatusMessage = "Conversion failed.";
                return;
            }

            HedgeOutputText = result.Text;
            HasHedgeOutput = true;
            // The full text is selected in the output editor so the user can copy it straight
            // after conversion.
            Services.OutputPreviewSelection.SelectFullLines(_window.GetHedgeOutputEditor(), result.Text);
            _window.SwitchPanel("design");
            RecordConversion();
            StatusMessage = "Zero-option hedge conversion completed. Save the full .mq5 source when ready.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Hedge conversion cancelled.";
        }
        catch (Exception ex)
        {
            Services.MessageBoxService.ShowError(_window, ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Bulk processing requires bulk mode, at least one queued file, both the protection and
    /// license unlocks, and no other busy operation.
    /// </summary>
    private bool CanProcessBulk() => HedgeBulkMode && BulkFiles.Count > 0 && IsProtectionUnlocked && IsLicenseUnlocked && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanProcessBulk))]
    private async Task ProcessBulkAsync()
    {
        SetBusy(true, "Processing bulk files...", showOverlay: true);
        try
        {
            // Results from any earlier run are cleared so each row describes only this run. One
            // option set built up front is reused for every file.
            BulkResults.Clear();
            EaConversionOptions opts = BuildHedgeConvertOptions();

            // The loop iterates over a snapshot array, so changes to `BulkFiles` during the awaits
            // below cannot break the enumeration.
            foreach (string source in BulkFiles.ToArray())
            {
                string? recognized = _store.GetRecognizedProduct(source);
                // Files with no recognized product still get a row, with dash placeholders and a
                // skip reason, so every queued file appears in the results.
                if (recognized is null)
                {
                    BulkResults.Add(new BulkDecisionRow(Path.GetFileName(source), "—", "—", "", "—", "Skipped — unrecognized"));
                    continue;
                }

                ConversionResult build = await _converter.ConvertPath(source, opts, CancellationToken.None);
                // The product name prefers the converter's facts and falls back to the recognized
                // product name when no facts come back. The label is a dash when facts are
                // missing.
                string productName = build.Facts?.ProductName ?? recognized;
                string label = build.Facts is null ? "—" : EaLabelizeEngine.GetLabelForName(build.Facts.ProductName);
                if (build.Status != 0)
                {
                    // A failed conversion records a row but skips injection and persistence for
                    // that file.
                    BulkResults.Add(new BulkDecisionRow(productName, recognized, SelectedLicenseMode, label, "—", "Failed"));
                    continue;
                }

                string expected = string.Empty;
                // An expected code is shown only when a salt is set. It is "..." followed by the
                // last up to 8 characters of the generated code; for example, the code ABCDEFGHIJ
                // gives ...CDEFGHIJ, and a 5-character code is shown whole after the dots.
                if (_protection.CurrentProtSalt.Length > 0)
                {
                    expected = $"...{_protection.GenerateProtectionCode(build.Text).Code[^Math.Min(8, _protection.GenerateProtectionCode(build.Text).Code.Length)..]}";
                }

                ProtectionState state = _protection.InjectLicenseProtection(build.Text);
                // The injection state is mapped to a row status: already injected gives "Already
                // present", injected gives "Converted", and any other state is shown as "Issue:
                // <state>".
                string status = state == ProtectionState.AlreadyInjected ? "Already present" : state == ProtectionState.Injected ? "Converted" : $"Issue: {state}";
                BulkResults.Add(new BulkDecisionRow(productName, recognized, SelectedLicenseMode, label, expected, status));
                // The bulk store keeps the freshly injected code when injection happened;
                // otherwise it keeps the expected-code suffix built above, which may be empty.
                _bulkStore.Save(source, state == ProtectionState.Injected ? _protection.LastInjectedCode : expected, status);
            }

            RecordConversion();
            StatusMessage = "Bulk process completed.";
            // After the loop, the displayed protection code is regenerated from the single hedge
            // source text rather than from any bulk file.
            if (_protection.ProtectionSalt.Length > 0)
            {
                GeneratedProtectionCode = _protection.GenerateProtectionCode(HedgeSourceText).Code;
            }
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Bulk process cancelled.";
        }
        finally
        {
            SetBusy(false);
        }
    }

    [RelayCommand(CanExecute = nameof(CanExportBulkZip))]
    private async Task ExportBulkZipAsync()
    {
        SetBusy(true, "Creating distribution ZIP...", showOverlay: true);
        try
        {
            // The ZIP is built from the current bulk result rows, and the returned path is shown
            // to the user.
            string path = await _exportService.CreateDistributionZipAsync(BulkResults);
            Services.MessageBoxService.ShowInfo(_window, $"Package created: {path}");
            StatusMessage = "Distribution ZIP created.";
            RecordConversion();
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "ZIP export cancelled.";
        }
        catch (Exception ex)
        {
            Services.MessageBoxService.ShowError(_window, ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private bool CanSaveOrCopyHedgeOutput() => HasHedgeOutput;

    [RelayCommand(CanExecute = nameof(CanSaveOrCopyHedgeOutput))]
    private async Task SaveHedgeOutputAsync()
    {
        // A null path means the save dialog was cancelled, so nothing is written or recorded.
        string? path = _fileDialogs.SaveHedgeOutput(_hedgeOriginalPath);
        if (path is null)
        {
            return;
        }

        await _store.SaveOutputAsync(path, HedgeOutputText);
        RecordConversion();
        LogDebug($"Hedge output saved to {path}");
        Services.MessageBoxService.ShowInfo(_window, $"Saved output to {path}.");
    }

    [RelayCommand(CanExecute = nameof(CanSaveOrCopyHedgeOutput))]
    private async Task CopyHedgeOutputAsync()
    {
        // The copy extension depends on the detected hedge source kind: MQ4 sources use .mq4 and
        // every other kind uses .mq5.
        await CopyOutputAsync(HedgeSourceKind == EaSourceKind.Mq4 ? ".mq4" : ".mq5");
    }

    /// <summary>
    /// This is enabled either by having hedge output or by the license unlock. With only the
    /// unlock, the command just navigates without copying any text.
    /// </summary>
    private bool CanSendHedgeToProtection() => HasHedgeOutput || IsLicenseUnlocked;

    [RelayCommand(CanExecute = nameof(CanSendHedgeToProtection))]
    private void SendHedgeToProtection()
    {
        if (HasHedgeOutput)
        {
            // The hedge output becomes the protection source, and recognition and source kind are
            // recomputed from that text so the protection commands' enable checks see it.
            ProtectionSourceText = HedgeOutputText;
            HasProtectionFile = true;
            IsProtectionSourceRecognized = _store.IsRecognized(ProtectionSourceText);
            ProtectionSourceKind = _store.DetectSourceKind(ProtectionSourceText);
            ProtectionTypeStatus = IsProtectionSourceRecognized ? "Generate code or inject protection" : "Load a recognized source.";
        }

        _mainWindow.ShowPage("protection");
    }

    [RelayCommand]
    private void RemoveHedgeFile()
    {
        ClearHedgeSource();
        // The source is cleared first, and the output is then cleared while keeping the
        // source-selection state, so the file picker state is not reset twice.
        ClearHedgeOutput(keepSourceSelection: true);
        StatusMessage = "File selection cleared.";
        LogDebug("Hedge file selection cleared.");
    }

    /// <summary>
    /// This mirrors the hedge hand-off: the injector text is copied only when present, and
    /// otherwise the command only opens the protection page.
    /// </summary>
    private bool CanSendInjectorToProtection() => HasInjectorText || IsLicenseUnlocked;

    [RelayCommand(CanExecute = nameof(CanSendInjectorToProtection))]
    private void SendInjectorToProtection()
    {
        if (HasInjectorText)
        {
            ProtectionSourceText = InjectorInputText;
            HasProtectionFile = true;
            IsProtectionSourceRecognized = _store.IsRecognized(ProtectionSourceText);
            ProtectionSourceKind = _store.DetectSourceKind(ProtectionSourceText);
            ProtectionTypeStatus = IsProtectionSourceRecognized ? "Generate code or inject protection" : "Load a recognized source.";
        }

        _mainWindow.ShowPage("protection");
    }

    [RelayCommand]
    private async Task BrowseInjectorFileAsync()
    {
        string[]? files = await _fileDialogs.BrowseMqlFilesAsync(multiSelect: false);
        if (files is not null && files.Length > 0)
        {
            // Only the first chosen file is loaded; the boolean result of the load is discarded
            // here.
            _ = await LoadFileFromPathAsync(files[0]);
        }
        else
        {
            LogDebug("Injector file selection cancelled.");
        }
    }

    /// <summary>
    /// Injection needs injector text that is recognized, the protection unlock and no busy
    /// operation.
    /// </summary>
    private bool CanInjectMm() => HasInjectorText && IsInjectorSourceRecognized && IsProtectionUnlocked && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanInjectMm))]
    private async Task InjectMmAsync()
    {
        SetBusy(true, "Injecting protection...", showOverlay: true);
        try
        {
            // The magic-number service returns a state along with text and an output name; the
            // switch below handles the two success states and warns for all others.
            MagicNumberResult result = _protection.InjectMagicNumberWithName(InjectorInputText, MmProductName, MmOutputName);
            switch (result.State)
            {
                case MagicNumberState.Injected:
                    // Freshly injected text is passed through encryption before it is exposed as
                    // injector output.
                    await EncryptPastedSourceAsync(result.Text);
                    GeneratedInjectorOutputName = result.OutputName;
                    HasInjectorOutput = true;
                    _window.SwitchPanel("inject");
                    RecordConversion();
                    StatusMessage = "Encrypted .mq5 injection completed.";
                    // The message wording differs only by whether the service proposed an output
                    // name; both versions show the current `MmMagicNumber`.
                    string msg = string.IsNullOrWhiteSpace(result.OutputName) ? $"Generic encrypted source prepared.\nMagic: {MmMagicNumber}" : $"Encrypted source prepared.\nMagic: {MmMagicNumber}";
                    Services.MessageBoxService.ShowInfo(_window, msg);
                    break;
                case MagicNumberState.AlreadyInjected:
                    GeneratedInjectorOutputName = result.OutputName;
                    InjectorOutputText = result.Text;
                    // When protection already exists, the magic number embedded in the source is
                    // read back so the field reflects the real value. An empty result keeps the
                    // current field.
                    string existingMagic = _protection.ExtractEncryptedMagicNumber(InjectorInputText);
                    if (!string.IsNullOrEmpty(existingMagic))
                    {
                        MmMagicNumber = existingMagic;
                    }

                    HasInjectorOutput = true;
                    _window.SwitchPanel("inject");
                    if (result.OutputName.Length > 0)
                    {
                        OutputFile = result.OutputName;
                    }

                    DesignSummary = "Already contains encrypted protection. No duplicate encryption was inserted.";
                    StatusMessage = "Source already contains encrypted protection.";
                    // The detected file line is appended only when the service reported a
                    // non-empty output name.
                    Services.MessageBoxService.ShowInfo(_window, $"Source already contains encrypted protection.{(result.OutputName.Length == 0 ? string.Empty : $"\n\nDetected file: {result.OutputName}")}");
                    break;
                default:
                    Services.MessageBoxService.ShowWarning(_window, "Please load/paste an .mq4 or .mq5 source.");
                    break;
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    private bool CanSaveOrCopyInjectorOutput() => HasInjectorOutput;

    [RelayCommand(CanExecute = nameof(CanSaveOrCopyInjectorOutput))]
    private async Task SaveInjectorOutputAsync()
    {
        // The save dialog falls back to a fixed default file name when no output name has been
        // generated yet.
        string? path = _fileDialogs.SaveInjectorOutput(GeneratedInjectorOutputName ?? "encrypted_protection.mq5");
        if (path is null)
        {
            return;
        }

        // The injector output is written directly to the chosen path, replacing any existing file.
        await File.WriteAllTextAsync(path, InjectorOutputText);
        RecordConversion();
        LogDebug($"Encrypted injector output saved to {path}");
        StatusMessage = $"Saved output to {path}.";
        Services.MessageBoxService.ShowInfo(_window, $"Saved output to {path}.");
    }

    [RelayCommand(CanExecute = nameof(CanSaveOrCopyInjectorOutput))]
    private async Task CopyInjectorOutputAsync()
    {
        await CopyOutputAsync(HedgeSourceKind == EaSourceKind.Mq4 ? ".mq4" : ".mq5");
    }

    [RelayCommand]
    private void RemoveInjectorFile()
    {
        ClearInjectorSource();
        ClearInjectorOutput();
        LogDebug("Injector file selection cleared.");
    }

    [RelayCommand]
    private async Task BrowsePortfolioFilesAsync()
    {
        // Cancelling the dialog returns null and leaves the previous selection intact. An empty
        // array, by contrast, clears it.
        string[]? files = await _fileDialogs.BrowseMqlFilesAsync(multiSelect: true, title: "Select source files to merge");
        if (files is null)
        {
            return;
        }

        PortfolioInputFiles.Clear();
        // Paths that no longer exist are dropped, so the reported count covers only the files that
        // were kept.
        foreach (string a in files.Where(File.Exists))
        {
            PortfolioInputFiles.Add(a);
        }

        PortfolioFileStatus = $"{PortfolioInputFiles.Count} file(s) selected";
        StatusMessage = $"{PortfolioInputFiles.Count} file(s) selected for merge.";
        // `CanMergeNow` is raised by hand and the merge command is re-queried so the button tracks
        // the new selection.
        OnPropertyChanged(nameof(CanMergeNow));
        MergePortfolioCommand.NotifyCanExecuteChanged();
        LogDebug($"Selected {PortfolioInputFiles.Count} file(s) for merge.");
    }

    private bool CanMergePortfolio() => CanMergeNow;

    [RelayCommand(CanExecute = nameof(CanMergePortfolio))]
    private async Task MergePortfolioAsync()
    {
        SetBusy(true, $"Merging {PortfolioInputFiles.Count} file(s)...", showOverlay: true);
        try
        {
            // A blank portfolio name is passed as an empty string; any other name is trimmed.
            string name = string.IsNullOrWhiteSpace(PortfolioName) ? "" : PortfolioName.Trim();
            // Merging turns off both the source copy and the compiled-copy options and passes only
            // the portfolio name.
            ConversionOptions opts = new(CopySourceTo5ml: false, CreateCompiledCopyWhenPossible: false, PortfolioName: name);
            PortfolioMergeResult result = await _mergeEngine.MergeFilesAsync(PortfolioInputFiles.ToArray(), opts);
            // The merged text is stored even when the merge is blocked, and the dependent property
            // and save/copy commands are refreshed to match it.
            PortfolioMergedText = result.MergedCode;
            OnPropertyChanged(nameof(HasPortfolioOutput));
            SavePortfolioOutputCommand.NotifyCanExecuteChanged();
            CopyPortfolioOutputCommand.NotifyCanExecuteChanged();

            string fileSummary = string.Join("\n", result.IncludedFiles.Select(Path.GetFileName));
            string warnings = result.Warnings.Count == 0 ? "" : "\n\nWarnings:\n" + string.Join("\n", result.Warnings);

            // Only the `Merged` status records a suggested name and counts as a conversion; any
            // other status is reported as blocked, with the warnings listed.
            if (result.Status == PortfolioMergeStatus.Merged)
            {
                GeneratedPortfolioOutputName = result.SuggestedFileName;
                _window.SwitchPanel("portfolio");
                RecordConversion();
                StatusMessage = $"Merge complete: {PortfolioInputFiles.Count} file(s) merged.";
                Services.MessageBoxService.ShowInfo(_window, $"Portfolio merged: {PortfolioInputFiles.Count} file(s).\n\nFiles included:\n{fileSummary}{warnings}");
                LogDebug($"Portfolio merged: '{result.SuggestedFileName}' ({PortfolioInputFiles.Count}).");
            }
            else
            {
                StatusMessage = "Merge blocked.";
                Services.MessageBoxService.ShowWarning(_window, $"Merge blocked — files were not read.\n\n{string.Join("\n", result.Warnings)}");
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Merge failed.";
            Services.MessageBoxService.ShowError(_window, $"Merge failed:\n{ex.Message}");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private bool CanSaveOrCopyPortfolioOutput() => HasPortfolioOutput;

    [RelayCommand(CanExecute = nameof(CanSaveOrCopyPortfolioOutput))]
    private async Task SavePortfolioOutputAsync()
    {
        // When no suggested name exists, the default file name is built from a fixed prefix and
        // the workspace version.
        string? path = _fileDialogs.SaveSourceOutput(GeneratedPortfolioOutputName ?? $"Portfolio_SELNOTO_EA_v{Branding.WorkspaceVersion}.mq5", false);
        if (path is null)
        {
            return;
        }

        await File.WriteAllTextAsync(path, PortfolioMergedText);
        RecordConversion();
        string name = Path.GetFileNameWithoutExtension(path);
        // The result name is the saved file's base name plus "_v" and the workspace version, so
        // saving Merged.mq5 shows "Merged_v" followed by that version.
        PortfolioResultName = $"{name}_v{Branding.WorkspaceVersion}";
        PortfolioResultMeta = $"{PortfolioInputFiles.Count} EAs merged";
        StatusMessage = $"Saved output to {path}.";
        Services.MessageBoxService.ShowInfo(_window, $"Saved output to {path}.");
    }

    [RelayCommand(CanExecute = nameof(CanSaveOrCopyPortfolioOutput))]
    private async Task CopyPortfolioOutputAsync()
    {
        SetStatus("Copying portfolio to clipboard...", null);
        try
        {
            // Clipboard writes can fail while another process holds the clipboard. In that case an
            // `ExternalException` is caught below and the text length is shown instead.
            System.Windows.Clipboard.SetText(PortfolioMergedText, TextDataFormat.UnicodeText);
            const int verifyOpenAttempts = 8;
            // Up to 8 presence checks are made, with growing waits of 35, 60, 85, 110, 135, 160
            // and 185 ms between them (770 ms at most). No wait follows the last check, and the
            // success message appears even if text never shows up.
            for (int verifyAttempt = 0; verifyAttempt < verifyOpenAttempts; verifyAttempt++)
            {
                if (System.Windows.Clipboard.ContainsText(TextDataFormat.UnicodeText))
                {
                    break;
                }

                if (verifyAttempt < verifyOpenAttempts - 1)
                {
                    await Task.Delay(35 + (verifyAttempt * 25));
                }
            }

            StatusMessage = "Portfolio copied to clipboard.";
            RecordConversion();
            Services.MessageBoxService.ShowInfo(_window, "Copied portfolio source to clipboard.");
        }
        catch (ExternalException ex)
        {
            StatusMessage = "Clipboard busy; try again.";
            Services.MessageBoxService.ShowWarning(_window, $"Clipboard busy: {ex.Message}", $"Text ({PortfolioMergedText.Length} chars)");
        }
    }

    [RelayCommand]
    private void ClearPortfolioFiles()
    {
        // Clearing the selection resets the status text and re-queries the merge command, as the
        // browse command does.
        PortfolioInputFiles.Clear();
        PortfolioFileStatus = "0 files selected";
        StatusMessage = "Portfolio file selection cleared.";
        OnPropertyChanged(nameof(CanMergeNow));
        MergePortfolioCommand.NotifyCanExecuteChanged();
        LogDebug("Portfolio file selection cleared.");
    }

    [RelayCommand]
    private void InitializeProtection()
    {
        // The password is trimmed before the length check, so "  ab  " counts as 2 characters and
        // is rejected.
        string password = ProtectionPassword.Trim();
        if (password.Length < 4)
        {
            StatusMessage = "Password must be at least 4 characters.";
            Services.MessageBoxService.ShowWarning(_window, "Enter a password with at least 4 characters.");
            return;
        }

        _protection.InitializeProtection(password);
        IsProtectionInitialized = true;
        // The password field is wiped after initialization so the secret does not stay in the
        // bound property.
        ProtectionPassword = string.Empty;
        StatusMessage = "Protection initialized.";
        LogDebug("Protection initialized (password hidden).");
        Services.MessageBoxService.ShowInfo(_window, "Protection initialized.\n\nRestart the application to fully activate the lock.");
    }

    [RelayCommand]
    private void LockProtection()
    {
        string password = ProtectionPassword;
        // The unlock check goes through a local function that captures the password read above. A
        // wrong password clears the field and leaves the unlock flag unchanged.
        if (!TryUnlock())
        {
            StatusMessage = "Wrong password.";
            Services.MessageBoxService.ShowWarning(_window, "Wrong protection password.");
            ProtectionPassword = string.Empty;
            return;
        }

        IsProtectionUnlocked = true;
        // A reset is scheduled as soon as the unlock succeeds, before the expiry is stored.
        ResetProtectionLockSoon();
        // The lock expiry depends on the role: high authority gets 20 years from now, admin gets 2
        // hours, and everyone else gets today at 23:59 local time.
        DateTime expiry = ProtectionHigh
            ? DateTime.Now.AddYears(20)
            : ProtectionAdmin
                ? DateTime.Now.AddHours(2)
                : DateTime.Today.AddHours(23).AddMinutes(59);
        SetProtectionLockExpiry(expiry);
        ProtectionLockPage.Visibility = Visibility.Visible;
        ProtectionPanel.Visibility = Visibility.Collapsed;
        SwitchButton.Text = "Switch (locked)";
        StatusMessage = ProtectionHigh ? "Protection unlocked (high authority)." : "Protection unlocked.";
        SelectedMenuItem = HomeMenuItem;
        SwitchPanel("home");
        Services.MessageBoxService.ShowInfo(_window, $"{(ProtectionHigh ? "High authority unlocked" : "Unlocked")}.");

        bool TryUnlock()
        {
            return _protection.Unlock(password);
        }
    }

    [RelayCommand]
    private void SwitchProtection()
    {
        // Switching only drops the unlock flag and resets the panels and menu; it does not call
        // the protection service.
        IsProtectionUnlocked = false;
        ProtectionLockPage.Visibility = Visibility.Visible;
        ProtectionPanel.Visibility = Visibility.Collapsed;
        SwitchButton.Text = "Switch (locked)";
        Services.MessageBoxService.ShowInfo(_window, "Control Panel switched to LOCKED mode.");
        SelectedMenuItem = HomeMenuItem;
        SwitchPanel("home");
    }

    [RelayCommand]
    private async Task CopyProtectionSaltAsync()
    {
        // The salt is copied without the retry check that the other copy commands use.
        System.Windows.Clipboard.SetText(GeneratedProtectionSalt);
        await Task.CompletedTask;
        Services.MessageBoxService.ShowInfo(_window, "Protection key copied to clipboard.");
    }

    [RelayCommand]
    private void ToggleProtectionPassView()
    {
        ShowProtectionPassword = !ShowProtectionPassword;
        // The button glyph follows the new visibility flag, so it always shows the state the next
        // click will change.
        ProtectionPassText.Text = ShowProtectionPassword ? "🙈" : "👁";
    }

    [RelayCommand]
    private async Task RegenerateProtectionSaltAsync()
    {
        // A new 7-length salt replaces the current one, with null mapped to an empty string. Code
        // already injected into a source is not updated, which is why the status asks for
        // re-injection.
        GeneratedProtectionSalt = HashUtility.GenerateSalt(7) ?? string.Empty;
        await Task.CompletedTask;
        StatusMessage = "New key generated. Enter the EAProtection algorithms and re-inject to the EA.";
    }

    [RelayCommand]
    private async Task GenerateProtectionCodeAsync()
    {
        // The protection source is used when present; otherwise the hedge source is used. If both
        // are empty, nothing is generated.
        string fp = ProtectionSourceText.Length > 0 ? ProtectionSourceText : HedgeSourceText;
        if (fp.Length == 0)
        {
            StatusMessage = "Load an EA to generate a license code for.";
            Services.MessageBoxService.ShowWarning(_window, "Please load an EA first in the EA Generator tab.");
            return;
        }

        ProtectionProd = ProductName;
        ProtectionLicense = LicenseTypeText;

        // A non-zero result from the input check means the product name or license type was
        // rejected.
        if (_protection.ProtectionAlgorithmInputValidation(ProtectionProd, ProtectionLicense) != 0)
        {
            StatusMessage = "Enter a product name and license type in the registry fields.";
            Services.MessageBoxService.ShowWarning(_window, "Enter a product name and license type.\n\nExpected line formats:\n\"EA_PRODUCT_NAME\",\nstatic const string license_type = \"DEMO\";");
            return;
        }

        await Task.CompletedTask;
        // Activation is a separate non-zero-means-failure step, and its failure is reported as an
        // unrecognized product.
        if (_protection.ProtectionAlgorithmActivation(ProtectionProd, ProtectionLicense) != 0)
        {
            StatusMessage = "Unrecognized source – paste or load a source file first.";
            Services.MessageBoxService.ShowWarning(_window, "The source does not appear to be a recognized product type.\nMake sure EA_PRODUCT_NAME is present in the source.");
            return;
        }

        // The label number comes from the service's current product, type and salt as set by
        // activation, and is then translated to the string used in the expiry line.
        int label = _protection.ProtectionAlgorithmOriginate(_protection.CurrentProtProd, _protection.CurrentProtType, _protection.CurrentProtSalt);
        string translateGance = _protection.ProtectionAlgorithmTranslateGance(label);
        // A non-numeric expiry becomes 0; for example, "abc" gives 0 and "30" gives 30.
        int mesh = int.TryParse(ProtectionExpiry, out int parsedExpiry) ? parsedExpiry : 0;
        GeneratedProtectionCode = _protection.ProtectionAlgorithmEssnCodeGenerating(mesh, translateGance);
        GeneratedLabelerName = _labelizer.GetLabelForName(ProductName);
        // The registry block holds two indented lines, the labeler name in quotes and a
        // `license_type` constant, which match the line formats named in the validation warning.
        GeneratedRegBlock = $"    \"{GeneratedLabelerName}\",\n    static const string license_type = \"{ProtectionLicense}\";";

        GeneratedProtectionDate = DateTime.Now.ToString(ProtectionDateFormat);

        GeneratedEmailTemplate =
            $"{ProductName}\n" +
            $"{GeneratedProtectionDate}\n" +
            $"Github Cynodor team\n" +
            $"\n" +
            $"secret salt:  {GeneratedProtectionSalt}\n" +
            $"license type: {ProtectionLicense}\n" +
            $"expire date:  {GeneratedProtectionDate}\n";

        string labelLine = $"  40 = {GeneratedLabelerName}";
        // The expiry number is right-aligned to width 3, so 30 becomes " 30" and the lines stay
        // aligned.
        string expiryLine = $"  {mesh,3} = {translateGance}";
        string keyLine = $"  Key = {GeneratedProtectionSalt}";

        GeneratedProtectionText =
            $"------------ EAProtection Algorithms’s Registry ----------------\n" +
            $"{GeneratedRegBlock}\n\n" +
            $"------------ EAProtection Algorithms’s Using Registry -----------\n" +
            $"{labelLine}\n" +
            $"{expiryLine}\n" +
            $"{keyLine}";
        // The generated text is never empty here, so this flag is always set true after a
        // successful generation.
        HasGeneratedProtectionText = !string.IsNullOrWhiteSpace(GeneratedProtectionText);

        if (ProtectionSourceText.Length > 0)
        {
            // Injection is attempted only when a protection source is loaded. On success the
            // source is replaced with the updated text and the output pane is opened.
            bool injected = _protection.AddLicenseProtectionToSource(GeneratedProtectionText, ProtectionSourceText, out string updated, out string status);
            if (injected)
            {
                ProtectionSourceText = updated;
                // `HasProtectionOutput` must be set before `ProtectionOutputVisible`, because its
                // hook collapses the pane and would otherwise undo the line below.
                HasProtectionOutput = true;
                ProtectionOutputText = updated;
                ProtectionOutputVisible = true;
                ProtectionOutputToggleText.Text = "▾";
                ProtectionTypeStatus = status;
            }

            // The hint is set whether or not injection succeeded. It reports Lifetime only when
            // `ProtectionType` equals `Branding.Lifetime` ignoring case.
            ProtectionGenerateHint = $"Injected PROTECTION_GENERATE {(string.Equals(ProtectionType, Branding.Lifetime, StringComparison.OrdinalIgnoreCase) ? "Lifetime License." : "Limited Time License.")}";
        }
        else
        {
            ProtectionGenerateHint = "No source loaded – generate only";
        }

        // The preview panel text is built from the same parts as `GeneratedProtectionText`, so
        // both show identical content.
        string panelText =
            $"------------ EAProtection Algorithms’s Registry ----------------\n" +
            $"{GeneratedRegBlock}\n\n" +
            $"------------ EAProtection Algorithms’s Using Registry -----------\n" +
            $"{labelLine}\n" +
            $"{expiryLine}\n" +
            $"{keyLine}";
        // The preview is shown expanded, and its toggle glyph is set to match.
        ProtectionPreviewVisible = true;
        ProtectionPreviewToggleText.Text = "▾";
        ProtectionPreview = panelText;
        StatusMessage = "License code generated. Copy preview or save output to file/clipboard.";
    }

    [RelayCommand]
    private async Task CopyGeneratedProtectionCodeAsync()
    {
        System.Windows.Clipboard.SetText(GeneratedProtectionCode);
        await Task.CompletedTask;
        Services.MessageBoxService.ShowInfo(_window, "Protection codes copied to clipboard.");
    }

    [RelayCommand]
    private async Task CopyGeneratedProtectionEmailTemplateAsync()
    {
        System.Windows.Clipboard.SetText(GeneratedEmailTemplate);
        await Task.CompletedTask;
        Services.MessageBoxService.ShowInfo(_window, "Email template copied to clipboard.");
    }

    [RelayCommand]
    private async Task SaveGeneratedProtectionToLedgerAsync()
    {
        // Existing codes are gathered case-insensitively, so a new code that differs only in
        // letter case still counts as a duplicate.
        HashSet<string> usedCodes = new(_bulkStore.Take().Select(r => r.ProtectionCode), StringComparer.OrdinalIgnoreCase);
        int expiryDays = int.TryParse(ProtectionExpiry, out int e) ? e : 0;
        long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The expiry is now plus the days converted to seconds; for example, 30 days adds 30 ×
        // 86,400 = 2,592,000. A value of 0 days gives an expiry equal to the creation time.
        long expiryTimestamp = timestamp + expiryDays * 60 * 60 * 24;

        ProtectionRecord record = _protection.CreateLedgerEntry(
            Branding.Code,
            Branding.Users,
            GeneratedProtectionCode,
            GeneratedProtectionSalt,
            ProtectionType,
            $"{Branding.Regter} EA — {ProductName}",
            _window.GetHedgeSourcePathText(),
            _bulkStore.CollectKnownCodes(),
            expiryDays,
            timestamp,
            expiryTimestamp);

        // The duplicate check runs after the entry is built but before anything is stored, so a
        // rejected entry leaves both the store and the view unchanged.
        if (usedCodes.Contains(record.ProtectionCode))
        {
            StatusMessage = "Ledger entry not saved — that code already exists.";
            Services.MessageBoxService.ShowWarning(_window, "This protection code already exists in the Access Ledger.");
            return;
        }

        _bulkStore.Append(record);
        OnPropertyChanged(nameof(RecentBuildSummary));
        RefreshProtectionLedgerView();

        // The remote ledger is synced with the full local set only while protection is unlocked;
        // otherwise the entry stays local.
        if (IsProtectionUnlocked)
        {
            FtpLockerSyncResult sync = await _packageRepositoryService.SyncProtectionLedgerAsync(_bulkStore.Take());
            StatusMessage = sync.Message;
            LogDebug(sync.Message);
        }

        Services.MessageBoxService.ShowInfo(_window, $"Ledger entry saved for {record.Requester}.");
    }

    [RelayCommand]
    private void VerifyLastProtectionCode()
    {
        // Verification needs both a salt and a license type; without them, only the status text
        // changes.
        if (string.IsNullOrWhiteSpace(GeneratedProtectionSalt) || string.IsNullOrWhiteSpace(ProtectionType))
        {
            StatusMessage = "Generate license code first to verify.";
            return;
        }

        int expiryDays = int.TryParse(ProtectionExpiry, out int e) ? e : 0;
        string timestamp = DateTime.Now.ToString(ProtectionDateFormat, CultureInfo.InvariantCulture);
        DateTime expiryTime = DateTime.Now.AddDays(expiryDays);
        // Zero expiry days are shown as "LIFETIME"; any other value is shown as now plus that many
        // days, in the invariant-culture protection date format.
        string timestampReal = expiryDays == 0 ? "LIFETIME" : expiryTime.ToString(ProtectionDateFormat, CultureInfo.InvariantCulture);

        _mainWindow.OpenVerifyWindow(
            timestamp,
            ProtectionSourceText.Length > 0 ? ProtectionSourceText : HedgeSourceText,
            GeneratedProtectionCode,
            GeneratedProtectionSalt,
            ProtectionType,
            timestampReal);
    }

    [RelayCommand]
    private void ToggleProtectionPreview()
    {
        ProtectionPreviewVisible = !ProtectionPreviewVisible;
        // The triangle glyph is kept in step with the flag: "▾" when expanded and "▸" when
        // collapsed.
        ProtectionPreviewToggleText.Text = ProtectionPreviewVisible ? "▾" : "▸";
    }

    [RelayCommand]
    private async Task CopyProtectionPreviewAsync()
    {
        SetStatus("Copying preview to clipboard...", null);
        try
        {
            // This uses the same clipboard check loop as the portfolio copy, without counting a
            // conversion.
            System.Windows.Clipboard.SetText(ProtectionPreview);
            const int verifyOpenAttempts = 8;
            for (int verifyAttempt = 0; verifyAttempt < verifyOpenAttempts; verifyAttempt++)
            {
                if (System.Windows.Clipboard.ContainsText(TextDataFormat.UnicodeText))
                {
                    break;
                }

                if (verifyAttempt < verifyOpenAttempts - 1)
                {
                    await Task.Delay(35 + (verifyAttempt * 25));
                }
            }

            StatusMessage = "Registry block copied to clipboard.";
            Services.MessageBoxService.ShowInfo(_window, "Copied registry button block to clipboard.");
        }
        catch (ExternalException ex)
        {
            Services.MessageBoxService.ShowWarning(_window, $"Clipboard busy (another app is using it): {ex.Message}\n\nPlease try again.", "Copy text below");
        }
    }

    [RelayCommand]
    private void ToggleProtectionOutput()
    {
        ProtectionOutputVisible = !ProtectionOutputVisible;
        ProtectionOutputToggleText.Text = ProtectionOutputVisible ? "▾" : "▸";
    }

    [RelayCommand(CanExecute = nameof(CanSaveOrCopyProtectionOutput))]
    private async Task SaveProtectionOutputAsync()
    {
        string hedgePath = _window.GetHedgeSourcePathText();
        (string defaultPath, bool noInputFile) = _protection.BuildProtectedOutputPath(hedgePath, ProtectionInputPath);
        string? path = _fileDialogs.SaveSourceOutput(defaultPath, noInputFile);
        if (path is null)
        {
            return;
        }

        string? dirName = Path.GetDirectoryName(path);
        string fileName = Path.GetFileName(path);
        // The input path is passed only when one exists and the service reported that an input
        // file is present; otherwise null is passed. A missing directory falls back to ".".
        bool saved = _protection.WriteOutput(noInputFile || string.IsNullOrWhiteSpace(ProtectionInputPath) ? null : ProtectionInputPath, dirName ?? ".", fileName, ProtectionOutputText);
        if (!saved)
        {
            Services.MessageBoxService.ShowError(_window, $"Failed to write to {path}");
            return;
        }

        RecordConversion();
        StatusMessage = $"Saved output to {path}.";
        Services.MessageBoxService.ShowInfo(_window, $"Saved output to {path}.");
    }

    [RelayCommand(CanExecute = nameof(CanSaveOrCopyProtectionOutput))]
    private async Task CopyProtectionOutputAsync()
    {
        SetStatus("Copying output to clipboard...", null);
        try
        {
            // This uses the same clipboard check loop as the other copies, and a successful copy
            // counts as a conversion.
            System.Windows.Clipboard.SetText(ProtectionOutputText, TextDataFormat.UnicodeText);
            const int verifyOpenAttempts = 8;
            for (int verifyAttempt = 0; verifyAttempt < verifyOpenAttempts; verifyAttempt++)
            {
                if (System.Windows.Clipboard.ContainsText(TextDataFormat.UnicodeText))
                {
                    break;
                }

                if (verifyAttempt < verifyOpenAttempts - 1)
                {
                    await Task.Delay(35 + (verifyAttempt * 25));
                }
            }

            StatusMessage = "Protected source copied to clipboard.";
            RecordConversion();
            Services.MessageBoxService.ShowInfo(_window, "Copied protected source to clipboard.");
        }
        catch (ExternalException ex)
        {
            Services.MessageBoxService.ShowWarning(_window, $"Clipboard busy (another app is using it): {ex.Message}\n\nPlease try again.", "Copy text below");
        }
    }

    [RelayCommand]
    private async Task DeleteLedgerRecordAsync(ProtectionRecord record)
    {
        // The delete runs only for the record that is the ledger view's current item, so a command
        // fired from a row that is not selected is ignored.
        if (ProtectionLedgerView.CurrentItem is not ProtectionRecord current || !string.Equals(current.Id, record.Id, StringComparison.Ordinal))
        {
            return;
        }

        // The store is read before the confirm dialog, and this same array feeds the remote sync
        // below.
        ProtectionRecord[] records = _bulkStore.Take();
        ProtectionRecord? deleted = records.FirstOrDefault(r => string.Equals(r.Id, record.Id, StringComparison.Ordinal));

        MessageBoxResult confirm = Services.MessageBoxService.Confirm(_window, $"Delete {record.ProtectionCode}?\n\nThis requires PROT UNLOCKED mode.", "Delete Entry");
        if (confirm != MessageBoxResult.OK)
        {
            return;
        }

        try
        {
            // The remote ledger is rewritten without this record before any local change, so a
            // sync failure or cancellation leaves the local entry in place.
            FtpLockerSyncResult sync = await _packageRepositoryService.SyncProtectionLedgerAsync(records.Where(r => !string.Equals(r.Id, record.Id, StringComparison.Ordinal)));
            StatusMessage = sync.Message;
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Delete cancelled before remote sync finished.";
            Services.MessageBoxService.ShowWarning(_window, "Remote sync was cancelled. Ledger entry was not deleted.");
            return;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Remote sync failed: {ex.Message}";
            Services.MessageBoxService.ShowWarning(_window, $"Remote sync failed. Ledger entry was not deleted.\n\n{ex.Message}");
            return;
        }

        _bulkStore.Delete(record.Id);
        // The deleted record and its UTC time are kept so that undo can restore it within one
        // minute.
        _lastDeletedRecord = deleted;
        _lastDeletedAt = DateTime.UtcNow;
        OnPropertyChanged(nameof(RecentBuildSummary));
        RefreshProtectionLedgerView();
        LogDebug($"Ledger entry deleted: {record.Id} ({record.ProtectionCode})");
        Services.MessageBoxService.ShowInfo(_window, $"Entry {record.ProtectionCode} deleted.");
    }

    [RelayCommand]
    private async Task UndoDeleteLedgerRecordAsync()
    {
        // Undo only works within one minute of the delete; for example, a delete at 12:00:30 UTC
        // can be undone until just before 12:01:30.
        if (_lastDeletedRecord is null || DateTime.UtcNow - _lastDeletedAt >= TimeSpan.FromMinutes(1))
        {
            return;
        }

        MessageBoxResult confirm = Services.MessageBoxService.Confirm(_window, $"Restore {_lastDeletedRecord.ProtectionCode}?", "Undo Delete");
        if (confirm != MessageBoxResult.OK)
        {
            return;
        }

        ProtectionRecord[] records = _bulkStore.Take();
        // The restored record is appended at the end of the list rather than back at its old
        // position.
        records = [.. records, _lastDeletedRecord];

        try
        {
            // As with delete, the remote copy is synced first and the local store is saved only if
            // the sync does not throw.
            FtpLockerSyncResult sync = await _packageRepositoryService.SyncProtectionLedgerAsync(records);
            StatusMessage = sync.Message;
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Undo delete cancelled before remote sync finished.";
            Services.MessageBoxService.ShowWarning(_window, "Remote sync was cancelled. Ledger entry was not restored.");
            return;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Remote sync failed: {ex.Message}";
            Services.MessageBoxService.ShowWarning(_window, $"Remote sync failed. Ledger entry was not restored.\n\n{ex.Message}");
            return;
        }

        // Saving replaces the whole local set with the restored list, and clearing the field stops
        // a second undo of the same record.
        _bulkStore.Save(records);
        _lastDeletedRecord = null;
        OnPropertyChanged(nameof(RecentBuildSummary));
        RefreshProtectionLedgerView();
        ReconcileLedgerSelection();
        Services.MessageBoxService.ShowInfo(_window, "Entry restored.");
    }

    [RelayCommand]
    private async Task CopyLedgerCodeAsync(string? code)
    {
        if (string.IsNullOrEmpty(code))
        {
            return;
        }

        // The clipboard call is marshalled back to the UI dispatcher, so the background task only
        // waits while the UI thread sets the text.
        await Task.Run(() => System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(code)));
        StatusMessage = "License code copied.";
        Services.MessageBoxService.ShowInfo(_window, "Copied license code to clipboard.");
    }
}

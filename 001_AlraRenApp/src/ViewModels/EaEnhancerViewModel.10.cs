/*
 * Holds the bindable text and flag state for the hedge, injector, bulk and protection panes, and
 * reacts to the change hooks that the CommunityToolkit source generator calls after each
 * observable property's value changes. Most hooks do one of three things: throw away a cached
 * output, raise change notifications for computed properties bound by name, or re-query CanExecute
 * on relay commands so buttons enable and disable with the state. RelayCommand does not
 * re-evaluate CanExecute by itself, so these calls are what keep the UI in step. The IsBusy hook
 * owns the lifetime of the shared cancellation token source, and CancelOperation only signals
 * whatever source is current.
 */
using System;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using AlraRen.App.Licensing;
using AlraRen.Engine.EaEnhancement;
using EAEnhancer.Licensing;

namespace AlraRen.App.ViewModels;

public partial class EaEnhancerViewModel : ObservableObject
{
    [ObservableProperty]
    private string _hedgeOutputText = string.Empty;

    /// <summary>
    /// Status text starts as "Ready" before any operation has run.
    /// </summary>
    [ObservableProperty]
    private string _operationStatus = "Ready";

    [ObservableProperty]
    private BulkFileItem? _selectedBulkFile;

    [ObservableProperty]
    private bool _bulkPreviewCollapsed;

    /// <summary>
    /// Placeholder values stay until a bulk file is previewed.
    /// </summary>
    [ObservableProperty]
    private string _bulkPreviewName = "—";

    [ObservableProperty]
    private string _bulkPreviewSource = "// No preview yet.";

    [ObservableProperty]
    private string _bulkPreviewOutput = "// No preview yet.";

    /// <summary>
    /// Defaults to false, so trade injection starts unconfirmed.
    /// </summary>
    [ObservableProperty]
    private bool _confirmTradeInjection;

    [ObservableProperty]
    private string _mmDescPreview = string.Empty;

    [ObservableProperty]
    private string _injectorSuccessMessage = string.Empty;

    /// <summary>
    /// The default hint is shown until something else assigns a different one.
    /// </summary>
    [ObservableProperty]
    private string _moneyManagementDescriptionUpdateHint =
        "Source will be overwritten with the generated business comment when you process or inject.";

    [ObservableProperty]
    private string _injectorSourceText = string.Empty;

    [ObservableProperty]
    private string _injectorOutputText = string.Empty;

    /// <summary>
    /// Runs on every busy transition, so one source exists per operation and is created and
    /// disposed only here.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        if (value)
        {
            // The previous source is disposed before it is replaced, so a source left over from an
            // earlier run is not orphaned undisposed.
            _operationCts?.Dispose();
            _operationCts = new CancellationTokenSource();
            // Progress starts at 5 rather than 0, so the bar shows movement as soon as work
            // begins.
            OperationProgress = 5;
        }
        else
        {
            _operationCts?.Dispose();
            // Setting the field to null makes CanCancelOperation return false between operations,
            // and keeps CancelOperation from signalling a disposed source.
            _operationCts = null;
            OperationProgress = 100;
        }

        // Each listed command is re-queried so its enabled state follows the new busy value. A
        // command whose CanExecute reads IsBusy but is missing from this list keeps a stale
        // enabled state.
        CancelOperationCommand.NotifyCanExecuteChanged();
        ConvertHedgeCommand.NotifyCanExecuteChanged();
        InjectMmCommand.NotifyCanExecuteChanged();
        SaveHedgeOutputCommand.NotifyCanExecuteChanged();
        CopyHedgeOutputCommand.NotifyCanExecuteChanged();
        ToggleHedgeOutputCommand.NotifyCanExecuteChanged();
        SaveInjectorOutputCommand.NotifyCanExecuteChanged();
        ToggleInjectorOutputCommand.NotifyCanExecuteChanged();
        CopyInjectorOutputCommand.NotifyCanExecuteChanged();
        SavePortfolioOutputCommand.NotifyCanExecuteChanged();
        CopyPortfolioOutputCommand.NotifyCanExecuteChanged();
        ToggleProtectionOutputCommand.NotifyCanExecuteChanged();
        SaveProtectionOutputCommand.NotifyCanExecuteChanged();
        CopyProtectionOutputCommand.NotifyCanExecuteChanged();
        CopyProtectionPreviewCommand.NotifyCanExecuteChanged();
        ToggleProtectionPreviewCommand.NotifyCanExecuteChanged();
        SendHedgeToProtectionCommand.NotifyCanExecuteChanged();
        SendInjectorToProtectionCommand.NotifyCanExecuteChanged();
        ProcessBulkCommand.NotifyCanExecuteChanged();
        ExportBulkZipCommand.NotifyCanExecuteChanged();
        MergePortfolioCommand.NotifyCanExecuteChanged();
        GenerateProtectionPreviewCommand.NotifyCanExecuteChanged();
        InjectProtectionCommand.NotifyCanExecuteChanged();
        ProtectGeneratedEaCommand.NotifyCanExecuteChanged();
        GenerateAndProtectEaCommand.NotifyCanExecuteChanged();
    }

    partial void OnHedgeSourceTextChanged(string value)
    {
        // Bumping the generation counter atomically, before invalidating, means any generation
        // value captured before this edit no longer matches afterwards.
        Interlocked.Increment(ref _hedgeOptionsGeneration);
        InvalidateHedgeOutput();
    }

    partial void OnHasHedgeOutputChanged(bool value)
    {
        // Any change in whether output exists resets visibility to false, so the pane goes back to
        // its default view. The computed Show and label properties are refreshed by name because
        // the bindings cannot see their inputs change.
        HedgeOutputVisible = false;
        OnPropertyChanged(nameof(ShowHedgeSourceOutput));
        OnPropertyChanged(nameof(ShowHedgeOutputCode));
        OnPropertyChanged(nameof(HedgeOutputToggleLabel));
        SaveHedgeOutputCommand.NotifyCanExecuteChanged();
        CopyHedgeOutputCommand.NotifyCanExecuteChanged();
        SendHedgeToProtectionCommand.NotifyCanExecuteChanged();
        ToggleHedgeOutputCommand.NotifyCanExecuteChanged();
    }

    partial void OnHedgeOutputVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowHedgeOutputCode));
        OnPropertyChanged(nameof(HedgeOutputToggleLabel));
    }

    /// <summary>
    /// The seven hedge option toggles all route to one shared handler.
    /// </summary>
    partial void OnHopt1Changed(bool value) => MarkHedgeOptionsChanged();
    partial void OnHopt2Changed(bool value) => MarkHedgeOptionsChanged();
    partial void OnHopt3Changed(bool value) => MarkHedgeOptionsChanged();
    partial void OnHopt4Changed(bool value) => MarkHedgeOptionsChanged();
    partial void OnHopt5Changed(bool value) => MarkHedgeOptionsChanged();
    partial void OnHopt6Changed(bool value) => MarkHedgeOptionsChanged();
    partial void OnHopt7Changed(bool value) => MarkHedgeOptionsChanged();

    /// <summary>
    /// Editing the suffix discards the current bulk output.
    /// </summary>
    partial void OnBulkSuffixChanged(string value) => InvalidateBulkOutput();

    partial void OnHasInjectorOutputChanged(bool value)
    {
        // This follows the same reset-then-notify pattern as the hedge output hook.
        InjectorOutputVisible = false;
        OnPropertyChanged(nameof(ShowInjectorSourceOutput));
        OnPropertyChanged(nameof(ShowInjectorOutputCode));
        OnPropertyChanged(nameof(InjectorOutputToggleLabel));
        SaveInjectorOutputCommand.NotifyCanExecuteChanged();
        CopyInjectorOutputCommand.NotifyCanExecuteChanged();
        SendInjectorToProtectionCommand.NotifyCanExecuteChanged();
        ToggleInjectorOutputCommand.NotifyCanExecuteChanged();
    }

    partial void OnInjectorOutputVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowInjectorOutputCode));
        OnPropertyChanged(nameof(InjectorOutputToggleLabel));
    }

    partial void OnMmEnableChanged(bool value)
    {
        // MmEnable is copied straight into InjectorEnhancements. Unlike the other money-management
        // fields, it does not go through NotifyInjectorOptionChanged.
        InjectorEnhancements.MmEnable = value;
    }

    /// <summary>
    /// The remaining money-management settings, and the output name below, all funnel into one
    /// notification path.
    /// </summary>
    partial void OnMmMethodChanged(int value) => NotifyInjectorOptionChanged();
    partial void OnMmFixedSizeChanged(double value) => NotifyInjectorOptionChanged();
    partial void OnMmRiskPctEquityChanged(double value) => NotifyInjectorOptionChanged();
    partial void OnMmSlPtsEquityChanged(int value) => NotifyInjectorOptionChanged();
    partial void OnMmRiskPctBalanceChanged(double value) => NotifyInjectorOptionChanged();
    partial void OnMmSlPtsBalanceChanged(int value) => NotifyInjectorOptionChanged();
    partial void OnMmBaseEquityChanged(double value) => NotifyInjectorOptionChanged();
    partial void OnMmBaseLotSizeChanged(double value) => NotifyInjectorOptionChanged();
    partial void OnMmPropModeChanged(int value) => NotifyInjectorOptionChanged();
    partial void OnMmMinLotsChanged(double value) => NotifyInjectorOptionChanged();
    partial void OnMmMaxLotsChanged(double value) => NotifyInjectorOptionChanged();
    partial void OnMmLotsIfNoMmChanged(double value) => NotifyInjectorOptionChanged();
    partial void OnMmDecimalsChanged(int value) => NotifyInjectorOptionChanged();
    partial void OnMmMartLotsStartChanged(double value) => NotifyInjectorOptionChanged();
    partial void OnMmMartMultiplierChanged(double value) => NotifyInjectorOptionChanged();
    partial void OnMmMartMaxRiskResetChanged(double value) => NotifyInjectorOptionChanged();
    partial void OnMmMartMaxStepsChanged(int value) => NotifyInjectorOptionChanged();
    partial void OnMmMartSlPtsFallbackChanged(int value) => NotifyInjectorOptionChanged();
    /// <summary>
    /// Changing the description mode only rebuilds the description preview.
    /// </summary>
    partial void OnMmDescModeChanged(string value)
    {
        UpdateDescriptionPreview();
    }

    /// <summary>
    /// A null assignment is treated as an empty passphrase. The returned strength text and level
    /// are split into their two properties with tuple deconstruction.
    /// </summary>
    partial void OnProtectionPassphraseChanged(string value)
    {
        (ProtectionPassphraseStrength, ProtectionPassphraseStrengthLevel) = _protection.ProtUpdateStrengthBar(value ?? string.Empty);
    }

    /// <summary>
    /// Loading or clearing the identity changes which protection commands can run.
    /// </summary>
    partial void OnProtectionIdentityLoadedChanged(bool value)
    {
        InjectProtectionCommand.NotifyCanExecuteChanged();
        ProtectGeneratedEaCommand.NotifyCanExecuteChanged();
        GenerateAndProtectEaCommand.NotifyCanExecuteChanged();
        GenerateProtectionPreviewCommand.NotifyCanExecuteChanged();
        CopyProtectionPreviewCommand.NotifyCanExecuteChanged();
        ToggleProtectionPreviewCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Any edit to a license field invalidates the protection code generated so far.
    /// </summary>
    partial void OnProtectionAccountChanged(string value) => InvalidateGeneratedProtectionCode();
    partial void OnProtectionEaNameChanged(string value) => InvalidateGeneratedProtectionCode();
    partial void OnProtectionBrokerChanged(string value) => InvalidateGeneratedProtectionCode();
    partial void OnProtectionServerChanged(string value) => InvalidateGeneratedProtectionCode();
    partial void OnProtectionLicenseTypeChanged(string value)
    {
        // The code is invalidated first, so it happens even when the new type is blank.
        InvalidateGeneratedProtectionCode();
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // ProtAutoExpiry returns text, which is parsed with the current culture. If parsing fails,
        // the previous expiry is kept. A successful assignment raises OnProtectionExpiryChanged,
        // so invalidation runs a second time.
        if (DateTime.TryParse(
                _protection.ProtAutoExpiry(value, DateTime.Today),
                out var expiry))
        {
            ProtectionExpiry = expiry;
        }
    }

    partial void OnProtectionExpiryChanged(DateTime value) => InvalidateGeneratedProtectionCode();
    partial void OnProtectionCustomerChanged(string value) => InvalidateGeneratedProtectionCode();
    partial void OnProtectionEmailChanged(string value) => InvalidateGeneratedProtectionCode();
    partial void OnProtectionVariableNameChanged(string value) => InvalidateGeneratedProtectionCode();

    /// <summary>
    /// Both the file flag and the recognition flag gate preview generation and injection, so each
    /// change re-queries both commands.
    /// </summary>
    partial void OnHasProtectionFileChanged(bool value)
    {
        GenerateProtectionPreviewCommand.NotifyCanExecuteChanged();
        InjectProtectionCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsProtectionSourceRecognizedChanged(bool value)
    {
        GenerateProtectionPreviewCommand.NotifyCanExecuteChanged();
        InjectProtectionCommand.NotifyCanExecuteChanged();
    }

    partial void OnHasProtectionOutputChanged(bool value)
    {
        // Protection output visibility is reset in the same way as the hedge and injector panes.
        ProtectionOutputVisible = false;
        OnPropertyChanged(nameof(ShowProtectionSourceOutput));
        OnPropertyChanged(nameof(ShowProtectionOutputCode));
        OnPropertyChanged(nameof(ProtectionOutputToggleLabel));
        SaveProtectionOutputCommand.NotifyCanExecuteChanged();
        CopyProtectionOutputCommand.NotifyCanExecuteChanged();
        ToggleProtectionOutputCommand.NotifyCanExecuteChanged();
    }

    partial void OnProtectionPreviewVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowProtectionPreviewPane));
        OnPropertyChanged(nameof(ProtectionPreviewToggleLabel));
    }

    /// <summary>
    /// HasProtectionPreview is computed from the preview text, so it is raised here along with the
    /// commands that depend on it.
    /// </summary>
    partial void OnProtectionPreviewChanged(string value)
    {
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

    /// <summary>
    /// Search text and status filter both rebuild the filtered ledger view.
    /// </summary>
    partial void OnProtectionLedgerSearchChanged(string value)
    {
        RefreshProtectionLedgerView();
    }

    partial void OnProtectionLedgerStatusFilterChanged(string value)
    {
        RefreshProtectionLedgerView();
    }

    /// <summary>
    /// Without a pending renewal there is no generated code that could go stale, so the hook
    /// returns. Otherwise an expiry edit discards the code and the pending record, so the old code
    /// is never shown next to a new expiry.
    /// </summary>
    partial void OnProtectionRenewalExpiryChanged(string value)
    {
        if (_pendingRenewalRecord is null)
        {
            return;
        }

        ProtectionRenewalCode = string.Empty;
        _pendingRenewalRecord = null;
        OnPropertyChanged(nameof(HasRenewalCode));
    }

    partial void OnProtectionRenewalLicenseTypeChanged(string value)
    {
        // Finds the ledger record by id with an ordinal comparison; if ids repeat, the first match
        // wins. With no match or a blank type, nothing changes.
        ProtectionRecord? record = ProtectionLedger.FirstOrDefault(r => string.Equals(r.Id, ProtectionRenewalRecordId, StringComparison.Ordinal));
        if (record is null || string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // The base date is the record's stored expiry, converted from Unix seconds, not today as
        // in OnProtectionLicenseTypeChanged. Setting ProtectionRenewalExpiry first runs its own
        // hook, which may already clear the code; the three lines here then clear it regardless of
        // that hook's check.
        ProtectionRenewalExpiry = _protection.ProtRenewalAutoExpiry(value, FromUnixSeconds(record.ExpiryTimestamp)).Trim();
        ProtectionRenewalCode = string.Empty;
        _pendingRenewalRecord = null;
        OnPropertyChanged(nameof(HasRenewalCode));
    }

    partial void OnMmOutputNameChanged(string value)
    {
        NotifyInjectorOptionChanged();
    }

    /// <summary>
    /// Both conditions are needed: the source exists only while busy, and this check keeps the
    /// button disabled in the moment before IsBusy's hook creates it.
    /// </summary>
    private bool CanCancelOperation() => IsBusy && _operationCts is not null;

    [RelayCommand(CanExecute = nameof(CanCancelOperation))]
    private void CancelOperation()
    {
        // Cancel signals the token; the running operation observes it and clears the busy state itself.
        _operationCts?.Cancel();
        // The message is set as soon as cancellation is requested, before the running operation
        // has actually stopped.
        StatusMessage = "Operation cancelled.";
    }
}

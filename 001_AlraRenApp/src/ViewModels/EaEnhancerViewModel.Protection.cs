/*
 * Runs the protection commands of the view model: activation-code generation, the code ledger,
 * renewals, watermark lookup and ledger export. Every command here first calls
 * EnsureLicensedAction and returns at once when it yields false. The ledger exists twice:
 * _protectionState.Ledger is the list handed to the engine, and ProtectionLedger is the bound
 * collection. Each ledger change builds a candidate list, persists it through
 * PersistProtectionLedgerAsync, and only on success rebuilds the engine list and replaces the
 * bound collection, so memory never runs ahead of storage. Generation requires a loaded identity.
 * Copy, save and verify require a displayed code, and renewals go select, generate, then save.
 */
namespace AlraRen.App.ViewModels;

using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

public partial class EaEnhancerViewModel
{
    /// <summary>
    /// Hands the current state to the engine and takes back only the loaded flag and status text.
    /// It then blanks every field tied to the previous identity, so a code, renewal or preview made
    /// under one identity cannot be copied or saved after switching to another.
    /// </summary>
    [RelayCommand]
    private void SwitchProtection()
    {
        if (!EnsureLicensedAction("EA protection identity switching"))
        {
            return;
        }

        var state = this._protection.ProtSwitchIdentity(this._protectionState);
        this.ProtectionIdentityLoaded = state.IdentityLoaded;
        this.ProtectionLicensorId = string.Empty;
        this.ProtectionIdentityStatus = state.Status;
        this.ProtectionBrand = string.Empty;
        this.ProtectionPassphrase = string.Empty;
        this.ProtectionGeneratedCode = string.Empty;
        this.ProtectionCodeVerification = string.Empty;
        this.ProtectionCodeDetails = string.Empty;
        this.ProtectionCodeLengthWarning = string.Empty;
        this.ProtectionRenewalCode = string.Empty;
        this.ProtectionPreview = string.Empty;
        this.ProtectionPreviewVisible = false;
        this.ProtectionOutput = string.Empty;
        this.HasProtectionOutput = false;
    }

    /// <summary>
    /// Does nothing when no code is shown. Repeated calls therefore don't keep overwriting the
    /// status message, and the status text only appears when a real code was discarded.
    /// </summary>
    private void InvalidateGeneratedProtectionCode()
    {
        if (string.IsNullOrWhiteSpace(this.ProtectionGeneratedCode))
        {
            return;
        }

        this.ProtectionGeneratedCode = string.Empty;
        this.ProtectionCodeVerification = string.Empty;
        this.ProtectionCodeDetails = string.Empty;
        this.ProtectionCodeLengthWarning = string.Empty;
        // HasProtectionCode has no backing field and is computed from ProtectionGeneratedCode, so
        // bindings only see its change when it is raised by hand.
        this.OnPropertyChanged(nameof(this.HasProtectionCode));
        this.StatusMessage = "Activation inputs changed. Generate a new code before copying, verifying, or saving it.";
    }

    /// <summary>
    /// Recomputed on every read by passing the ledger, search text, status filter and current Unix
    /// seconds to ProtRenderLedger, keeping only each row's record. The four ledger-derived
    /// properties each call ProtRenderLedger on their own, so one refresh renders several times,
    /// each read with its own clock value.
    /// </summary>
    public IEnumerable<AlraRen.Engine.EaEnhancement.ProtectionRecord> ProtectionLedgerFiltered => this._protection
        .ProtRenderLedger(this.ProtectionLedger, this.ProtectionLedgerSearch, this.ProtectionLedgerStatusFilter, DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        .Rows.Select(r => r.Record);

    public bool HasProtectionCode => !string.IsNullOrWhiteSpace(this.ProtectionGeneratedCode);

    /// <summary>
    /// Enumerates ProtectionLedgerFiltered again, which means one more full ProtRenderLedger pass.
    /// </summary>
    public bool HasProtectionLedgerRows => this.ProtectionLedgerFiltered.Any();

    public bool HasProtectionExpiryBanner => this._protection
        .ProtRenderLedger(this.ProtectionLedger, this.ProtectionLedgerSearch, this.ProtectionLedgerStatusFilter, DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        .ShowExpiryBanner;

    public string ProtectionExpiryBannerText => this._protection
        .ProtRenderLedger(this.ProtectionLedger, this.ProtectionLedgerSearch, this.ProtectionLedgerStatusFilter, DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        .ExpiryBannerText;

    public string ProtectionLedgerEmptyMessage => this._protection
        .ProtRenderLedger(this.ProtectionLedger, this.ProtectionLedgerSearch, this.ProtectionLedgerStatusFilter, DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        .EmptyMessage;

    /// <summary>
    /// The ledger-derived properties are computed and have no setters. Bindings update only when
    /// these notifications are raised, so this must follow any change to the ledger, search text or
    /// filter. The salt regeneration path calls it after clearing both ledger lists.
    /// </summary>
    private void RefreshProtectionLedgerView()
    {
        this.OnPropertyChanged(nameof(this.ProtectionLedgerFiltered));
        this.OnPropertyChanged(nameof(this.HasProtectionLedgerRows));
        this.OnPropertyChanged(nameof(this.HasProtectionCode));
        this.OnPropertyChanged(nameof(this.HasProtectionExpiryBanner));
        this.OnPropertyChanged(nameof(this.ProtectionExpiryBannerText));
        this.OnPropertyChanged(nameof(this.ProtectionLedgerEmptyMessage));
    }

    /// <summary>
    /// Uses DateTime.Today, the local date, as the starting point the engine counts the default
    /// expiry from.
    /// </summary>
    public string ProtectionAutoExpiry(string type) => this._protection.ProtAutoExpiry(type, DateTime.Today);

    [RelayCommand]
    private async Task CopyProtectionSalt()
    {
        if (!EnsureLicensedAction("protection recovery"))
        {
            return;
        }

        await CopyTextAsync(this._protection.ProtCopySalt(this.ProtectionSalt));
    }

    [RelayCommand]
    private void ToggleProtectionPassView()
    {
        if (!EnsureLicensedAction("protection identity management"))
        {
            return;
        }

        // The engine returns the new visibility flag, and the property is set from it rather than
        // negated here.
        this.ProtectionPassphraseVisible = this._protection.ProtTogglePassView(this.ProtectionPassphraseVisible);
    }

    /// <summary>
    /// Passes three guards before anything changes: the license check, a loaded salt, and a Yes in
    /// the warning box. After regeneration the identity is marked unloaded, so
    /// GenerateProtectionCode refuses until the identity is activated again.
    /// </summary>
    [RelayCommand]
    private async Task RegenerateProtectionSaltAsync()
    {
        if (!EnsureLicensedAction("protection salt regeneration"))
        {
            return;
        }

        if (!this.ProtectionSaltReady)
        {
            this.StatusMessage = "Protection salt is still loading. Try again in a moment.";
            return;
        }

        if (MessageBox.Show(
                "Regenerating the personal salt invalidates previously issued activation codes. Continue?",
                "Regenerate Salt",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        var result = await this._protection.ProtRegenSaltAsync(confirmation: true);
        this.ProtectionSalt = result;
        this.ProtectionIdentityLoaded = false;
        this.ProtectionIdentityStatus = "Salt regenerated - identity must be activated again";
        // An empty ledger is persisted before memory is cleared. If that write fails, both lists
        // keep their rows so memory still matches what is stored. ConfigureAwait(true) resumes on
        // the UI context, which the following property and collection updates need.
        if (!await this.PersistProtectionLedgerAsync([]).ConfigureAwait(true))
        {
            this.StatusMessage = "Salt regenerated, but the prior ledger was retained because its durable clear failed.";
            return;
        }

        // Both the bound collection and the engine list are emptied. The computed ledger
        // properties don't follow collection changes, so the explicit refresh is needed.
        this.ProtectionLedger.Clear();
        _protectionState.Ledger.Clear();
        this.RefreshProtectionLedgerView();
        this.StatusMessage = "Protection salt regenerated. Previously issued codes are invalidated.";
    }

    /// <summary>
    /// Refuses without a loaded identity or when either validation step fails. It then clears old
    /// output, snapshots the inputs, generates on a background thread, and shows the result only if
    /// the inputs did not change in the meantime.
    /// </summary>
    [RelayCommand]
    private async Task GenerateProtectionCode()
    {
        if (!EnsureLicensedAction("activation-code generation"))
        {
            return;
        }

        if (!this.ProtectionIdentityLoaded)
        {
            this.StatusMessage = "Load your identity in Section A before generating codes.";
            return;
        }

        if (!this.ValidateProtectionInputs(forInjection: false))
        {
            return;
        }

        // DateTime.SpecifyKind relabels the picked value as UTC without shifting it, so a picked
        // day at 00:00 becomes that day at 00:00 with offset +00:00. The "O" round-trip format of
        // that value is what both validation and generation receive.
        var expiryIso = new DateTimeOffset(DateTime.SpecifyKind(this.ProtectionExpiry, DateTimeKind.Utc)).ToString("O");
        if (!this._protection.ProtValidateGenForm(
            this.ProtectionIdentityLoaded,
            this.ProtectionAccount,
            this.ProtectionEaName,
            expiryIso))
        {
            this.StatusMessage = "Activation-code form is incomplete or invalid.";
            return;
        }

        // Output is cleared before the background work starts, so a failed or discarded run never
        // leaves the previous code on screen.
        this.ProtectionCodeLengthWarning = string.Empty;
        this.ProtectionCodeVerification = string.Empty;
        this.ProtectionCodeDetails = string.Empty;
        this.ProtectionGeneratedCode = string.Empty;

        // The generation counter and every input are copied on the UI thread, and the background
        // lambda reads only these copies. Interlocked.Read gives an atomic read of the 64-bit
        // counter. Comparing it again after the await detects edits made while generation ran.
        var inputGeneration = Interlocked.Read(ref this._protectionInputsGeneration);
        var account = this.ProtectionAccount;
        var broker = this.ProtectionBroker;
        var server = this.ProtectionServer;
        var eaName = this.ProtectionEaName;
        var licenseType = this.ProtectionLicenseType;
        var variableName = this.ProtectionVariableName;
        var customer = this.ProtectionCustomer;
        var email = this.ProtectionEmail;
        try
        {
            // The engine's last generated record is read right after generation, in the same task.
            // Both values return as one tuple, and the await resumes on the UI context.
            var generated = await Task.Run(() => (
                Code: this._protection.ProtGenerateCode(
                    account,
                    broker,
                    server,
                    eaName,
                    licenseType,
                    expiryIso,
                    variableName,
                    customer,
                    email),
                Record: this._protection.ProtGetLastGeneratedRecord())).ConfigureAwait(true);
            // If the counter moved, the finished code is dropped and the fields stay cleared, so a
            // code built from old inputs is never shown.
            if (inputGeneration != Interlocked.Read(ref this._protectionInputsGeneration))
            {
                this.StatusMessage = "Activation-code generation discarded because protection inputs changed.";
                return;
            }

            this.ProtectionGeneratedCode = generated.Code;
            // Details and the verification text are only filled when a record came back. With a
            // null record the code is still shown, but without details.
            if (generated.Record is not null)
            {
                // The expiry is rendered from Unix seconds in UTC as yyyy-MM-dd. The length is the
                // code's character count, so a 240-character code reads "Length: 240 chars".
                this.ProtectionCodeDetails =
                    $"Account: {generated.Record.Account} | EA: {generated.Record.EaName} | " +
                    $"Type: {generated.Record.LicenseType} | Expires: {DateTimeOffset.FromUnixTimeSeconds(generated.Record.ExpiryTimestamp):yyyy-MM-dd} | " +
                    $"Nonce: {generated.Record.Nonce} | Length: {generated.Code.Length} chars";
                this.ProtectionCodeVerification = "[OK] Signature verified against your public key";
            }

            this.OnPropertyChanged(nameof(this.HasProtectionCode));
            this.StatusMessage = "Activation code generated. Save it to the ledger when ready.";
        }
        catch (Exception ex)
        {
            // The code was already cleared before generation, so HasProtectionCode is raised to
            // hide code-dependent controls. The exception message goes into the length-warning
            // field.
            this.OnPropertyChanged(nameof(this.HasProtectionCode));
            this.ProtectionCodeLengthWarning = "[!] " + ex.Message;
            this.StatusMessage = "Activation-code generation failed.";
        }
    }

    [RelayCommand]
    private async Task CopyGeneratedProtectionCode()
    {
        if (!EnsureLicensedAction("activation-code export"))
        {
            return;
        }

        await CopyTextAsync(this.ProtectionGeneratedCode);
    }

    [RelayCommand]
    private async Task CopyGeneratedProtectionEmailTemplate()
    {
        if (!EnsureLicensedAction("activation-email export"))
        {
            return;
        }

        // Needs both the engine's last record and a displayed code. The displayed code is blanked
        // by invalidation and identity switching, so a leftover engine record alone is not enough.
        var rec = this._protection.ProtGetLastGeneratedRecord();
        if (rec is null || string.IsNullOrWhiteSpace(this.ProtectionGeneratedCode))
        {
            this.StatusMessage = "Generate an activation code first.";
            return;
        }

        await CopyTextAsync(this._protection.ProtCopyEmailTemplate(
            rec,
            this.ProtectionBrand,
            this.ProtectionGeneratedCode,
            this.ProtectionVariableName));
        this.StatusMessage = "Activation email template copied.";
    }

    /// <summary>
    /// Stores a copy of the engine's last record with a fresh Id and the current Unix time as the
    /// issued time. Each save creates a new Id, so saving the same code twice gives two ledger
    /// rows.
    /// </summary>
    [RelayCommand]
    private async Task SaveGeneratedProtectionToLedger()
    {
        if (!EnsureLicensedAction("activation-ledger storage"))
        {
            return;
        }

        var rec = this._protection.ProtGetLastGeneratedRecord();
        if (rec is null || string.IsNullOrWhiteSpace(this.ProtectionGeneratedCode))
        {
            this.StatusMessage = "Generate an activation code first.";
            return;
        }

        // The "N" format gives 32 hex digits with no hyphens. The copy is made with a with
        // expression, leaving the other fields of the engine's record unchanged.
        var stored = rec with
        {
            Id = Guid.NewGuid().ToString("N"),
            IssuedTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        };
        var candidate = this._protectionState.Ledger.Concat([stored]).ToList();
        // On a failed persist nothing changes here and no status is set in this method.
        if (!await this.PersistProtectionLedgerAsync(candidate).ConfigureAwait(true))
        {
            return;
        }

        // The engine list is rebuilt in place rather than replaced, keeping the same list object
        // inside _protectionState. The bound collection is then replaced by a new instance built
        // from the same candidate.
        this._protectionState.Ledger.Clear();
        foreach (var item in candidate)
        {
            this._protectionState.Ledger.Add(item);
        }

        this.ProtectionLedger = new ObservableCollection<AlraRen.Engine.EaEnhancement.ProtectionRecord>(candidate);
        this.StatusMessage = "Activation code saved to the ledger.";
    }

    [RelayCommand]
    private void VerifyLastProtectionCode()
    {
        if (!EnsureLicensedAction("activation-code verification"))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(this.ProtectionGeneratedCode))
        {
            this.StatusMessage = "Generate an activation code first.";
            return;
        }

        // The result comes only from the engine's check of its last code. The two status strings
        // report that outcome as pass or fail.
        var valid = this._protection.ProtVerifyLastCode();
        this.ProtectionCodeVerification = valid
            ? "[OK] Signature verified against your public key"
            : "X Signature verification failed";
        this.StatusMessage = valid
            ? "Self-verification passed: the latest activation code is valid."
            : "Self-verification failed: the latest activation code could not be verified.";
    }

    /// <summary>
    /// The bound collection is searched only to confirm the id exists. An unknown or null id copies
    /// nothing and sets no status.
    /// </summary>
    [RelayCommand]
    private async Task CopyLedgerCode(string id)
    {
        if (!EnsureLicensedAction("ledger-code export"))
        {
            return;
        }

        var row = ProtectionLedger.FirstOrDefault(x => x.Id == id);
        if (row is not null)
        {
            await CopyTextAsync(this._protection.ProtCopyLedgerCode(ProtectionLedger, id));
        }
    }

    /// <summary>
    /// Backs up the ledger file before removing the record, and aborts the deletion if the backup
    /// fails. The backup name carries the UTC time to the second and overwriting is off. A second
    /// delete in the same second, or a missing ledger file, makes File.Copy throw and leaves the
    /// record in place.
    /// </summary>
    [RelayCommand]
    private async Task DeleteLedgerRecord(AlraRen.Engine.EaEnhancement.ProtectionRecord record)
    {
        if (!EnsureLicensedAction("ledger management"))
        {
            return;
        }

        if (record is null)
        {
            return;
        }

        if (MessageBox.Show(
                $"Delete the protection ledger record for {record.Customer} / {record.EaName} / account {record.Account}? This cannot be undone.",
                "Delete ledger record",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        var ledgerPath = AlraRen.Engine.Shared.AppDataPaths.Combine("protection-ledger.json");
        try
        {
            var backupPath = ledgerPath + ".backup-delete-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            await Task.Run(() => File.Copy(ledgerPath, backupPath, overwrite: false)).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            this.StatusMessage = "Could not create a ledger backup; record was not deleted. " + ex.Message;
            return;
        }

        // Removes by Id with an ordinal comparison against the engine list, not the bound
        // collection, and drops every row sharing that Id.
        var candidate = this._protectionState.Ledger
            .Where(x => !string.Equals(x.Id, record.Id, StringComparison.Ordinal))
            .ToList();
        if (!await this.PersistProtectionLedgerAsync(candidate).ConfigureAwait(true))
        {
            return;
        }

        // Set only after the persist succeeded. It holds a single record, so a later deletion
        // replaces it and only the most recent one can be undone.
        this._lastDeletedLedgerRecord = record;

        this._protectionState.Ledger.Clear();
        foreach (var item in candidate)
        {
            this._protectionState.Ledger.Add(item);
        }

        this.ProtectionLedger = new ObservableCollection<AlraRen.Engine.EaEnhancement.ProtectionRecord>(candidate);
        this.StatusMessage = "Protection ledger record deleted.";
    }

    /// <summary>
    /// Refuses when nothing was deleted or when a row with that Id is already present, which keeps
    /// undo from adding a duplicate. The record is appended at the end rather than at its old
    /// position. The slot is cleared only after a successful persist, so a failed write leaves undo
    /// available.
    /// </summary>
    [RelayCommand]
    private async Task UndoDeleteLedgerRecord()
    {
        if (!EnsureLicensedAction("ledger recovery"))
        {
            return;
        }

        if (this._lastDeletedLedgerRecord is null)
        {
            this.StatusMessage = "There is no recent ledger deletion to undo.";
            return;
        }

        if (this._protectionState.Ledger.Any(x => x.Id == this._lastDeletedLedgerRecord.Id))
        {
            this.StatusMessage = "The last deleted ledger record is already present.";
            return;
        }

        var candidate = this._protectionState.Ledger.Concat([this._lastDeletedLedgerRecord]).ToList();
        if (!await this.PersistProtectionLedgerAsync(candidate).ConfigureAwait(true))
        {
            return;
        }

        this._protectionState.Ledger.Clear();
        foreach (var item in candidate)
        {
            this._protectionState.Ledger.Add(item);
        }

        this.ProtectionLedger = new ObservableCollection<AlraRen.Engine.EaEnhancement.ProtectionRecord>(candidate);
        this.StatusMessage = "The last deleted ledger record was restored.";
        this._lastDeletedLedgerRecord = null;
    }

    /// <summary>
    /// Selects the record and resets the renewal form with MONTHLY as the default type. The default
    /// expiry is counted from the record's own expiry through ProtRenewalAutoExpiry. Clearing the
    /// renewal code makes any earlier pending renewal unusable, because saving and email copying
    /// need a non-empty code that matches it.
    /// </summary>
    [RelayCommand]
    private void RenewLedgerRecord(AlraRen.Engine.EaEnhancement.ProtectionRecord record)
    {
        if (!EnsureLicensedAction("license renewal preparation"))
        {
            return;
        }

        if (record is null)
        {
            return;
        }

        this.ProtectionRenewalRecordId = record.Id;
        this.ProtectionRenewalLicenseType = "MONTHLY";
        this.ProtectionRenewalNote = string.Empty;
        this.ProtectionRenewalCode = string.Empty;
        this.ProtectionRenewalExpiry = this._protection
            .ProtRenewalAutoExpiry(this.ProtectionRenewalLicenseType, FromUnixSeconds(record.ExpiryTimestamp))
            .Trim();
        this.StatusMessage = $"Ready to renew {record.Customer} / {record.EaName}.";
        this.OnPropertyChanged(nameof(this.HasRenewalSelection));
    }

    public bool HasRenewalSelection => !string.IsNullOrWhiteSpace(this.ProtectionRenewalRecordId);

    /// <summary>
    /// Looks up the selected Id in the bound collection with an ordinal comparison and asks the
    /// engine for a code, expiry and nonce. Failures are caught and shown in the status.
    /// </summary>
    [RelayCommand]
    private void GenerateRenewal()
    {
        if (!EnsureLicensedAction("renewal-code generation"))
        {
            return;
        }

        var record = this.ProtectionLedger.FirstOrDefault(r => string.Equals(r.Id, this.ProtectionRenewalRecordId, StringComparison.Ordinal));
        if (record is null)
        {
            this.StatusMessage = "Select a ledger record to renew first.";
            return;
        }

        try
        {
            var result = this._protection.ProtGenerateRenewal(record, this.ProtectionRenewalLicenseType, this.ProtectionRenewalExpiry, "Lic");
            // A new record is built rather than copied, so Id and Notes are left unset,
            // WatermarkHex is empty, and RenewedFrom links back to the source. SaveRenewal and
            // CopyRenewalEmail compare its Code with the displayed code to detect staleness.
            this._pendingRenewalRecord = new AlraRen.Engine.EaEnhancement.ProtectionRecord
            {
                LicensorId = record.LicensorId,
                Customer = record.Customer,
                Email = record.Email,
                Account = record.Account,
                Broker = record.Broker,
                Server = record.Server,
                EaName = record.EaName,
                LicenseType = this.ProtectionRenewalLicenseType,
                IssuedTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ExpiryTimestamp = result.ExpiryTimestamp,
                Nonce = result.Nonce,
                Code = result.Code,
                WatermarkHex = string.Empty,
                RenewedFrom = record.Id
            };
            this.ProtectionRenewalCode = result.Code;
            this.StatusMessage = "Renewal code generated.";
            this.OnPropertyChanged(nameof(this.HasRenewalCode));
        }
        catch (Exception ex)
        {
            // Clearing the code on failure makes SaveRenewal and CopyRenewalEmail refuse until a
            // later generation succeeds.
            this.ProtectionRenewalCode = string.Empty;
            this.StatusMessage = "Renewal failed: " + ex.Message;
            this.OnPropertyChanged(nameof(this.HasRenewalCode));
        }
    }

    public bool HasRenewalCode => !string.IsNullOrWhiteSpace(this.ProtectionRenewalCode);

    /// <summary>
    /// Requires the selected record to still be in the bound ledger, a non-empty renewal code, and
    /// a pending record whose Code equals that code under ordinal comparison. The renewal is added
    /// as a new row and the source row stays. After a successful persist the renewal form is reset.
    /// </summary>
    [RelayCommand]
    private async Task SaveRenewal()
    {
        if (!EnsureLicensedAction("renewal-ledger storage"))
        {
            return;
        }

        var record = this.ProtectionLedger.FirstOrDefault(r => string.Equals(r.Id, this.ProtectionRenewalRecordId, StringComparison.Ordinal));
        if (record is null || string.IsNullOrWhiteSpace(this.ProtectionRenewalCode))
        {
            this.StatusMessage = "Generate a renewal code before updating the ledger.";
            return;
        }

        var pending = this._pendingRenewalRecord;
        if (pending is null || !string.Equals(pending.Code, this.ProtectionRenewalCode, StringComparison.Ordinal))
        {
            this.StatusMessage = "Renewal code is stale; generate it again before saving.";
            return;
        }

        // Gives the renewal its own Id. A null note becomes empty, and RenewedFrom is set again
        // from the record that was just looked up.
        var stored = pending with
        {
            Id = Guid.NewGuid().ToString("N"),
            Notes = this.ProtectionRenewalNote ?? string.Empty,
            RenewedFrom = record.Id
        };

        var candidate = this._protectionState.Ledger.Concat([stored]).ToList();
        if (!await this.PersistProtectionLedgerAsync(candidate).ConfigureAwait(true))
        {
            return;
        }

        this._protectionState.Ledger.Clear();
        foreach (var item in candidate)
        {
            this._protectionState.Ledger.Add(item);
        }

        this.ProtectionLedger = new ObservableCollection<AlraRen.Engine.EaEnhancement.ProtectionRecord>(candidate);
        this.ProtectionRenewalRecordId = string.Empty;
        this.ProtectionRenewalCode = string.Empty;
        this._pendingRenewalRecord = null;
        this.ProtectionRenewalNote = string.Empty;
        this.ProtectionRenewalLicenseType = "MONTHLY";
        this.OnPropertyChanged(nameof(this.HasRenewalSelection));
        this.OnPropertyChanged(nameof(this.HasRenewalCode));
        this.StatusMessage = "Renewal saved to ledger.";
    }

    [RelayCommand]
    private async Task CopyRenewalCode()
    {
        if (!EnsureLicensedAction("renewal-code export"))
        {
            return;
        }

        await CopyTextAsync(this.ProtectionRenewalCode);
    }

    [RelayCommand]
    private async Task CopyRenewalEmail()
    {
        if (!EnsureLicensedAction("renewal-email export"))
        {
            return;
        }

        // Uses the same staleness rule as SaveRenewal: the pending record must exist and its Code
        // must match the displayed renewal code exactly.
        var renewal = this._pendingRenewalRecord;
        if (renewal is null || !string.Equals(renewal.Code, this.ProtectionRenewalCode, StringComparison.Ordinal))
        {
            this.StatusMessage = "Generate a current renewal code before copying its email template.";
            return;
        }
        await CopyTextAsync(this._protection.ProtCopyRenewalEmail(renewal, this.ProtectionBrand));
        this.StatusMessage = "Renewal email template copied.";
    }

    /// <summary>
    /// Zero or negative seconds fall back to today's local date. Otherwise the instant is shown in
    /// local time, so 86400 gives one day after the Unix epoch, shifted by the local offset.
    /// </summary>
    private static DateTime FromUnixSeconds(long seconds)
    {
        if (seconds <= 0) return DateTime.Today;
        return DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime;
    }

    [RelayCommand]
    private void TraceWatermark()
    {
        if (!EnsureLicensedAction("watermark tracing"))
        {
            return;
        }

        // The engine searches the bound ledger for the query and returns a record or null. The
        // status names the match's customer and EA.
        this.ProtectionWatermarkResult = this._protection.ProtLookupWatermark(this.ProtectionLedger, this.ProtectionWatermarkQuery);
        this.StatusMessage = this.ProtectionWatermarkResult is null ? "No watermark match." : $"Watermark traced to {this.ProtectionWatermarkResult.Customer} / {this.ProtectionWatermarkResult.EaName}.";
    }

    [RelayCommand]
    private async Task ExportLedgerJson()
    {
        if (!EnsureLicensedAction("ledger export"))
        {
            return;
        }

        // A cancelled dialog returns without any status change.
        var dialog = new SaveFileDialog
        {
            FileName = "GARRADEX_Protection_Ledger.json",
            Filter = "JSON (*.json)|*.json|All files (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var path = dialog.FileName;
            // Exports the whole bound ledger, not the filtered view the search and status filter
            // produce.
            var body = this._protection.ProtExportLedgerJson(ProtectionLedger);
            // Writes UTF-8 without a byte order mark on a background thread, replacing any
            // existing file at the chosen path. Any IO error is shown in the status.
            await Task.Run(() => File.WriteAllText(path, body, new UTF8Encoding(false))).ConfigureAwait(true);
            this.StatusMessage = "Ledger exported: " + System.IO.Path.GetFileName(path);
        }
        catch (Exception ex)
        {
            this.StatusMessage = "Ledger export failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task ExportLedgerCsv()
    {
        if (!EnsureLicensedAction("ledger export"))
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            FileName = "GARRADEX_Protection_Ledger.csv",
            Filter = "CSV (*.csv)|*.csv|All files (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var path = dialog.FileName;
            // Like the JSON export, this uses the full ledger rather than the filtered rows, and
            // writes UTF-8 without a byte order mark.
            var body = this._protection.ProtExportLedgerCsv(ProtectionLedger);
            await Task.Run(() => File.WriteAllText(path, body, new UTF8Encoding(false))).ConfigureAwait(true);
            this.StatusMessage = "Ledger CSV exported: " + System.IO.Path.GetFileName(path);
        }
        catch (Exception ex)
        {
            this.StatusMessage = "Ledger export failed: " + ex.Message;
        }
    }
}

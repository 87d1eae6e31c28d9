/*
 * Backs the license window by mirroring the license manager's current result into bound labels and
 * flags, and offers commands to copy or export the machine fingerprint, load a license file,
 * continue a trial or close. RefreshState alone maps the result's status to labels. It runs at
 * construction, after first render, after each load attempt and whenever the manager raises
 * LicenseStateChanged, which is marshalled to the UI thread. The subscription is dropped when the
 * window closes, so the manager's event stops reaching this view model.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EAEnhancer.Licensing;
using AlraRen.App.Services;
using AlraRen.Engine.Shared;

namespace AlraRen.App.Dialogs;

public partial class LicenseDialogViewModel : ObservableObject
{
    /// <summary>
    /// Source of the result, fingerprint and display strings that RefreshState reads.
    /// </summary>
    private readonly LicenseManager _licenseManager;
    /// <summary>
    /// Owning window, used for its Dispatcher, for setting DialogResult and for closing.
    /// </summary>
    private readonly Window _window;

    /// <summary>
    /// Each field generates a notifying property such as Status; RefreshState rewrites all of them
    /// on every call except MachineId, which it only sets when a fingerprint exists.
    /// </summary>
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private string _displayStatus = string.Empty;
    [ObservableProperty] private string _displayDetail = string.Empty;
    [ObservableProperty] private bool _hasDetail;
    [ObservableProperty] private bool _canContinueTrial;
    [ObservableProperty] private string _loadButtonText = "Load license file (.lic)…";
    /// <summary>
    /// Holds the fingerprint or the "(detecting" placeholder that the copy and export commands test
    /// for.
    /// </summary>
    [ObservableProperty] private string _machineId = string.Empty;

    public LicenseDialogViewModel(LicenseManager licenseManager, Window window)
    {
        _licenseManager = licenseManager;
        _window = window;

        // The fingerprint may not be ready yet, so a blank value shows a placeholder until a later
        // refresh replaces it.
        MachineId = licenseManager.MachineFingerprint ?? string.Empty;
        if (string.IsNullOrWhiteSpace(MachineId))
        {
            MachineId = "(detecting Machine ID…)";
        }

        _licenseManager.LicenseStateChanged += OnLicenseStateChanged;
        window.Closed += (_, _) => _licenseManager.LicenseStateChanged -= OnLicenseStateChanged;

        // Fills the labels at once so the first frame shows the current state.
        RefreshState();
        // Opening the dialog must never crash the app if a refresh fails after rendering.
        window.ContentRendered += (_, _) =>
        {
            try
            {
                // The fingerprint may have become available since construction; MachineId changes
                // only when the new value is non-blank and different.
                var computed = _licenseManager.MachineFingerprint;
                if (!string.IsNullOrWhiteSpace(computed) && MachineId != computed)
                {
                    MachineId = computed;
                }
                RefreshState();
            }
            catch
            {
                // Best effort — keep the dialog open even if a label refresh fails.
            }
        };
    }

    private void OnLicenseStateChanged(object? sender, EventArgs e)
    {
        try
        {
            // LicenseStateChanged may be raised from a background context. RefreshState writes
            // to view-bound ObservableProperties, so this must run on the UI thread.
            if (!_window.Dispatcher.CheckAccess())
            {
                // Invoke blocks the raising thread until the refresh has run on the UI thread.
                _window.Dispatcher.Invoke(RefreshState);
                return;
            }
            RefreshState();
        }
        catch
        {
            // Best effort — never let a label refresh failure propagate into the caller.
        }
    }

    [RelayCommand]
    private void CopyMachineId()
    {
        var value = MachineId;
        // The placeholder is never copied; the manager is asked directly, and the command does
        // nothing if it still has no fingerprint.
        if (string.IsNullOrWhiteSpace(value) || value.StartsWith("(detecting", StringComparison.Ordinal))
        {
            value = _licenseManager.MachineFingerprint;
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        try
        {
            // Clipboard access can throw, so failure turns into a hint to copy by hand.
            Clipboard.SetText(value);
            Status = "Machine ID copied to clipboard.";
        }
        catch
        {
            Status = "Could not access the clipboard. Select the Machine ID and copy manually.";
        }
    }

    [RelayCommand]
    private async Task ExportMachineId()
    {
        var value = MachineId;
        // Unlike copy, export also stores a newly found fingerprint in MachineId, and reports when
        // none exists instead of returning silently.
        if (string.IsNullOrWhiteSpace(value) || value.StartsWith("(detecting", StringComparison.Ordinal))
        {
            value = _licenseManager.MachineFingerprint ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(value))
            {
                MachineId = value;
            }
        }

        if (string.IsNullOrWhiteSpace(value) || value.StartsWith("(detecting", StringComparison.Ordinal))
        {
            Status = "Machine ID is not available yet. Wait a moment and try again.";
            return;
        }

        var path = ModernBrowseDialogs.SaveFile(
            "Export Machine ID",
            "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            "machine-id.txt",
            null,
            ".txt");
        // A null path ends the command without changing Status.
        if (path == null)
            return;

        try
        {
            var content = "Machine ID (bind this license to one computer)" + Environment.NewLine
                        + value + Environment.NewLine + Environment.NewLine
                        + "Send this file (or the Machine ID line) to the developer when purchasing a license." + Environment.NewLine;

            // The write runs off the UI thread; ConfigureAwait(true) resumes on the UI context so
            // Status can be set safely afterwards.
            await Task.Run(() => File.WriteAllText(path, content)).ConfigureAwait(true);
            Status = "Machine ID exported to: " + path;
        }
        catch (Exception ex)
        {
            Status = "Export failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task LoadLicenseFile()
    {
        try
        {
            var path = ModernBrowseDialogs.PickFile(
                "Select your license file",
                "License files (*.lic)|*.lic|All files (*.*)|*.*",
                null,
                null,
                true);

            if (path == null)
                return;

            // Diagnosis runs before activation so its text describes the chosen file; it is only
            // used when Activate returns false, and an empty diagnosis falls back to a generic
            // message.
            var diagnostic = await Task.Run(() => _licenseManager.DiagnoseCandidate(path)).ConfigureAwait(true);
            var accepted = await Task.Run(() => _licenseManager.Activate(path)).ConfigureAwait(true);
            if (!accepted)
            {
                Status = string.IsNullOrWhiteSpace(diagnostic)
                    ? "License could not be installed."
                    : diagnostic;
                RefreshState();
                return;
            }

            RefreshState();
            // Only a non-trial Active result closes the dialog; an accepted file that leaves the
            // state trial, expired or otherwise keeps it open with refreshed labels.
            if (_licenseManager.Result.Status == LicenseStatus.Active && !_licenseManager.Result.IsTrial)
            {
                // Close the dialog on successful paid activation.
                try { _window.DialogResult = true; } catch { }
                _window.Close();
            }
        }
        catch (Exception ex)
        {
            // Records the full exception before showing only the innermost message to the user.
            CrashBreadcrumbs.Mark("LicenseDialog.LoadLicenseFile", ex.ToString());
            Status = "The license file could not be loaded. " + ex.GetBaseException().Message;
            RefreshState();
        }
    }

    [RelayCommand]
    private void ContinueTrial()
    {
        // Same guarded DialogResult pattern as after a successful load.
        try { _window.DialogResult = true; } catch { }
        _window.Close();
    }

    [RelayCommand]
    private void Close() => _window.Close();

    /// <summary>
    /// Derives every label from the manager's result; for example an Active, non-trial, lifetime
    /// result gives "Valid until: Unlimited", a "Replace license file…" button and no
    /// continue-trial option.
    /// </summary>
    private void RefreshState()
    {
        var result = _licenseManager.Result;
        DisplayStatus = _licenseManager.DisplayStatus;

        var machineId = _licenseManager.MachineFingerprint;
        if (!string.IsNullOrWhiteSpace(machineId))
        {
            MachineId = machineId;
        }

        switch (result.Status)
        {
            // The guards split Active by IsTrial, so each Active result matches exactly one of the
            // first two cases.
            case LicenseStatus.Active when !result.IsTrial:
                DisplayDetail = result.IsLifetime
                    ? $"Registered to: {_licenseManager.DisplayLicensedTo}\nValid until: Unlimited"
                    : $"Registered to: {_licenseManager.DisplayLicensedTo}\nTime remaining: {_licenseManager.DisplayCountdown}\nValid until: {_licenseManager.DisplayValidTill}";
                HasDetail = true;
                CanContinueTrial = false;
                LoadButtonText = "Replace license file…";
                Status = "License verified successfully.";
                break;

            case LicenseStatus.Active when result.IsTrial:
                // A null expiry prints as nothing after "Trial ends: ".
                DisplayDetail = $"Time remaining: {_licenseManager.DisplayCountdown}\nTrial ends: {result.LicenseExpiresAt?.ToLocalTime():dd MMM yyyy HH:mm}";
                HasDetail = true;
                CanContinueTrial = true;
                LoadButtonText = "Load license file (.lic)…";
                Status = string.Empty;
                break;

            case LicenseStatus.Expired:
                // An expired trial always gets fixed text; a paid license shows its own message
                // when non-blank, with the locked-features line appended.
                DisplayDetail = result.IsTrial
                    ? "Your trial window has closed.\n0 builds left · no source export\nLoad a purchased .lic file to unlock the full workspace."
                    : string.IsNullOrWhiteSpace(result.Message)
                        ? "This license is no longer valid.\n0 builds left · no source export\nLoad a renewed .lic file or contact support."
                        : result.Message + "\n0 builds left · no source export";
                HasDetail = true;
                CanContinueTrial = false;
                LoadButtonText = "Load license file (.lic)…";
                Status = result.IsTrial
                    ? "Trial period has ended. Load a license file to continue."
                    : "License expired — features are locked until a valid license is loaded.";
                break;

            case LicenseStatus.WrongMachine:
                // A blank message falls back to the transfer hint.
                DisplayDetail = string.IsNullOrWhiteSpace(result.Message)
                    ? "This license is registered to a different machine.\nContact support if you need to transfer it."
                    : result.Message;
                HasDetail = true;
                CanContinueTrial = false;
                LoadButtonText = "Load license file (.lic)…";
                Status = "License is bound to another machine.";
                break;

            default:
                // Any other status lands here; only a null Message gets the default texts, so an
                // empty one is shown as it is.
                DisplayDetail = result.Message ?? "No active license on this machine.";
                HasDetail = true;
                CanContinueTrial = false;
                LoadButtonText = "Load license file (.lic)…";
                Status = result.Message ?? "Load a signed .lic file to activate.";
                break;
        }
    }
}

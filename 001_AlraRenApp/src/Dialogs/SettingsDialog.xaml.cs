/*
 * Builds a settings window from the view model's current layout, theme, license and build-path
 * values, and hands back the user's choices only when Apply succeeds. At construction, build paths
 * load in the background: saved values are sanitized, blank fields are filled by detection, and
 * each path gets a status check. Every path check goes through RefreshBuildPathStatusAsync, which
 * uses a shared version counter so only the newest check writes to the status labels. Apply
 * confirms any path warnings with the user, saves the build paths, then pushes layout values into
 * the view model and saves them. The license actions work directly on the view model's
 * LicenseManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AlraRen.App.Services;
using AlraRen.App.ViewModels;
using AlraRen.Engine.BuildCenter;

namespace AlraRen.App.Dialogs;

public partial class SettingsDialog : Window
{
    /// <summary>
    /// Supplies the initial values, the settings store and the license manager, and receives the
    /// applied layout.
    /// </summary>
    private readonly MainWindowViewModel _viewModel;
    /// <summary>
    /// Incremented on each path check; a check whose captured number no longer matches has been
    /// replaced by a newer one and throws its results away.
    /// </summary>
    private int _buildPathStatusVersion;

    /// <summary>
    /// These properties stay at their defaults until Apply_Click sets them, so callers should read
    /// them only after a true DialogResult.
    /// </summary>
    public bool NavigationCollapsed { get; private set; }
    public double NavigationWidth { get; private set; }
    public bool RestoreLastWorkspace { get; private set; }
    public int StartupModuleIndex { get; private set; }
    public string ThemeId { get; private set; } = "dark";
    public string Density { get; private set; } = "standard";

    public SettingsDialog(MainWindowViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();

        // The controls start from the view model's current values; nothing is written back until
        // Apply.
        CompactNavigationCheckBox.IsChecked = viewModel.NavigationCollapsed;
        // Clamping here keeps a stored out-of-range width from being shown on the slider as is.
        NavigationWidthSlider.Value = MainWindowViewModel.ClampNavigationWidth(viewModel.NavigationWidth);
        RestoreLastWorkspaceCheckBox.IsChecked = viewModel.RestoreLastWorkspace;
        StartupWorkspaceCombo.ItemsSource = viewModel.WorkspaceOptions;
        StartupWorkspaceCombo.SelectedValuePath = "ModuleIndex";
        StartupWorkspaceCombo.SelectedValue = viewModel.StartupModuleIndex;
        ThemeCombo.ItemsSource = ThemeService.AllThemes;
        ThemeCombo.SelectedValuePath = "Id";
        // With no selected theme, the combo falls back to the "dark" id, matching the ThemeId
        // default.
        ThemeCombo.SelectedValue = viewModel.SelectedTheme?.Id ?? "dark";
        DensityCombo.SelectedValue = viewModel.Density;

        // The license entry fields always open empty; only the machine ID and status come from the
        // license manager.
        LicenseUserNameBox.Text = string.Empty;
        LicenseEmailBox.Text = string.Empty;
        LicenseCodeBox.Text = string.Empty;
        MachineIdBox.Text = viewModel.LicenseManager.MachineFingerprint;
        LicenseFilePathBox.Text = string.Empty;
        LicenseValidationStatus.Text = viewModel.LicenseManager.DisplayStatus;

        // Fire-and-forget: the constructor cannot await, and LoadBuildPathsAsync catches its own
        // exceptions, so nothing is lost by discarding the task.
        _ = LoadBuildPathsAsync();
    }

    private async Task LoadBuildPathsAsync()
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the text box writes further
            // down require.
            var loaded = await _viewModel.BuildPathSettingsStore.LoadAsync(CancellationToken.None)
                .ConfigureAwait(true);
            // Sanitize runs before any use, so the blank checks below see cleaned values.
            var buildPaths = BuildPathSettingsStore.Sanitize(loaded);

            // Run the discovery off the UI thread.
            var (detectedEditor, detectedMql, detectedMt5, detectedEx5) = await Task.Run(() =>
            {
                // Each detection runs only when the matching saved field is blank, so a saved path
                // is never replaced by a detected one.
                var resolver = new MetaEditorResolver();
                string? editor = string.IsNullOrWhiteSpace(buildPaths.MetaEditorPath)
                    ? resolver.FindMetaEditor64()
                    : null;
                // The root is resolved from the editor detected in this run, which is null
                // whenever an editor path was already saved.
                string? mql = string.IsNullOrWhiteSpace(buildPaths.Mql5DataPath)
                    ? resolver.ResolveMql5Root(editor)
                    : null;
                // The terminal folder is taken as the detected editor's directory, so it stays
                // null when no editor was detected in this run, even if one was saved.
                string? mt5 = string.IsNullOrWhiteSpace(buildPaths.Mt5TerminalPath) && !string.IsNullOrWhiteSpace(editor)
                    ? Path.GetDirectoryName(editor)
                    : null;
                // The output folder falls back to <mql>\Experts\AlraRen. With no MQL5 root
                // it falls back to <Documents>\AlraRen\Builds.
                string? ex5 = string.IsNullOrWhiteSpace(buildPaths.Ex5OutputPath)
                    ? (!string.IsNullOrWhiteSpace(mql)
                        ? Path.Combine(mql, "Experts", "AlraRen")
                        : Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                            "AlraRen", "Builds"))
                    : null;
                // The tuple returns only detected values; the UI thread merges them with the saved
                // ones below.
                return (editor, mql, mt5, ex5);
            }).ConfigureAwait(true);

            // The saved value wins when non-empty; otherwise the detected value, or an empty box
            // when detection found nothing.
            Mt5TerminalPathBox.Text = buildPaths.Mt5TerminalPath.Length > 0
                ? buildPaths.Mt5TerminalPath
                : (detectedMt5 ?? string.Empty);
            MetaEditorPathBox.Text = buildPaths.MetaEditorPath.Length > 0
                ? buildPaths.MetaEditorPath
                : (detectedEditor ?? string.Empty);
            Mql5DataPathBox.Text = buildPaths.Mql5DataPath.Length > 0
                ? buildPaths.Mql5DataPath
                : (detectedMql ?? string.Empty);
            Ex5OutputPathBox.Text = buildPaths.Ex5OutputPath.Length > 0
                ? buildPaths.Ex5OutputPath
                : (detectedEx5 ?? string.Empty);
            // The null check lets the rest of the load proceed if this checkbox was not created.
            if (UniqueNameOnConflictCheckBox != null)
                UniqueNameOnConflictCheckBox.IsChecked = buildPaths.UniqueNameOnConflict;

            // The status check runs only after all four boxes are filled, because it reads the box
            // texts.
            await RefreshBuildPathStatusAsync().ConfigureAwait(true);
            UpdateNavigationWidthState();
        }
        catch (Exception ex)
        {
            // On a load failure the boxes are cleared and the error shown; the null checks allow
            // for a failure that happens while controls are not yet usable.
            try
            {
                if (Mt5TerminalPathBox != null)
                    Mt5TerminalPathBox.Text = string.Empty;
                if (MetaEditorPathBox != null)
                    MetaEditorPathBox.Text = string.Empty;
                if (Mql5DataPathBox != null)
                    Mql5DataPathBox.Text = string.Empty;
                if (Ex5OutputPathBox != null)
                    Ex5OutputPathBox.Text = string.Empty;
                if (BuildPathsValidation != null)
                    BuildPathsValidation.Text = $"Could not load build paths: {ex.Message}";
            }
            catch
            {
                // Best effort only.
            }

            // Run separately so that a failure in clearing the boxes still lets the slider state
            // be updated.
            try
            {
                UpdateNavigationWidthState();
            }
            catch
            {
                // Best effort only.
            }
        }
    }

    /// <summary>
    /// Validation, saving and applying happen in that order: a declined warning or a failed
    /// build-path save returns early, leaving the dialog open and the view model unchanged.
    /// </summary>
    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        NavigationCollapsed = CompactNavigationCheckBox.IsChecked == true;
        NavigationWidth = MainWindowViewModel.ClampNavigationWidth(NavigationWidthSlider.Value);
        RestoreLastWorkspace = RestoreLastWorkspaceCheckBox.IsChecked == true;
        // A selection that is not an int (for example, nothing selected) becomes 0 before
        // normalization.
        StartupModuleIndex = MainWindowViewModel.NormalizeModuleIndex(
            StartupWorkspaceCombo.SelectedValue is int selectedIndex ? selectedIndex : 0);
        // Fallback chain: combo value, then the view model's current theme id, then "dark".
        ThemeId = ThemeCombo.SelectedValue?.ToString() ?? _viewModel.SelectedTheme?.Id ?? "dark";
        Density = MainWindowViewModel.NormalizeDensity(DensityCombo.SelectedValue?.ToString());

        // Each path is trimmed and made absolute; a blank box becomes an empty string.
        var buildPaths = new BuildPathSettings(
            NormalizePath(Mt5TerminalPathBox.Text),
            NormalizePath(MetaEditorPathBox.Text),
            NormalizePath(Mql5DataPathBox.Text),
            NormalizePath(Ex5OutputPathBox.Text),
            UniqueNameOnConflictCheckBox?.IsChecked == true);

        // Whitespace-only boxes are forced to empty strings, so the store sees "not set" rather
        // than a path.
        if (string.IsNullOrWhiteSpace(Mt5TerminalPathBox.Text)) buildPaths = buildPaths with { Mt5TerminalPath = string.Empty };
        if (string.IsNullOrWhiteSpace(MetaEditorPathBox.Text)) buildPaths = buildPaths with { MetaEditorPath = string.Empty };
        if (string.IsNullOrWhiteSpace(Mql5DataPathBox.Text)) buildPaths = buildPaths with { Mql5DataPath = string.Empty };
        if (string.IsNullOrWhiteSpace(Ex5OutputPathBox.Text)) buildPaths = buildPaths with { Ex5OutputPath = string.Empty };

        // The file-system checks run on a worker thread; empty paths are skipped, so a blank field
        // never produces a warning.
        var pathWarnings = await Task.Run(() =>
        {
            var w = new List<string>();
            if (!string.IsNullOrWhiteSpace(buildPaths.Mt5TerminalPath) && !Directory.Exists(buildPaths.Mt5TerminalPath))
                w.Add($"MT5 terminal root does not exist: {buildPaths.Mt5TerminalPath}");
            if (!string.IsNullOrWhiteSpace(buildPaths.MetaEditorPath) && !File.Exists(buildPaths.MetaEditorPath))
                w.Add($"MetaEditor64.exe not found: {buildPaths.MetaEditorPath}");
            if (!string.IsNullOrWhiteSpace(buildPaths.Mql5DataPath) && !Directory.Exists(buildPaths.Mql5DataPath))
                w.Add($"MQL5 data folder does not exist: {buildPaths.Mql5DataPath}");
            if (!string.IsNullOrWhiteSpace(buildPaths.Ex5OutputPath) && !Directory.Exists(buildPaths.Ex5OutputPath))
                w.Add($"EX5 output folder does not exist: {buildPaths.Ex5OutputPath}");
            return w;
        }).ConfigureAwait(true);
        if (pathWarnings.Count > 0)
        {
            // For example, two bad paths give a two-line list inside the Yes/No prompt.
            var msg = string.Join("\n", pathWarnings);
            var choice = MessageBox.Show(
                this,
                $"Some build paths look invalid:\n\n{msg}\n\nSave settings anyway?",
                "Settings — path check",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            // Choosing No leaves the dialog open with nothing saved.
            if (choice != MessageBoxResult.Yes)
                return;
            if (BuildPathsValidation != null)
                BuildPathsValidation.Text = "Saved with path warnings. Build Center will re-check on probe.";
        }

        try
        {
            // A failed save shows the error and returns before the layout is applied, so build
            // paths and layout are not applied separately.
            await _viewModel.BuildPathSettingsStore.SaveAsync(buildPaths).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not save build paths: {ex.Message}", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The layout is applied to the view model before the save, so it takes effect even if the
        // save below fails.
        _viewModel.ApplyLayoutSettings(NavigationCollapsed, NavigationWidth, RestoreLastWorkspace, StartupModuleIndex, ThemeId, Density);
        try
        {
            // A failure here is swallowed and the dialog still closes with a true result.
            await _viewModel.SaveLayoutAsync().ConfigureAwait(true);
        }
        catch
        {
            // layout save is best-effort
        }

        DialogResult = true;
        Close();
    }

    /// <summary>Trims whitespace and resolves the full path without forcing existence.</summary>
    private static string NormalizePath(string? value)
    {
        // A null value counts as blank; GetFullPath resolves a relative path against the process's
        // current directory.
        var trimmed = value?.Trim() ?? string.Empty;
        return trimmed.Length == 0
            ? string.Empty
            : Path.GetFullPath(trimmed);
    }

    private void BrowseFolder(TextBox target)
    {
        // A cancelled picker returns null and leaves the box unchanged.
        var picked = ModernBrowseDialogs.PickFolder("Select a folder for AlraRen");
        if (picked is null)
            return;

        target.Text = picked;
        // The status is re-checked without awaiting; the version counter discards the result if a
        // later check starts first.
        _ = RefreshBuildPathStatusAsync();
    }

    private void BrowseExecutable(TextBox target)
    {
        // The current file name is offered as the default, so browsing again starts from the name
        // already chosen.
        var currentName = Path.GetFileName(target.Text);
        var picked = ModernBrowseDialogs.PickFile(
            "Select MetaEditor64",
            "MetaEditor64 (MetaEditor64.exe)|MetaEditor64.exe|Executable files (*.exe)|*.exe|All files (*.*)|*.*",
            null,
            string.IsNullOrWhiteSpace(currentName) ? "MetaEditor64.exe" : currentName);
        if (picked is null)
            return;

        target.Text = picked;
        _ = RefreshBuildPathStatusAsync();
    }

    private void BrowseMt5Terminal_Click(object sender, RoutedEventArgs e) => BrowseFolder(Mt5TerminalPathBox);
    private void BrowseMetaEditor_Click(object sender, RoutedEventArgs e) => BrowseExecutable(MetaEditorPathBox);
    private void BrowseMql5_Click(object sender, RoutedEventArgs e) => BrowseFolder(Mql5DataPathBox);
    private void BrowseEx5Output_Click(object sender, RoutedEventArgs e) => BrowseFolder(Ex5OutputPathBox);

    private async void ValidateBuildPaths_Click(object sender, RoutedEventArgs e)
    {
        await RefreshBuildPathStatusAsync();
    }

    private async Task RefreshBuildPathStatusAsync()
    {
        // Capture a new version and the box texts on the UI thread before the worker starts; the
        // worker never reads the controls.
        var version = Interlocked.Increment(ref _buildPathStatusVersion);
        var terminalPath = Mt5TerminalPathBox.Text;
        var editorPath = MetaEditorPathBox.Text;
        var mqlPath = Mql5DataPathBox.Text;
        var outputPath = Ex5OutputPathBox.Text;

        // The labels show "Checking…" until this run's results arrive, or until a newer run
        // replaces them.
        Mt5TerminalStatus.Text = "Checking…";
        MetaEditorStatus.Text = "Checking…";
        Mql5Status.Text = "Checking…";
        Ex5Status.Text = "Checking…";
        BuildPathsValidation.Text = "Checking build paths…";

        var (terminalOk, editorOk, mqlOk, outputOk) = await Task.Run(() =>
        {
            // A blank field counts as valid, matching Apply, which skips blank paths.
            var ot = string.IsNullOrWhiteSpace(terminalPath) || Directory.Exists(terminalPath);
            var oe = string.IsNullOrWhiteSpace(editorPath) || File.Exists(editorPath);
            var om = string.IsNullOrWhiteSpace(mqlPath) || Directory.Exists(mqlPath);
            // The output folder must be writable, not merely existing, so its label says Writable
            // or Not writable.
            var oo = string.IsNullOrWhiteSpace(outputPath) || BuildPathSettingsStore.DirectoryWritable(outputPath);
            return (ot, oe, om, oo);
        }).ConfigureAwait(true);

        // Example: Browse starts check 5 and Validate starts check 6; if check 5 finishes last,
        // its version no longer matches and it returns without writing.
        if (version != _buildPathStatusVersion)
            return;

        Mt5TerminalStatus.Text = terminalOk ? "✓ Valid" : "✗ Missing";
        MetaEditorStatus.Text = editorOk ? "✓ Valid" : "✗ Missing";
        Mql5Status.Text = mqlOk ? "✓ Valid" : "✗ Missing";
        Ex5Status.Text = outputOk ? "✓ Writable" : "✗ Not writable";
        BuildPathsSummary.Text =
            "Saved settings are reused automatically. Blank fields may be auto-detected once and then persisted.";
        // The overall message is "ready" only when all four checks pass.
        BuildPathsValidation.Text = terminalOk && editorOk && mqlOk && outputOk
            ? "Paths look ready."
            : "Review invalid paths.";
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Only the layout controls are reset; build paths and license fields are left alone, and
        // nothing is saved until Apply.
        CompactNavigationCheckBox.IsChecked = false;
        NavigationWidthSlider.Value = 248d;
        RestoreLastWorkspaceCheckBox.IsChecked = true;
        StartupWorkspaceCombo.SelectedValue = 0;
        ThemeCombo.SelectedValue = "dark";
        DensityCombo.SelectedValue = "standard";
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.ShowAboutCommand.Execute(null);
    }

    private void NavigationWidthSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Guards against the event firing before the value text block exists, such as while
        // InitializeComponent sets the slider's initial value.
        if (NavigationWidthValue is null)
            return;

        // The value is rounded to whole pixels for display only; Apply clamps the raw slider
        // value.
        NavigationWidthValue.Text = $"{Math.Round(e.NewValue):0} px";
    }

    /// <summary>
    /// In compact mode the width slider is disabled and its label dimmed.
    /// </summary>
    private void UpdateNavigationWidthState()
    {
        var compact = CompactNavigationCheckBox.IsChecked == true;
        NavigationWidthSlider.IsEnabled = !compact;
        NavigationWidthValue.Opacity = compact ? 0.5 : 1.0;
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // The handlers are attached only after rendering, so the constructor's initial IsChecked
        // assignment does not run them; the call below sets the initial state instead.
        CompactNavigationCheckBox.Checked += CompactNavigationCheckBox_StateChanged;
        CompactNavigationCheckBox.Unchecked += CompactNavigationCheckBox_StateChanged;
        UpdateNavigationWidthState();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Detach the handlers added in OnContentRendered so the checkbox does not keep calling
        // into a closed window.
        CompactNavigationCheckBox.Checked -= CompactNavigationCheckBox_StateChanged;
        CompactNavigationCheckBox.Unchecked -= CompactNavigationCheckBox_StateChanged;
        base.OnClosed(e);
    }

    private void CompactNavigationCheckBox_StateChanged(object sender, RoutedEventArgs e)
    {
        UpdateNavigationWidthState();
    }

    private void CopyMachineId_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // An empty box falls back to the license manager's fingerprint, and that value is
            // written back to the box.
            var machineId = MachineIdBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(machineId))
            {
                machineId = _viewModel.LicenseManager.MachineFingerprint ?? string.Empty;
                MachineIdBox.Text = machineId;
            }

            if (string.IsNullOrWhiteSpace(machineId))
            {
                LicenseValidationStatus.Text = "Machine ID is not available yet.";
                return;
            }

            // A clipboard failure lands in the catch and is reported in the status text instead of
            // throwing.
            Clipboard.SetText(machineId);
            LicenseValidationStatus.Text = "Machine ID copied.";
        }
        catch
        {
            LicenseValidationStatus.Text = "Could not access the clipboard.";
        }
    }

    private void BrowseLicenseFile_Click(object sender, RoutedEventArgs e)
    {
        // This only records the chosen path; the file is read when ValidateLicense_Click runs.
        var picked = ModernBrowseDialogs.PickFile(
            "Load license file",
            "License files (*.lic)|*.lic|All files (*.*)|*.*");
        if (picked is null)
            return;

        LicenseFilePathBox.Text = picked;
    }

    private void OpenFullLicenseDialog_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new LicenseDialog(_viewModel.LicenseManager) { Owner = this };
            dialog.ShowDialog();
            LicenseValidationStatus.Text = _viewModel.LicenseManager.DisplayStatus;
            MachineIdBox.Text = _viewModel.LicenseManager.MachineFingerprint;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not open License settings.\n\n{ex.Message}", "Settings", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void ValidateLicense_Click(object sender, RoutedEventArgs e)
    {
        var path = LicenseFilePathBox.Text?.Trim() ?? string.Empty;
        // The existence check runs only for a non-blank path, on a worker thread.
        var missing = string.IsNullOrWhiteSpace(path) ||
            !await Task.Run(() => File.Exists(path)).ConfigureAwait(true);
        if (missing)
        {
            LicenseValidationStatus.Text = "Choose a .lic license file first (Browse…).";
            return;
        }

        // The button stays disabled until the finally block, so a second click cannot start
        // another activation.
        ValidateLicenseButton.IsEnabled = false;
        LicenseValidationStatus.Text = "Installing license file…";
        try
        {
            // Activate returns whether the license was installed; on false, the manager's Result
            // message is shown, or a generic text when there is none.
            var ok = await Task.Run(() => _viewModel.LicenseManager.Activate(path))
                .ConfigureAwait(true);
            LicenseValidationStatus.Text = ok
                ? _viewModel.LicenseManager.DisplayStatus
                : _viewModel.LicenseManager.Result?.Message ?? "License could not be installed.";
            // Refreshed after activation because the fingerprint shown may have been empty before.
            MachineIdBox.Text = _viewModel.LicenseManager.MachineFingerprint;
        }
        catch (Exception ex)
        {
            LicenseValidationStatus.Text = $"Failed to load license: {ex.Message}";
        }
        finally
        {
            ValidateLicenseButton.IsEnabled = true;
        }
    }

    private async void ExportMachineId_Click(object sender, RoutedEventArgs e)
    {
        // Same fallback as CopyMachineId_Click: an empty box takes the manager's fingerprint.
        var id = MachineIdBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(id))
        {
            id = _viewModel.LicenseManager.MachineFingerprint;
            MachineIdBox.Text = id;
        }

        if (string.IsNullOrWhiteSpace(id))
        {
            LicenseValidationStatus.Text = "Machine ID is not available yet.";
            return;
        }

        var exportPath = ModernBrowseDialogs.SaveFile(
            "Export Machine ID",
            "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            "machine-id.txt",
            null,
            ".txt");
        if (exportPath is null)
            return;

        try
        {
            // The file holds a header line and then the ID, each ending with the platform newline.
            await Task.Run(() =>
                File.WriteAllText(exportPath, $"Machine ID (auto-detected){Environment.NewLine}{id}{Environment.NewLine}"))
                .ConfigureAwait(true);
            LicenseValidationStatus.Text = "Machine ID exported.";
        }
        catch (Exception ex)
        {
            LicenseValidationStatus.Text = $"Export failed: {ex.Message}";
        }
    }
}

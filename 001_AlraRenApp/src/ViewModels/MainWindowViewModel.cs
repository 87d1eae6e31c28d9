/*
 * Drives the main window shell: it tracks which workspace module is selected, mirrors license and
 * theme state into bindable properties, and runs the periodic update check and installer flow. On
 * startup, the host loads the layout and then calls CheckForUpdatesOnStartupAsync, which arms a
 * timer that repeats the check. Check results feed IsUpdateAvailable and the warning properties,
 * which in turn gate InstallUpdateCommand. Layout values are sanitized by the static
 * Normalize/Clamp helpers on every load, save and settings apply, so persisted or bound values
 * outside range fall back to defaults.
 */
using System.Windows.Threading;
using AlraRen.App.Services;
using AlraRen.Engine.BuildCenter;
using AlraRen.Engine.Shared;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Clipboard = System.Windows.Clipboard;

namespace AlraRen.App.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Indices 0–2 are real modules accepted by NormalizeModuleIndex. Indices 3 and 4 only identify
    /// command entries in the dropdown, and NormalizeModuleIndex maps them to the first module.
    /// </summary>
    public const int EnhancerModuleIndex = 0;
    public const int BuildCenterModuleIndex = 1;
    public const int CollectionManagerModuleIndex = 2;
    public const int UserGuideCommandIndex = 3;
    public const int SettingsCommandIndex = 4;

    private readonly ThemeService _theme;
    private readonly IServiceProvider _services;
    private readonly IConfigPersistence _config;
    private readonly UpdateService _updateService;
    /// <summary>
    /// Holds the manifest from the last check that found an update; InstallUpdateAsync reads it,
    /// and it stays set once assigned.
    /// </summary>
    private UpdateManifest? _availableUpdate;
    /// <summary>
    /// Stops timer ticks and the retry command from starting overlapping checks; it is reset in the
    /// finally block of RunUpdateCheckAsync.
    /// </summary>
    private bool _updateCheckRunning;
    private DispatcherTimer? _updateTimer;
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(6);

    public EaEnhancerViewModel Enhancer { get; }
    public CollectionManagerViewModel CollectionManager { get; }
    public LicenseManager LicenseManager { get; }
    public IBuildPathSettingsStore BuildPathSettingsStore { get; }

    public IRelayCommand ShowAboutCommand { get; }
    public IAsyncRelayCommand EnterLicenseCommand { get; }

    /// <summary>
    /// Builds a new list on every read, with module entries first and command entries after them.
    /// </summary>
    public IReadOnlyList<WorkspaceOption> WorkspaceDropdownOptions
        => WorkspaceOptions.Concat(CommandOptions).ToList();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(InstallUpdateCommand))]
    private bool _isUpdateAvailable;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(InstallUpdateCommand))]
    private bool _isUpdateInstalling;

    [ObservableProperty]
    private string _licenseStatus = "License: Unlicensed";

    /// <summary>
    /// An empty string means there is no warning; HasUpdateCheckWarning and the tooltip are derived
    /// from this and its detail.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdateCheckWarning))]
    private string _updateCheckWarning = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UpdateCheckWarningToolTip))]
    private string _updateCheckWarningDetail = string.Empty;

    [ObservableProperty]
    private string _availableUpdateVersion = string.Empty;

    [ObservableProperty]
    private string _updateBannerText = "Update available";

    public bool HasUpdateCheckWarning => !string.IsNullOrEmpty(UpdateCheckWarning);

    public string UpdateCheckWarningToolTip =>
        !string.IsNullOrWhiteSpace(UpdateCheckWarningDetail)
            ? UpdateCheckWarningDetail + "\n\nClick to retry."
            : "The update check failed. Click to retry.";

    /// <summary>
    /// These pass-through properties are computed from LicenseManager and raise no change events on
    /// their own; the LicenseStateChanged handler in the constructor raises them.
    /// </summary>
    public bool IsActionEnabled => LicenseManager.IsActionEnabled;
    public string LicensedTo => LicenseManager.DisplayLicensedTo;
    public string ValidTill => LicenseManager.DisplayValidTill;
    public string LicenseEmail => LicenseManager.DisplayLicenseEmail;
    public string LicenseCountdown => LicenseManager.DisplayCountdown;
    public bool IsLicenseExpired => LicenseManager.IsLicenseExpired;
    public bool IsExpiringSoon => LicenseManager.IsExpiringSoon;
    public bool ShowCountdown => LicenseManager.ShowCountdown;

    public bool IsLightTheme => _theme.CurrentTheme == AppTheme.Light;
    public IReadOnlyList<ThemeDefinition> AvailableThemes => ThemeService.AllThemes;

    [ObservableProperty]
    private int _selectedModuleIndex;

    [ObservableProperty]
    private string _currentModule = "AlraRen";

    [ObservableProperty]
    private bool _navigationCollapsed;

    [ObservableProperty]
    private double _navigationWidth = 248;

    [ObservableProperty]
    private bool _restoreLastWorkspace = true;

    [ObservableProperty]
    private int _startupModuleIndex;

    [ObservableProperty]
    private string _density = "standard";

    public string ProductName => "AlraRen";
    public string Tagline => "Dedicated MQL5 EA enhancement workspace with SELNOTO Pro Collection Manager.";
    public string Version =>
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// AvailableUpdateVersion has no NotifyPropertyChangedFor, so RunUpdateCheckAsync raises this
    /// property by hand after setting the version.
    /// </summary>
    public string UpdateBannerToolTip =>
        string.IsNullOrWhiteSpace(AvailableUpdateVersion)
            ? "An update is available. Click to install."
            : $"Version {AvailableUpdateVersion} is available. Click to install it.";

    public ThemeDefinition SelectedTheme
    {
        get => _theme.CurrentThemeDefinition;
        set
        {
            // Ignores null and re-selection of the active theme, so SetTheme runs only for a real
            // change.
            if (value is null || value.Id == _theme.CurrentThemeDefinition.Id) return;
            _theme.SetTheme(value.Id);
            OnPropertyChanged();
        }
    }

    public IReadOnlyList<WorkspaceOption> WorkspaceOptions { get; } =
    [
        new("AlraRen", EnhancerModuleIndex),
        new("Build Center", BuildCenterModuleIndex),
        new("SELNOTO Pro Collection Manager", CollectionManagerModuleIndex)
    ];
    public IReadOnlyList<WorkspaceOption> CommandOptions { get; } =
    [
        new("User Guide", UserGuideCommandIndex),
        new("Settings", SettingsCommandIndex)
    ];

    public MainWindowViewModel(
        ThemeService theme,
        IServiceProvider services,
        IConfigPersistence config,
        EaEnhancerViewModel enhancer,
        CollectionManagerViewModel collectionManager,
        LicenseManager licenseManager,
        UpdateService updateService,
        IBuildPathSettingsStore? store = null)
    {
        _theme = theme;
        _services = services;
        _config = config;
        _updateService = updateService;
        Enhancer = enhancer;
        CollectionManager = collectionManager;
        LicenseManager = licenseManager;
        // When no store is injected, a default one is built on the same config persistence.
        BuildPathSettingsStore = store ?? new BuildPathSettingsStore(config);

        ShowAboutCommand = new RelayCommand(ShowAbout);
        EnterLicenseCommand = new AsyncRelayCommand(ShowLicenseDialogAsync);

        // Refreshes the status text and re-raises every license pass-through property, because
        // their values live in LicenseManager.
        LicenseManager.LicenseStateChanged += (_, _) =>
        {
            LicenseStatus = LicenseManager.DisplayStatus;
            OnPropertyChanged(nameof(IsActionEnabled));
            OnPropertyChanged(nameof(LicensedTo));
            OnPropertyChanged(nameof(ValidTill));
            OnPropertyChanged(nameof(LicenseEmail));
            OnPropertyChanged(nameof(LicenseCountdown));
            OnPropertyChanged(nameof(IsLicenseExpired));
            OnPropertyChanged(nameof(IsExpiringSoon));
            OnPropertyChanged(nameof(ShowCountdown));
        };

        // Theme changes can come from SetTheme callers outside this class, so both theme-derived
        // properties are re-raised here.
        _theme.ThemeChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsLightTheme));
            OnPropertyChanged(nameof(SelectedTheme));
        };
    }

    private void ShowAbout()
    {
        // The dialog is resolved from the container on each call, and its owner is set to the main
        // window so it shows as modal to it.
        var about = _services.GetRequiredService<Dialogs.AboutDialog>();
        about.Owner = System.Windows.Application.Current.MainWindow;
        about.ShowDialog();
    }

    private Task ShowLicenseDialogAsync()
    {
        try
        {
            var dlg = _services.GetRequiredService<Dialogs.LicenseDialog>();
            dlg.Owner = System.Windows.Application.Current.MainWindow;
            dlg.ShowDialog();
            // ShowDialog blocks until the dialog closes, so the status read here reflects any
            // license entered in it.
            LicenseStatus = LicenseManager.DisplayStatus;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Could not open License settings.\n\n{ex.Message}",
                "License", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // All work above is synchronous, so the command receives an already completed task.
        return Task.CompletedTask;
    }

    public Task InitializeLicenseAsync() => LicenseManager.InitializeAsync();

    public async Task CheckForUpdatesOnStartupAsync()
    {
        // The timer is created only once, so repeated calls do not stack timers; each tick
        // discards the returned task.
        if (_updateTimer is null)
        {
            _updateTimer = new DispatcherTimer { Interval = UpdateCheckInterval };
            _updateTimer.Tick += (_, _) => _ = RunUpdateCheckAsync();
            _updateTimer.Start();
        }

        // Runs the first check immediately, because the timer's first tick comes only after the
        // six-hour interval.
        await RunUpdateCheckAsync();
    }

    /// <summary>
    /// Walks the whole InnerException chain, so a wrapped socket error still counts. Cancellations,
    /// socket and IO errors, HTTP errors with no status code, 5xx, 408 and 429 count as transient;
    /// a 503 returns true, while a 404 returns false and produces a visible warning.
    /// </summary>
    private static bool IsTransientNetworkFailure(Exception ex)
    {
        for (Exception? cur = ex; cur is not null; cur = cur.InnerException)
        {
            if (cur is OperationCanceledException
                || cur is System.Net.Sockets.SocketException
                || cur is IOException)
            {
                return true;
            }

            if (cur is System.Net.Http.HttpRequestException http)
            {
                if (http.StatusCode is null)
                    return true;
                var code = (int)http.StatusCode.Value;
                if (code >= 500 || code == 408 || code == 429)
                    return true;
            }
        }

        return false;
    }

    [RelayCommand]
    private async Task RetryUpdateCheckAsync() => await RunUpdateCheckAsync();

    private async Task RunUpdateCheckAsync()
    {
        // Once an update has been found, or while one is installing, later ticks do nothing, so a
        // found update is never re-checked.
        if (_updateCheckRunning || IsUpdateAvailable || IsUpdateInstalling)
            return;

        _updateCheckRunning = true;

        try
        {
            var manifest = await _updateService.CheckForUpdatesAsync();
            // Any successful call clears a previous warning, including one that returns no
            // manifest.
            UpdateCheckWarningDetail = string.Empty;
            UpdateCheckWarning = string.Empty;

            // A null manifest leaves the availability state untouched.
            if (manifest is null)
                return;

            _availableUpdate = manifest;
            AvailableUpdateVersion = manifest.Version;
            OnPropertyChanged(nameof(UpdateBannerToolTip));
            IsUpdateAvailable = true;
        }
        catch (Exception ex)
        {
            // A breadcrumb is recorded for every failure, transient ones included, before the
            // failure is classified.
            CrashBreadcrumbs.Mark("Update.Check", ex.ToString());

            if (IsTransientNetworkFailure(ex))
            {
                // Offline / DNS / timeout — don't surface a warn banner.
                // The 6-hour tick will retry on its own.
                return;
            }

            // Only non-transient failures reach the banner; the detail uses the innermost
            // exception message, and the tooltip adds the retry hint.
            UpdateCheckWarning = "Update check failed. Retry";
            UpdateCheckWarningDetail = ex.GetBaseException().Message;
        }
        finally
        {
            _updateCheckRunning = false;
        }
    }

    /// <summary>
    /// Through NotifyCanExecuteChangedFor on both flags, the command re-evaluates whenever either
    /// flag changes.
    /// </summary>
    private bool CanInstallUpdate() => IsUpdateAvailable && !IsUpdateInstalling;

    [RelayCommand(CanExecute = nameof(CanInstallUpdate))]
    private async Task InstallUpdateAsync()
    {
        // Copies the field into a local so the rest of the method works on one manifest instance.
        var manifest = _availableUpdate;

        if (manifest is null)
            return;

        // Any answer other than Yes returns before any state is changed.
        var answer = MessageBox.Show(
            System.Windows.Application.Current?.MainWindow,
            $"A new version of {ProductName} is available.\n\n" +
            $"Current: {_updateService.CurrentVersion}\n" +
            $"New: {manifest.Version}\n\n" +
            "Download and open the Inno Setup installer now? The app will close during installation.",
            "Update Available",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (answer != MessageBoxResult.Yes)
            return;

        // Setting this disables the install command and makes RunUpdateCheckAsync skip until the
        // finally block resets it.
        IsUpdateInstalling = true;
        UpdateBannerText = "Downloading update… 0%";

        try
        {
            // Progress<int> is created on the UI thread and posts callbacks to it, so the banner
            // text can be set from the download's reports.
            var progress = new Progress<int>(percent =>
                UpdateBannerText = $"Downloading update… {percent}%");

            var installerPath = await _updateService.DownloadInstallerAsync(manifest, progress);

            UpdateBannerText = "Starting installer…";
            // The application shuts down only after LaunchInstaller returns without throwing; the
            // manifest hash is passed along with the path.
            _updateService.LaunchInstaller(installerPath, manifest.Sha256);

            System.Windows.Application.Current?.Shutdown();
        }
        catch (Exception ex)
        {
            // IsUpdateAvailable stays true on failure, so the banner remains and the user can try
            // the install again.
            UpdateBannerText = "Update available";

            MessageBox.Show(
                System.Windows.Application.Current?.MainWindow,
                "The update could not be started.\n\n" + ex.GetBaseException().Message,
                "Update Error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            IsUpdateInstalling = false;
        }
    }

    // ---------------- Layout persistence ----------------

    public async Task LoadLayoutAsync()
    {
        // ConfigureAwait(true) keeps the continuation on the UI thread, because the properties set
        // below are bound. The key is shared with SaveLayoutAsync.
        var prefs = await _config.LoadAsync<MainWindowLayoutPreferences>("SELNOTO-shell-layout")
            .ConfigureAwait(true);

        // With nothing stored, the same defaults as the field initializers are applied.
        if (prefs is null)
        {
            NavigationCollapsed = false;
            NavigationWidth = 248;
            RestoreLastWorkspace = true;
            StartupModuleIndex = EnhancerModuleIndex;
            SelectedModuleIndex = EnhancerModuleIndex;
            Density = "standard";
            return;
        }

        NavigationCollapsed = prefs.NavigationCollapsed;
        // Stored values are sanitized, so a hand-edited or older file cannot push the width or
        // module index out of range.
        NavigationWidth = ClampNavigationWidth(prefs.NavigationWidth);
        RestoreLastWorkspace = prefs.RestoreLastWorkspace;
        StartupModuleIndex = NormalizeModuleIndex(prefs.StartupModuleIndex);

        // With restore on, the last module is reopened, otherwise the startup module. For example,
        // restore off with startup 1 opens Build Center; restore on with a stored last index of 7
        // opens module 0.
        SelectedModuleIndex = NormalizeModuleIndex(prefs.RestoreLastWorkspace
            ? prefs.LastModuleIndex
            : prefs.StartupModuleIndex);

        Density = NormalizeDensity(prefs.Density);
    }

    public async Task SaveLayoutAsync()
    {
        // The current selection is saved as the last module index, and every value is normalized
        // again in case bound controls set it out of range.
        var prefs = new MainWindowLayoutPreferences(
            NavigationCollapsed,
            ClampNavigationWidth(NavigationWidth),
            RestoreLastWorkspace,
            NormalizeModuleIndex(StartupModuleIndex),
            NormalizeModuleIndex(SelectedModuleIndex),
            NormalizeDensity(Density));

        await _config.SaveAsync("SELNOTO-shell-layout", prefs).ConfigureAwait(true);
    }

    /// <summary>
    /// Applies settings coming from the Settings page without going through the persistence layer.
    /// The page calls this and we own the storage; the page itself just signals user intent.
    /// </summary>
    public void ApplyLayoutSettings(bool collapsed, double width, bool restore, int startup, string theme,
        string? density = null)
    {
        // Nothing is persisted here; the values reach storage only when SaveLayoutAsync runs.
        // SelectedModuleIndex is left as it is, a null or blank density keeps the current one, and
        // a blank theme keeps the current theme.
        NavigationCollapsed = collapsed;
        NavigationWidth = ClampNavigationWidth(width);
        RestoreLastWorkspace = restore;
        StartupModuleIndex = NormalizeModuleIndex(startup);
        if (!string.IsNullOrWhiteSpace(density))
            Density = NormalizeDensity(density);

        if (!string.IsNullOrWhiteSpace(theme))
            _theme.SetTheme(theme);
    }

    /// <summary>
    /// The index is normalized to 0–2, and each of those values exists in WorkspaceOptions, so
    /// First always finds a match; for example, index 4 returns the first module's option.
    /// </summary>
    public WorkspaceOption GetWorkspaceOption(int index)
        => WorkspaceOptions.First(o => o.ModuleIndex == NormalizeModuleIndex(index));

    /// <summary>
    /// Every value except 0, 1 and 2 maps to 0, including the command indices 3 and 4 and negative
    /// numbers.
    /// </summary>
    public static int NormalizeModuleIndex(int i) => i switch
    {
        EnhancerModuleIndex => EnhancerModuleIndex,
        BuildCenterModuleIndex => BuildCenterModuleIndex,
        CollectionManagerModuleIndex => CollectionManagerModuleIndex,
        _ => EnhancerModuleIndex
    };

    /// <summary>
    /// Widths outside 220–320 are pinned to the nearer bound, so 400 becomes 320 and 100 becomes
    /// 220.
    /// </summary>
    public static double ClampNavigationWidth(double w) => Math.Clamp(w, 220d, 320d);

    /// <summary>
    /// The input is trimmed and lowercased before matching, so " Compact " gives "compact"; null or
    /// any unknown text gives "standard".
    /// </summary>
    public static string NormalizeDensity(string? d) => d?.Trim().ToLowerInvariant() switch
    {
        "compact" => "compact",
        "comfortable" => "comfortable",
        _ => "standard"
    };

    /// <summary>
    /// This source-generator hook keeps the displayed module name in step with the selection; any
    /// index other than 1 or 2 shows the first module's name.
    /// </summary>
    partial void OnSelectedModuleIndexChanged(int value)
    {
        CurrentModule = value switch
        {
            BuildCenterModuleIndex => "Build Center",
            CollectionManagerModuleIndex => "SELNOTO Pro Collection Manager",
            _ => "AlraRen"
        };
    }
}

/*
 * Backs an about screen by exposing fixed product and contact text, the running assembly's
 * version, and one command that checks for, downloads and launches an update through
 * UpdateService. The command runs in order: check, confirm dialog, download with progress,
 * installer launch, then application shutdown. Any exception along the way ends in a warning
 * dialog. IsCheckingForUpdates is the shared flag that disables the command while a run is in
 * progress.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlraRen.App.Services;

namespace AlraRen.App.ViewModels;

public partial class AboutViewModel : ObservableObject
{
    private readonly UpdateService _updateService;
    private bool _isCheckingForUpdates;
    private string _updateStatus = string.Empty;

    public AboutViewModel(UpdateService updateService)
    {
        _updateService = updateService;
    }

    public string ProductName => "AlraRen";
    public string Tagline => "Dedicated MQL5 EA enhancement workspace.";
    public string Version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";
    public string DeveloperName => "Alex Example";
    public string DeveloperEmail => "developer@mail.example";
    public string DeveloperEmailUrl => "https://mail.google.com/mail/?view=cm&fs=1&to=developer%40mail.example";
    public string DeveloperTelegram => "@ExampleDeveloper";
    public string DeveloperTelegramUrl => "https://t.me/ExampleDeveloper";
    public string DeveloperWhatsApp => "WhatsApp Business";
    public string DeveloperWhatsAppUrl => "https://wa.me/message/EXAMPLE000000";

    public bool IsCheckingForUpdates
    {
        get => _isCheckingForUpdates;
        private set
        {
            // SetProperty returns true only when the value actually changed, so CanExecute is
            // re-evaluated just on real transitions, which disables the button for the length of a
            // run.
            if (SetProperty(ref _isCheckingForUpdates, value))
            {
                CheckForUpdatesCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string UpdateStatus
    {
        get => _updateStatus;
        private set => SetProperty(ref _updateStatus, value);
    }

    private bool CanCheckForUpdates() => !IsCheckingForUpdates;

    /// <summary>
    /// The toolkit generates CheckForUpdatesCommand from this method, gated by CanCheckForUpdates.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCheckForUpdates))]
    private async Task CheckForUpdatesAsync()
    {
        IsCheckingForUpdates = true;
        UpdateStatus = "Checking for updates…";

        try
        {
            UpdateManifest? update = await _updateService.CheckForUpdatesAsync();
            // A null manifest means no newer version was found.
            if (update is null)
            {
                UpdateStatus = "You are running the latest version.";
                MessageBox.Show(UpdateStatus, "No Updates", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string message =
                $"A new version of {ProductName} is available.\n\n" +
                $"Current: {_updateService.CurrentVersion}\n" +
                $"New: {update.Version}\n\n" +
                "Download and run its Inno Setup installer now? The app will close. Windows may ask you to approve administrator access.";
            MessageBoxResult result = MessageBox.Show(
                message,
                "Update Available",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Choosing No or closing the dialog keeps the available version visible in the status.
            if (result != MessageBoxResult.Yes)
            {
                UpdateStatus = $"Update {update.Version} is available.";
                return;
            }

            UpdateStatus = "Downloading and verifying the installer…";
            // Progress<int> captures the UI synchronization context when it is created, so each
            // percentage callback updates the bound status on the UI thread.
            IProgress<int> progress = new Progress<int>(percent => UpdateStatus = $"Downloading installer… {percent}%");
            string installerPath = await _updateService.DownloadInstallerAsync(update, progress);
            UpdateStatus = "Installer verified. Starting Inno Setup…";
            _updateService.LaunchInstaller(installerPath, update.Sha256);
            // Shutdown follows the installer launch, matching the prompt's warning that the app
            // will close.
            Application.Current?.Shutdown();
        }
        catch (Exception ex)
        {
            // GetBaseException unwraps to the innermost exception, so the dialog shows the root
            // cause instead of a wrapper message.
            string error = ex.GetBaseException().Message;
            UpdateStatus = "Update check failed.";
            MessageBox.Show(
                "Could not check for or install updates:\n\n" + error +
                "\n\nVerify that this product's latest.json and installer are present in its public HTTPS update folder.",
                "Update Error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on every exit path, including the early returns and failures, so the command
            // becomes available again.
            IsCheckingForUpdates = false;
        }
    }
}

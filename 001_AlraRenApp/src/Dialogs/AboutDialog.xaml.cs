/*
 * Shows the About window bound to an AboutViewModel, and opens the developer's email, Telegram or
 * WhatsApp link in the system's default handler when its button is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using AlraRen.App.ViewModels;

namespace AlraRen.App.Dialogs;

/// <summary>
/// Interaction logic for AboutDialog.xaml
/// </summary>
public partial class AboutDialog : Window
{
    /// <summary>
    /// Kept beside DataContext so the click handlers can read the link properties without a cast.
    /// </summary>
    private readonly AboutViewModel _vm;

    public AboutDialog(AboutViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        _vm = viewModel;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void OpenEmail_Click(object sender, RoutedEventArgs e)
        => OpenUrl(_vm.DeveloperEmailUrl);

    private void OpenTelegram_Click(object sender, RoutedEventArgs e)
        => OpenUrl(_vm.DeveloperTelegramUrl);

    private void OpenWhatsApp_Click(object sender, RoutedEventArgs e)
        => OpenUrl(_vm.DeveloperWhatsAppUrl);

    private static void OpenUrl(string url)
    {
        // Blank links do nothing, and any failure to start the shell handler is swallowed, so a
        // click never raises an error.
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch { /* ignore */ }
    }
}

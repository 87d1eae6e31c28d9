using System.Windows;
using AlraRen.App.ViewModels;

namespace AlraRen.App.Dialogs;

/// <summary>Lists the modules and opens one, or the licence settings, through the main window's callbacks.</summary>
public partial class UserGuideDialog : Window
{
    private readonly Action<int> _openModule;
    private readonly Action _openLicense;

    public UserGuideDialog(MainWindowViewModel viewModel, Action<int> openModule, Action openLicense)
    {
        InitializeComponent();
        DataContext = viewModel;
        _openModule = openModule;
        _openLicense = openLicense;
    }

    private void OpenModule_Click(object sender, RoutedEventArgs e)
    {
        Close();
        _openModule(int.Parse((string)((FrameworkElement)sender).Tag));
    }

    private void OpenLicense_Click(object sender, RoutedEventArgs e)
    {
        Close();
        _openLicense();
    }
}

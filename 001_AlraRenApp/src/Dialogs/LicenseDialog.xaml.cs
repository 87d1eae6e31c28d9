/*
 * Shows the license window, bound to a view model built from the LicenseManager and this window.
 */
using System.Windows;
using AlraRen.App.Services;

namespace AlraRen.App.Dialogs;

public partial class LicenseDialog : Window
{
    public LicenseDialog(LicenseManager licenseManager)
    {
        InitializeComponent();
        DataContext = new LicenseDialogViewModel(licenseManager, this);
    }
}

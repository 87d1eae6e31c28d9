/*
 * Hosts the license window and binds it to a view model built over a given license manager or the
 * bootstrapper's one.
 */
using System.Windows;
using AlraRen.App.Services;

namespace AlraRen.App.Dialogs;

public partial class LicenseDialog : Window
{
    public LicenseDialog()
        : this(AppBootstrapper.GetRequired<LicenseManager>())
    {
    }

    public LicenseDialog(LicenseManager licenseManager)
    {
        InitializeComponent();
        DataContext = new LicenseDialogViewModel(licenseManager, this);
    }
}

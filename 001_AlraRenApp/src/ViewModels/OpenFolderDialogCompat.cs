/*
 * Shows a folder picker and returns the chosen folder path, or null when the dialog is cancelled.
 */
using System.Windows;

namespace AlraRen.App.ViewModels;

internal sealed class OpenFolderDialogCompat
{
    public string? ShowDialog()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose a folder for split collection files",
        };

        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}

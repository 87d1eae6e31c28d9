/*
 * Wraps the WPF Microsoft.Win32 folder, open and save dialogs as static one-call helpers. Each one
 * returns the chosen path, or null (an empty array for several files) when the user cancels. A
 * requested starting folder is applied only when it is non-blank and exists, so a stale path falls
 * back to the dialog's own default.
 */
using Microsoft.Win32;

namespace AlraRen.App.Services
{
    public static class ModernBrowseDialogs
    {
        public static string? PickFolder(string title, string? initialDirectory = null)
        {
            var dlg = new OpenFolderDialog
            {
                Title = title,
                Multiselect = false,
            };
            if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
                dlg.InitialDirectory = initialDirectory;

            // ShowDialog returns a nullable bool; both false and null count as a cancel.
            var ok = dlg.ShowDialog();
            if (ok != true) return null;
            return dlg.FolderName;
        }

        /// <summary>
        /// Pass checkFileExists as false to let the user type a name that does not exist yet. The
        /// folder part must still exist.
        /// </summary>
        public static string? PickFile(
            string title,
            string filter,
            string? initialDirectory = null,
            string? fileName = null,
            bool checkFileExists = true)
        {
            var dlg = new OpenFileDialog
            {
                Title = title,
                Filter = filter,
                Multiselect = false,
                CheckFileExists = checkFileExists,
                CheckPathExists = true,
                ValidateNames = true,
                AddExtension = true,
                DereferenceLinks = true
            };
            if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
                dlg.InitialDirectory = initialDirectory;
            // Pre-fills the name box; a blank name leaves it empty.
            if (!string.IsNullOrWhiteSpace(fileName))
                dlg.FileName = fileName;

            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }

        /// <summary>
        /// Never returns null: a cancel gives an empty array, so callers can loop over the result
        /// directly.
        /// </summary>
        public static string[] PickFiles(string title, string filter, string? initialDirectory = null)
        {
            var dlg = new OpenFileDialog
            {
                Title = title,
                Filter = filter,
                Multiselect = true,
                CheckFileExists = true,
                CheckPathExists = true,
                ValidateNames = true,
                DereferenceLinks = true
            };
            if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
                dlg.InitialDirectory = initialDirectory;

            return dlg.ShowDialog() == true ? dlg.FileNames : Array.Empty<string>();
        }

        /// <summary>
        /// Asks before overwriting an existing file and does not ask before creating a new one.
        /// </summary>
        public static string? SaveFile(
            string title,
            string filter,
            string? fileName = null,
            string? initialDirectory = null,
            string? defaultExt = null)
        {
            var dlg = new SaveFileDialog
            {
                Title = title,
                Filter = filter,
                CheckPathExists = true,
                ValidateNames = true,
                AddExtension = true,
                OverwritePrompt = true,
                CreatePrompt = false
            };
            // Combined with AddExtension, this extension is appended when the typed name has none,
            // for example "report" becoming "report.csv" when defaultExt is "csv".
            if (!string.IsNullOrWhiteSpace(defaultExt))
                dlg.DefaultExt = defaultExt;
            if (!string.IsNullOrWhiteSpace(fileName))
                dlg.FileName = fileName;
            if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
                dlg.InitialDirectory = initialDirectory;

            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }
    }
}

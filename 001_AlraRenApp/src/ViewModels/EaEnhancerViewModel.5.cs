using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlraRen.App.Services;
using Microsoft.Win32;

namespace AlraRen.App.ViewModels;

public partial class EaEnhancerViewModel : ObservableObject
{
    // Transient clipboard locks are retried a few times before giving up.
    private static async Task CopyTextAsync(string text)
    {
        // Null or empty text is skipped, so an empty copy leaves the clipboard untouched.
        if (string.IsNullOrEmpty(text))
            return;
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                System.Windows.Clipboard.SetText(text);
                return;
            }
            catch (System.Runtime.InteropServices.COMException) when (attempt < 3)
            {
                // With three attempts there are at most two 50 ms waits, about 100 ms before
                // giving up.
                await System.Threading.Tasks.Task.Delay(50);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return;
            }
        }
    }

    // Saving MQL5 source is gated on the source entitlement.
    private async Task SaveTextFileAsync(string text, string suggestedName, string filter)
    {
        // Empty output is never written, so a save cannot create a zero-length .mq5.
        if (string.IsNullOrEmpty(text))
            return;
        // Both the build's entitlement and the view-model flag must allow export; either one alone
        // being false blocks the save and explains why in the status line.
        if (!CurrentBuildEntitlement.CanExportSource || !CanExportSource)
        {
            StatusMessage = "Saving MQL5 source requires a source entitlement. This license delivers compiled EX5 only.";
            return;
        }

        // A blank suggested name falls back to "EA.mq5"; a cancelled dialog returns a blank path
        // and ends the save quietly.
        var path = ModernBrowseDialogs.SaveFile("Save MQL5", filter, string.IsNullOrWhiteSpace(suggestedName) ? "EA.mq5" : suggestedName, null, "mq5");
        if (string.IsNullOrWhiteSpace(path))
            return;

        // Write through a temp file so an interrupted write never leaves a half-written target.
        try
        {
            var payload = text;
            var target = path;
            await Task.Run(() =>
            {
                // The temp file sits beside the target so the move stays on one volume; a leftover
                // "<name>.mq5.tmp" from an earlier failed save is overwritten by WriteAllText.
                var temp = Path.Combine(Path.GetDirectoryName(target) ?? ".", Path.GetFileName(target) + ".tmp");
                File.WriteAllText(temp, payload, new System.Text.UTF8Encoding(false)); // BOM-free UTF-8.
                // Overwrite is true so saving over an existing file replaces it instead of
                // throwing; only a completed write ever reaches the target name.
                File.Move(temp, target, true);
            }).ConfigureAwait(true);
            // The count is characters of the text, not bytes on disk; non-ASCII text takes more
            // bytes in UTF-8.
            StatusMessage = $"Saved {Path.GetFileName(path)} ({text.Length:N0} chars)";
        }
        catch (Exception exception)
        {
            // Any I/O or access failure is shown in the status line rather than thrown, since this
            // runs from a UI command.
            StatusMessage = $"Save failed: {exception.Message}";
        }
    }

    /// <summary>
    /// Unlike source saves, configuration saving has no entitlement check and writes straight to
    /// the chosen path without a temp file.
    /// </summary>
    private async Task SaveConfigToFileAsync(EaEnhancerConfigFile config, string suggestedName)
    {
        var dialog = new SaveFileDialog
        {
            FileName = suggestedName,
            Filter = "JSON configuration (*.json)|*.json|All files (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            var path = dialog.FileName;
            // Serializing happens on the UI thread before the background write, so a serialization
            // error is also reported through the status line.
            var json = JsonSerializer.Serialize(config, _jsonOptions);
            await Task.Run(() => File.WriteAllText(path, json, new System.Text.UTF8Encoding(false))).ConfigureAwait(true); // BOM-free UTF-8.
            StatusMessage = $"Saved config: {Path.GetFileName(path)}";
        }
        catch (Exception exception)
        {
            StatusMessage = $"Save config failed: {exception.Message}";
        }
    }

    [ObservableProperty]
    private int selectedPanelIndex;

    /// <summary>
    /// Changing IsBusy re-evaluates whether the cancel command can run, so its button enables and
    /// disables with the operation.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelOperationCommand))]
    private bool isBusy;

    [ObservableProperty]
    private int operationProgress;

    [ObservableProperty]
    private string statusMessage = "Ready.";

    [ObservableProperty]
    private bool hasBuildDetails;

    [ObservableProperty]
    private bool isBuilding;

    /// <summary>
    /// FlowSpecBreaker EA-hedging mode. When on, there is no strategy tab/code: hedging runs on THIS tab
    /// (the EA-enhancement tab) from a manual .mq5 file, not the source editor, and the strategy UI hides.
    /// </summary>
    [ObservableProperty]
    private bool hedgeSingleMode;

    /// <summary>Filename of the most recently opened EA .mq5 (the FlowSpecBreaker input); the hedge output
    /// is derived from it as &lt;name&gt;_Hedged.mq5.</summary>
    [ObservableProperty]
    private string hedgeFileName = "No EA loaded";

    /// <summary>Full text of the EA file the user opened for hedging, verbatim from disk.
    /// Editable in the hedge source box so the user can paste an EA directly if they never
    /// opened a file. Triggers recognition on change.</summary>
    [ObservableProperty]
    private string hedgeSourceText = "// Open an EA .mq5 (the FlowSpecBreaker input) or paste its source\n// directly here, then make your hedge changes below.";

    /// <summary>File size of the open hedge source, formatted for display.</summary>
    [ObservableProperty]
    private string hedgeFileSize = "";

    /// <summary>True once a hedge source has been loaded (file or paste). Gates the guard button.</summary>
    [ObservableProperty]
    private bool hasHedgeFile;

    /// <summary>Becomes true once a guard has produced an output (file.mq5 or paste),
    /// enabling the hedge-to-EX5 compile button.</summary>
    [ObservableProperty]
    private bool hasHedgeOutput;

    /// <summary>Filename of the written hedged file ("(not yet written)" before Export).</summary>
    [ObservableProperty]
    private string hedgeOutputFileName = "(not yet written)";

    /// <summary>Full text of the last hedging output: the written &lt;name&gt;_Hedged.mq5
    /// when the source came from a file, otherwise the guarded paste result.</summary>
    [ObservableProperty]
    private string hedgeOutput = "";

    /// <summary>True once the guard has produced output worth showing in the result box.</summary>
    [ObservableProperty]
    private bool hedgeOutputVisible;

    /// <summary>Hedged output length in lines, shown next to the result box.</summary>
    [ObservableProperty]
    private string hedgeLines = "";

    /// <summary>Human summary of the last hedge: write-mask/block counts, or a compile result
    /// when the EX5 button was used.</summary>
    [ObservableProperty]
    private string hedgeChanges = "None";

    /// <summary>Per-change detail lines of the predictive apply (the hedge applicator's findings).</summary>
    [ObservableProperty]
    private ObservableCollection<string> hedgeFindings = new(["No predictive hedge edits have been applied yet."]);

    /// <summary>Append-only visible change log for the current paste: what each guard step
    /// inserted, replaced or disabled, and every later override or revert.</summary>
    [ObservableProperty]
    private ObservableCollection<string> hedgeChangeLog = ["No guard has run on this source yet."];

    /// <summary>True when the pasted/opened text carries the AlraRen hash-comment marker,
    /// i.e. it was produced by this product's hedging agent.</summary>
    [ObservableProperty]
    private bool isHedgeSourceRecognized;

    /// <summary>Plain-language recognition result shown on the hedging tab: recognized EA,
    /// possibly-changed, or not recognized.</summary>
    [ObservableProperty]
    private string hedgeRecognitionStatus = "Paste an EA's source below to check whether this product produced it.";

    [ObservableProperty]
    private bool hopt1;

    [ObservableProperty]
    private bool hopt2;

    [ObservableProperty]
    private bool hopt3;

    [ObservableProperty]
    private bool hopt4;

    [ObservableProperty]
    private bool hopt5;

    [ObservableProperty]
    private bool hopt6;

    [ObservableProperty]
    private bool hopt7;

    [ObservableProperty]
    private string bulkSuffix = "Converted";

    [ObservableProperty]
    private ObservableCollection<BulkFileItem> bulkFiles = [];

    [ObservableProperty]
    private bool hasBulkOutput;

}

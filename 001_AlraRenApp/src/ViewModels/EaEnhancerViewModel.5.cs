/*
 * Clipboard and file-saving helpers for the view model, each reporting its outcome through
 * StatusMessage. Saving MQL5 needs both entitlement flags, then a save dialog, then a background
 * write. Config saving serializes with the shared _jsonOptions and writes the JSON directly.
 */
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
        if (string.IsNullOrEmpty(text))
            return;
        // Attempts 1 and 2 wait 50 ms after a COMException, so a failing clipboard costs about 100
        // ms. Only COMException is caught.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                System.Windows.Clipboard.SetText(text);
                return;
            }
            catch (System.Runtime.InteropServices.COMException) when (attempt < 3)
            {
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
        if (string.IsNullOrEmpty(text))
            return;
        // Both flags must be true. If either is false, the method sets the message and returns
        // before any dialog opens.
        if (!CurrentBuildEntitlement.CanExportSource || !CanExportSource)
        {
            StatusMessage = "Saving MQL5 source requires a source entitlement. This license delivers compiled EX5 only.";
            return;
        }

        // A blank suggested name falls back to "EA.mq5".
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
                // The temp file sits beside the target, for example C:\x\EA.mq5.tmp, and an
                // existing target is overwritten by the move.
                var temp = Path.Combine(Path.GetDirectoryName(target) ?? ".", Path.GetFileName(target) + ".tmp");
                File.WriteAllText(temp, payload, new System.Text.UTF8Encoding(false)); // BOM-free UTF-8.
                File.Move(temp, target, true);
            }).ConfigureAwait(true);
            // Length counts UTF-16 chars, not bytes written.
            StatusMessage = $"Saved {Path.GetFileName(path)} ({text.Length:N0} chars)";
        }
        catch (Exception exception)
        {
            StatusMessage = $"Save failed: {exception.Message}";
        }
    }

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
            // Serialization runs on the calling thread and only the write is moved off it. Unlike
            // the MQL5 save, this writes straight to the target without a temp file.
            var json = JsonSerializer.Serialize(config, _jsonOptions);
            await Task.Run(() => File.WriteAllText(path, json, new System.Text.UTF8Encoding(false))).ConfigureAwait(true); // BOM-free UTF-8.
            StatusMessage = $"Saved config: {Path.GetFileName(path)}";
        }
        catch (Exception exception)
        {
            StatusMessage = $"Save config failed: {exception.Message}";
        }
    }
}

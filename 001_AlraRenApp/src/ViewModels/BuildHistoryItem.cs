/*
 * Holds one build result as an immutable record and formats its time, module, status and issue
 * counts into one summary line.
 */
namespace AlraRen.App.ViewModels;

public sealed record BuildHistoryItem(DateTime When, string Module, string Status, string OutputName, int Errors, int Warnings, bool SourceExported)
{
    public string WhenDisplay => When.ToString("HH:mm");
    /// <summary>
    /// Errors take precedence, so 2 errors and 3 warnings show only "2 err"; warnings appear only
    /// when errors are zero or below.
    /// </summary>
    public string Summary => $"{WhenDisplay}  {Module}  {Status}" + (Errors > 0 ? $"  {Errors} err" : Warnings > 0 ? $"  {Warnings} warn" : "");
}

using CommunityToolkit.Mvvm.ComponentModel;
using AlraRen.Engine.EaEnhancement;

namespace AlraRen.App.ViewModels;

/// <summary>
/// One loaded EA in the Portfolio Builder list. AssignedMagic notifies, so the list follows
/// BaseMagic when the magics are reassigned.
/// </summary>
public sealed partial class PortfolioMergeItem(string name, string content, string? strategyName, string magic, string status, bool wasHedged) : ObservableObject
{
    public string Name { get; } = name;
    public string Content { get; } = content;
    public string? StrategyName { get; } = strategyName;
    public string Magic { get; } = magic;
    public string Status { get; } = status;
    public bool WasHedged { get; } = wasHedged;

    [ObservableProperty] private int _assignedMagic;
}

/// <summary>
/// What an import prepared off the UI thread: the parsed files with their magics, the rejected
/// inputs, and whether any file fixes indicator symbols or periods.
/// </summary>
public sealed record PortfolioImportBatch(IReadOnlyList<PortfolioFile> Files, List<string> Rejected, bool HasExternalIndicatorSymbols, bool HasExternalIndicatorPeriods);

/// <summary>
/// Result of a merge run off the UI thread. Code is empty when generation was skipped.
/// </summary>
public sealed record PortfolioMergeWork(List<PortfolioFile> Files, List<string> Findings, string Code);

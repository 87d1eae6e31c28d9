/*
 * Immutable records for collection split state and its summary, each with a shared Empty default:
 * splitting disabled with no splits, and zero counts with a "0 B" size.
 */
namespace AlraRen.Engine.CollectionManager;

public sealed record SplitUiState(bool Enabled, IReadOnlyList<CollectionSplit> Splits)
{
    public static SplitUiState Empty { get; } = new(false, Array.Empty<CollectionSplit>());
}

public sealed record SplitSummary(int SplitCount, int StrategyCount, int MinPerSplit, int MaxPerSplit, string BaseName, string EstimatedSize)
{
    public static SplitSummary Empty { get; } = new(0, 0, 0, 0, string.Empty, "0 B");
}

/*
 * Plain data shapes for the collection manager: a loaded file with its strategy array and enabled
 * flag, per-indicator settings and frequency rows, an analysis result that combines those rows
 * with per-strategy duplicate flags and warnings, and labelled funnel counts.
 */
using System.Text.Json.Nodes;

namespace AlraRen.Engine.CollectionManager;

public sealed record CollectionFile(
    string FileName,
    long SizeBytes,
    JsonArray Strategies,
    bool Enabled = true,
    string? SourceKey = null);

public sealed record IndicatorConfig(bool Included = true, int MaxCount = 1);

public sealed record IndicatorFrequencyRecord(
    string Key,
    string Display,
    int Occurrences,
    int Strategies,
    int DuplicateStrategies,
    bool Included,
    int MaxCount);

public sealed class IndicatorFrequencyAnalysis
{
    public required IReadOnlyList<IndicatorFrequencyRecord> Records { get; init; }
    public required IReadOnlyList<bool> DuplicateFlags { get; init; }
    public int LoadedStrategyCount { get; set; }
    public int ActiveFileCount { get; set; }
    /// <summary>
    /// Counts the true entries, so each flagged strategy adds one.
    /// </summary>
    public int DuplicateStrategyCount => DuplicateFlags.Count(x => x);
    public int UniqueIndicatorCount => Records.Count;
    public List<string> Warnings { get; init; } = [];
}

/// <summary>Labelled count for one funnel step.</summary>
public sealed record FunnelStep(string Label, int Count);

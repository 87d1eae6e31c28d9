/*
 * Declares the data types passed around a strategy collection pipeline: a settings record whose
 * parameters all have defaults, a progress record, a result object holding the strategies as JSON
 * objects together with per-stage counters, and two records describing a split into numbered
 * ranges.
 */
using EAEnhancer.Licensing;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlraRen.Engine.CollectionManager;

/// <summary>
/// Every positional parameter has a default, so a bare new PipelineSettings() yields a MinMetric of
/// 0 and a TargetPortfolio of 0.
/// </summary>
public sealed record PipelineSettings(
    string SortMetric = "SystemQualityNumber",
    bool EnableCorrelation = true,
    bool AbsoluteCorrelation = true,
    double MaxCorrelation = 0.8,
    bool RemoveDuplicates = true,
    bool FamilyFilter = true,                 // family identity filter
    bool DuplicateIndicatorFilter = false,    // reject strategies that use the same indicator more than once
    double MinMetric = 0,
    string MinMetricType = "SystemQualityNumber",
    int TargetPortfolio = 0,
    string CorrelationSource = "Equity",
    int MaxIndicatorCount = 1);

public sealed record PipelineProgress(int StepIndex, string State, double Percent)
{
}

public sealed class PipelineResult
{
    /// <summary>
    /// The required members must be set in the object initializer, while the rejection counters
    /// fall back to 0 when omitted.
    /// </summary>
    public required List<JsonObject> Strategies { get; init; }
    public required List<FunnelStep> Funnel { get; init; }
    public required Dictionary<string, int> FileContributions { get; init; }
    public required int FilesLoaded { get; init; }
    public required int StrategyCount { get; init; }
    public int DuplicatesRemoved { get; init; }
    public int FamilyRejected { get; init; }
    public int DuplicateIndicatorRejected { get; init; }
    public int MetricRejected { get; init; }
    public int CorrelationRejected { get; init; }

    public IndicatorFrequencyAnalysis? IndicatorAnalysis { get; init; }
    public string? ValidationMessage { get; init; }
    /// <summary>
    /// When omitted, this is an empty array rather than null.
    /// </summary>
    public IReadOnlyList<JsonObject> PreFilterStrategies { get; init; } = Array.Empty<JsonObject>();
}

public sealed record SplitPlan(int Index, int Total, int Count, int Start, int End);
/// <summary>
/// Repeats SplitPlan's Index, Total, Start and End but has no Count field, since the Strategies
/// list's length supplies it.
/// </summary>
public sealed record CollectionSplit(string Name, IReadOnlyList<JsonObject> Strategies, int Index, int Total, int Start, int End);

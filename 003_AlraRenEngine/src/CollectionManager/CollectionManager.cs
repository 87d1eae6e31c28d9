/*
 * Defines an immutable settings record for sorting and filtering a collection, and a static
 * read-only table of three named presets that is built once, when the class is first used.
 */
using System;
using System.Collections.Generic;

namespace AlraRen.Engine.CollectionManager;

/// <summary>
/// As a positional record, two presets with equal field values compare equal, and variants can be
/// derived with a with-expression.
/// </summary>
public sealed record CollectionPreset(
    string SortMetric,
    bool EnableCorrelation,
    bool AbsoluteCorrelation,
    double MaxCorrelation,
    bool RemoveDuplicates,
    bool FamilyFilter,
    bool DuplicateIndicatorFilter,
    double MinSQN,
    string MinMetricType,
    int TargetPortfolio);

public static class CollectionPresets
{
    /// <summary>
    /// Keys use OrdinalIgnoreCase, so "Balanced" finds the balanced entry. A missing name throws
    /// KeyNotFoundException through the indexer, while TryGetValue returns false. Only conservative
    /// sets TargetPortfolio to a nonzero value (10), and only aggressive disables correlation.
    /// </summary>
    public static IReadOnlyDictionary<string, CollectionPreset> BuiltIn { get; } = new Dictionary<string, CollectionPreset>(StringComparer.OrdinalIgnoreCase)
    {
        ["conservative"] = new(
            SortMetric: "MaxDrawdownPercent",
            EnableCorrelation: true,
            AbsoluteCorrelation: true,
            MaxCorrelation: 0.6,
            RemoveDuplicates: true,
            FamilyFilter: true,
            DuplicateIndicatorFilter: false,
            MinSQN: 1.5,
            MinMetricType: "SystemQualityNumber",
            TargetPortfolio: 10),
        ["balanced"] = new(
            SortMetric: "SystemQualityNumber",
            EnableCorrelation: true,
            AbsoluteCorrelation: true,
            MaxCorrelation: 0.8,
            RemoveDuplicates: true,
            FamilyFilter: true,
            DuplicateIndicatorFilter: false,
            MinSQN: 0.5,
            MinMetricType: "SystemQualityNumber",
            TargetPortfolio: 0),
        ["aggressive"] = new(
            SortMetric: "AnnualizedProfit",
            EnableCorrelation: false,
            AbsoluteCorrelation: true,
            MaxCorrelation: 0.9,
            RemoveDuplicates: true,
            FamilyFilter: false,
            DuplicateIndicatorFilter: false,
            MinSQN: 0.0,
            MinMetricType: "SystemQualityNumber",
            TargetPortfolio: 0)
    };
}

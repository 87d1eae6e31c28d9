/*
 * Gathers the strategy JSON objects, table rows, equity series, summary, funnel bars, heatmap
 * rows, splits and split summary into a single immutable result.
 */
using System.Text.Json.Nodes;

namespace AlraRen.Engine.CollectionManager;

public sealed record PipelineProjection(
    IReadOnlyList<JsonObject> TableStrategies,
    IReadOnlyList<StrategyTableRow> TableRows,
    IReadOnlyList<EquitySeries> EquitySeries,
    PortfolioSummary Summary,
    IReadOnlyList<FunnelBar> Funnel,
    IReadOnlyList<HeatmapRow> Heatmap,
    IReadOnlyList<CollectionSplit> Splits,
    SplitSummary SplitSummary);

/*
 * Immutable record of an index, a family label and a read-only list of correlation values.
 */
namespace AlraRen.Engine.CollectionManager;

public sealed record HeatmapRow(int Index, string Family, IReadOnlyList<double> Correlations);

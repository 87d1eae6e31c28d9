namespace AlraRen.Engine.EaEnhancement;

// Grupo de parámetros de un indicador, agrupados por período.
public sealed record IndicatorPeriodGroup(string Period, IReadOnlyList<int> Slots);

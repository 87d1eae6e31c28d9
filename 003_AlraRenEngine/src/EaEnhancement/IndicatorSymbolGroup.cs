namespace AlraRen.Engine.EaEnhancement;

// Grupo de parámetros de un indicador, agrupados por símbolo.
public sealed record IndicatorSymbolGroup(string Symbol, IReadOnlyList<int> Slots);

namespace AlraRen.Engine.EaEnhancement;

// Resultado del análisis de un EA protegido: número mágico y nombre de
// estrategia. Valid=false con error descriptivo si no se pudieron detectar
// valores concluyentes.
public sealed record EaAnalysis(int? Magic, string? StrategyName, bool Valid, string? Error);

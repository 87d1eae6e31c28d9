namespace AlraRen.Engine.EaEnhancement;

// Descriptor de un parámetro input de una estrategia. VarName es el nombre
// real del input en el EA; PrefixedName es el nombre con el prefijo
// de renombrado.
public sealed record StrategyInputDescriptor(
	string VarName,
	string PrefixedName,
	string Type,
	string DefaultValue,
	string Comment,
	bool IsHeader);

namespace AlraRen.Engine.EaEnhancement;

// Resultado contractual de la fase EA.
public sealed record EnhancementChange(string Tag, string Text);

public sealed record EnhancementResult(string Code, IReadOnlyList<EnhancementChange> Changes, bool? ChangedOverride = null)
{
	// Código protegido = código transformado.
	public string ProtectedCode => Code;

	/// <summary>
	/// An explicit override wins even when it contradicts the change list, e.g. false with three
	/// changes still reports unchanged.
	/// </summary>
	public bool Changed => ChangedOverride ?? (Changes.Count > 0);
}

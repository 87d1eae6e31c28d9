/*
 * Immutable record holding a code string, its target, a changed flag and diagnostics.
 */
namespace AlraRen.Engine.EaEnhancement;

public sealed record MultiTimeframeEmissionResult(
    string Code,
    MultiSymbolTarget Target,
    bool Changed,
    IReadOnlyList<string> Diagnostics);

/*
 * Outcome for one logical symbol; Reason explains failures and kept duplicates.
 */
namespace AlraRen.Engine.EaEnhancement;

public sealed record SymbolResolution(
    string LogicalSymbol,
    string? ResolvedSymbol,
    bool IsResolved,
    string? Reason);

/*
 * Immutable record of a label, a count and a fraction.
 */
namespace AlraRen.Engine.CollectionManager;

public sealed record FunnelBar(string Label, int Count, double Fraction);

/*
 * Defines trial states and an immutable record pairing a state with days and minutes left, a
 * compilation count against its cap, and an optional expiry.
 */
using System;

namespace EAEnhancer.Licensing;

public enum TrialStatus
{
    Active,
    Expired,
    TamperDetected
}

public sealed record TrialResult(
    TrialStatus Status,
    int DaysRemaining,
    int SuccessfulCompilations = 0,
    int MaxSuccessfulCompilations = 20,
    DateTimeOffset? ExpiresUtc = null,
    int MinutesRemaining = 0)
{
    public TrialStatus Status { get; init; } = Status;
    public int DaysRemaining { get; init; } = DaysRemaining;

    public int SuccessfulCompilations { get; init; } = SuccessfulCompilations;
    /// <summary>
    /// The cap defaults to 20 when the constructor call omits it.
    /// </summary>
    public int MaxSuccessfulCompilations { get; init; } = MaxSuccessfulCompilations;

    public DateTimeOffset? ExpiresUtc { get; init; } = ExpiresUtc;

    public int MinutesRemaining { get; init; } = MinutesRemaining;
}

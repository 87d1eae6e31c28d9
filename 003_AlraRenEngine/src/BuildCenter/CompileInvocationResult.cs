namespace AlraRen.Engine.BuildCenter;

/// <summary>
/// Outcome of a single MetaEditor compiler invocation.
/// </summary>
public sealed record CompileInvocationResult(
    bool ProcessStarted,
    bool ProcessExited,
    bool TimedOut,
    bool Cancelled,
    int? ExitCode,
    string? CommandLine,
    string? LogPath,
    string? Error,
    string? EffectiveMq5Path = null);

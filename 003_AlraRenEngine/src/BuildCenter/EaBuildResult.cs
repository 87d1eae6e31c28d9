/*
 * Describes the outcome of an EA build. The result record holds the status, output location, error
 * and warning counts, diagnostics, source-export state and entitlement details. The two factory
 * methods build blocked and failed outcomes, which leave the output name and path empty.
 */
namespace AlraRen.Engine.BuildCenter;

/// <summary>
/// Only Severity and Message are required; the line, code, file and column stay null when a
/// compiler message does not carry them.
/// </summary>
public sealed record BuildDiagnostic(
    string Severity,
    string Message,
    int? Line = null,
    string? Code = null,
    string? File = null,
    int? Column = null);

public sealed record EaBuildResult(
    BuildStatus Status,
    string OutputFileName,
    string OutputPath,
    int ErrorCount,
    int WarningCount,
    TimeSpan Duration,
    IReadOnlyList<BuildDiagnostic> Diagnostics,
    bool SourceExported,
    string? SourceExportPath,
    string Message,
    int? BuildsRemainingAfter = null,
    LicenseTier? Tier = null,
    // Raw compiler output.
    string CompilerOutput = "")
{
    /// <summary>
    /// No compilation ran, so the counts and duration are zero and there are no diagnostics; the
    /// builds remaining and the tier come from the entitlement, or are null without one.
    /// </summary>
    public static EaBuildResult Blocked(string message, BuildEntitlement? ent = null) =>
        new(
            BuildStatus.Blocked,
            string.Empty,
            string.Empty,
            0,
            0,
            TimeSpan.Zero,
            Array.Empty<BuildDiagnostic>(),
            false,
            null,
            message,
            ent?.CompilationsRemaining,
            ent?.Tier);

    /// <summary>
    /// Keeps the caller's counts, duration, diagnostics and raw compiler output, but reports no
    /// output file and no exported source.
    /// </summary>
    public static EaBuildResult Failed(
        string message,
        IReadOnlyList<BuildDiagnostic> diagnostics,
        TimeSpan duration,
        int errors,
        int warnings,
        BuildEntitlement? ent = null,
        string compilerOutput = "") =>
        new(
            BuildStatus.Failed,
            string.Empty,
            string.Empty,
            errors,
            warnings,
            duration,
            diagnostics,
            false,
            null,
            message,
            ent?.CompilationsRemaining,
            ent?.Tier,
            compilerOutput);
}

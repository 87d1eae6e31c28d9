using EAEnhancer.Licensing;

namespace AlraRen.Engine.BuildCenter;

/// <summary>Resolves build entitlements and license tiers.</summary>
public interface IEntitlementService
{
    /// <summary>
    /// compilationsUsed is the count already spent, and trialLimitOverride, when set, takes the
    /// place of the default trial limit.
    /// </summary>
    BuildEntitlement Resolve(LicenseValidationResult? license, int compilationsUsed = 0, int? trialLimitOverride = null);
    LicenseTier ResolveTier(LicenseValidationResult license);
}

/// <summary>
/// Persists MetaEditor64 / MQL5 data paths across sessions.
/// </summary>
public interface IBuildPathSettingsStore
{
    /// <summary>
    /// Storage key under which the path settings are persisted through the name-keyed config store.
    /// </summary>
    const string Key = "build-path-settings";

    Task<BuildPathSettings> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(BuildPathSettings settings, CancellationToken cancellationToken = default);
}

/// <summary>Locates MetaEditor64.exe on the current machine.</summary>
public interface IMetaEditorResolver
{
    /// <summary>
    /// Probes auto-discovery paths plus optional user overrides from <see cref="IBuildPathSettingsStore"/>.
    /// </summary>
    BuildEnvironmentStatus Probe(BuildPathSettings? settings = null);

    /// <summary>Returns the first readable MetaEditor64.exe, or null if not found.</summary>
    string? FindMetaEditor64(string? preferredPath = null);

    /// <summary>Returns the MQL5 data folder next to MetaEditor64 (or user override), or null if not found.</summary>
    string? ResolveMql5Root(string metaEditorPath, string? preferredRoot = null);
}

/// <summary>Runs MetaEditor64 headless compiles with a wall-clock timeout.</summary>
public interface IMetaEditorCompilationService
{
    /// <summary>
    /// Paths are passed on MetaEditor's command line, and the timeout is wall-clock time, after
    /// which the process tree is killed.
    /// </summary>
    Task<CompileInvocationResult> CompileAsync(
        string metaEditorPath,
        string mq5Path,
        string logPath,
        string mql5IncludeRoot,
        TimeSpan timeout,
        CancellationToken ct = default);
}


/// <summary>Manages ACL-locked compile workspace directories and cleanup.</summary>
public interface ISecureWorkspaceManager
{
    /// <summary>
    /// Parent folder that holds one subfolder per compile job, and the place the orphan sweep
    /// scans.
    /// </summary>
    string WorkspaceRoot { get; }

    /// <summary>
    /// Each call makes a new uniquely named job folder, and the caller disposes the returned
    /// workspace to wipe it.
    /// </summary>
    Task<CompileWorkspace> CreateAsync(CancellationToken ct = default);

    /// <summary>Sweeps orphaned workspaces older than <paramref name="olderThan"/>.</summary>
    Task SweepOrphansAsync(TimeSpan olderThan, CancellationToken ct = default);
}

/// <summary>Local use-count / reservation primitive for self-compile quotas.</summary>
public interface ICompilationQuotaService
{
    /// <summary>
    /// The same key must be passed to reserve, commit and release so that the counts stay
    /// consistent.
    /// </summary>
    int GetUsedCount(string licenseKeyOrMachine);

    /// <summary>Returns a reservation id, or null when the quota is exhausted.</summary>
    Task<string?> TryReserveAsync(
        string licenseKeyOrMachine,
        BuildEntitlement entitlement,
        CancellationToken ct = default);

    /// <summary>
    /// Commit turns the reservation into a used compile, and should be called only after a compile
    /// actually ran.
    /// </summary>
    Task CommitAsync(string reservationId, string licenseKeyOrMachine, CancellationToken ct = default);

    /// <summary>
    /// Release returns the reserved slot when the build never used it, for example when it was
    /// blocked, cancelled or failed before compiling.
    /// </summary>
    Task ReleaseAsync(string reservationId, string licenseKeyOrMachine, CancellationToken ct = default);
}

/// <summary>Orchestrates EA builds: entitlement → workspace → compile.</summary>
public interface IEaBuildService
{
    /// <summary>Resolves the build entitlement for the given license.</summary>
    BuildEntitlement GetEntitlement(LicenseValidationResult license, string? licenseKey = null);

    /// <summary>Verifies MetaEditor64 + MQL5 roots before compile.</summary>
    Task<BuildEnvironmentStatus> ProbeEnvironmentAsync(CancellationToken ct = default);

    /// <summary>
    /// Removes leftover job folders, such as those from a crash, that a normal dispose never
    /// cleaned.
    /// </summary>
    Task SweepWorkspacesAsync(CancellationToken ct = default);

    /// <summary>
    /// Progress receives human-readable step messages, and the result carries the status rather
    /// than throwing for build failures.
    /// </summary>
    Task<EaBuildResult> BuildAsync(
        EaBuildRequest request,
        LicenseValidationResult license,
        string? licenseKey = null,
        IProgress<string>? progress = null,
        CancellationToken ct = default);
}

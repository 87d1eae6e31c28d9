using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EAEnhancer.Licensing;

namespace AlraRen.Engine.BuildCenter;

/// <summary>
/// End-to-end local build orchestration (API-free): resolve metadata, enforce the build quota,
/// isolate a workspace, stage resources with path-traversal protection, compile with MetaEditor
/// (serialized per install), and publish the EX5 deterministically. Publish failures after a
/// valid compile surface as a cleanly non-destructive <see cref="BuildStatus.SucceededWithWarnings"/>.
/// </summary>
public sealed class BuildOrchestrator(
    ICompilationQuotaService quota,
    IEntitlementService? entitlements = null,
    ISecureWorkspaceManager? workspaces = null,
    IMetaEditorResolver? metaEditor = null,
    IMetaEditorCompilationService? compiler = null,
    string? defaultOutputRoot = null,
    IBuildPathSettingsStore? buildPaths = null)
    : IEaBuildService
{
    /// <summary>
    /// Size caps for a build. Source is capped at 4 * 1024 * 1024 = 4,194,304 UTF-8 bytes.
    /// Resources and dependencies are each capped at 32 * 1024 * 1024 = 33,554,432 bytes in
    /// aggregate. An EX5 smaller than 64 bytes is never published.
    /// </summary>
    public const long MinimumEx5Bytes = 64L;
    public const long MaximumSourceBytes = 4L * 1024 * 1024;
    public const int MaximumResourceCount = 128;
    public const long MaximumResourceBytes = 32L * 1024 * 1024;
    public const int MaximumDependencyCount = 128;
    public const long MaximumDependencyBytes = 32L * 1024 * 1024;

    /// <summary>
    /// Process-wide build gate: prevents multiple overlapping builds from racing the shared
    /// MQL5\Profiles\Templates scratch artifact and terminal staging area.
    /// </summary>
    private static int _activeBuilds;

    private readonly IEntitlementService _entitlements = entitlements ?? new EntitlementService();
    private readonly ICompilationQuotaService _quota = quota ?? throw new ArgumentNullException(nameof(quota));
    private readonly ISecureWorkspaceManager _workspaces = workspaces ?? new SecureWorkspaceManager();
    private readonly IMetaEditorResolver _metaEditor = metaEditor ?? new MetaEditorResolver();
    private readonly IMetaEditorCompilationService _compiler = compiler ?? new MetaEditorCompilationService();
    private readonly IBuildPathSettingsStore? _buildPaths = buildPaths;
    private readonly string _defaultOutputRoot = defaultOutputRoot ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "AlraRen", "Builds");

    /// <summary>
    /// Any I/O failure while inspecting the file counts as "not publishable" rather than failing
    /// the build.
    /// </summary>
    private static bool IsPublishableEx5(string path, DateTime buildStartUtc)
    {
        try
        {
            if (!File.Exists(path)) return false;
            var info = new FileInfo(path);
            if (info.Length < MinimumEx5Bytes) return false;
            // The compiled EX5 must be newer than the build start (5s slack for fs timestamp jitter).
            if (info.LastWriteTimeUtc < buildStartUtc.AddSeconds(-5)) return false;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Compares only the file-name stem, using whatever comparer the set was built with
    /// (case-insensitive at the call site).
    /// </summary>
    private static bool ReferencesMqsTo(string path, HashSet<string> nameStems)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        return nameStems.Contains(stem);
    }

    /// <summary>
    /// Keep in step with the "3-minute" wording in the timeout message of BuildAsync.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(3);

    public BuildEntitlement GetEntitlement(LicenseValidationResult? license, string? licenseKey = null)
    {
        // Builds without a license share the single quota bucket keyed "local".
        var key = licenseKey ?? license?.LicenseKey ?? "local";
        var used = _quota.GetUsedCount(key);
        return _entitlements.Resolve(license, used);
    }

    public async Task<BuildEnvironmentStatus> ProbeEnvironmentAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var paths = _buildPaths is null
            ? new BuildPathSettings("", "", "", "", false)
            : await _buildPaths.LoadAsync(ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        return _metaEditor.Probe(paths);
    }

    /// <summary>
    /// Only workspaces older than six hours are swept, so a build still in flight is not removed.
    /// </summary>
    public Task SweepWorkspacesAsync(CancellationToken ct = default) =>
        _workspaces.SweepOrphansAsync(TimeSpan.FromHours(6), ct);

    public async Task<EaBuildResult> BuildAsync(
        EaBuildRequest request,
        LicenseValidationResult? license,
        string? licenseKey = null,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // Process-wide single-flight gate: refuse an overlapping build before allocating any
        // workspace or touching the shared MetaEditor Templates scratch/publish paths.
        var gate = TryAcquireActiveBuildLease();
        // A refused overlap returns before any quota, workspace or file is touched.
        if (gate is null)
        {
            return EaBuildResult.Blocked(
                "Another build is already in progress; wait for it to finish before starting another.") with
            {
                Status = BuildStatus.Cancelled,
                Diagnostics = new[] { new BuildDiagnostic("Warning", "A build is already running.", null, "BUILD_ALREADY_RUNNING") }
            };
        }
        // Disposing this lease releases the gate on every exit path, including exceptions and
        // early returns.
        using var activeLease = gate;

        var buildStartUtc = DateTime.UtcNow;
        var requestLicenseKey = licenseKey ?? license?.LicenseKey ?? "local";
        var entitlement = GetEntitlement(license, requestLicenseKey);
        EaBuildResult Fail(string message, IReadOnlyList<BuildDiagnostic>? diags = null, string output = "") =>
            EaBuildResult.Failed(message, diags ?? [], DateTime.UtcNow - buildStartUtc,
                diags?.Count(d => d.Severity == "Error") ?? 0, diags?.Count(d => d.Severity == "Warning") ?? 0, entitlement, output);
        // A valid license whose entitlement grants no compile is blocked here.
        if (license?.Status == LicenseStatus.Active && !entitlement.CanCompile)
        {
            return EaBuildResult.Blocked(
                "Public entitlement artifact is fail-closed and includes no feature set for local builds.",
                entitlement) with
            {
                Diagnostics = new[] { new BuildDiagnostic("Error", "Entitlement artifact is missing or invalid.", null, "ENTITLEMENT_REQUIRED") }
            };
        }

        BuildPathSettings paths;
        if (_buildPaths is null)
        {
            paths = new BuildPathSettings("", "", "", "", false);
        }
        else
        {
            paths = await _buildPaths.LoadAsync(ct).ConfigureAwait(false);
        }
        ct.ThrowIfCancellationRequested();
        // The effective compiler/runtime roots: the explicit paths.json override, else the
        // per-process MQL5_DATA_PATH/MT5_INSTALL_PATH environment variables.
        var effectiveRoots = paths.SelectEffectiveRoots(
            Environment.GetEnvironmentVariable("MQL5_DATA_PATH"),
            Environment.GetEnvironmentVariable("MT5_INSTALL_PATH"));
        // Probing happens before the quota is reserved, so a missing MetaEditor or MQL5 root costs
        // no build.
        var env = _metaEditor.Probe(paths);
        if (!env.MetaEditorFound) return EaBuildResult.Blocked(env.Message ?? "MetaEditor64.exe not found.", entitlement);
        if (!env.Mql5RootFound) return EaBuildResult.Blocked(env.Message ?? "MQL5 root not found.", entitlement);
        ct.ThrowIfCancellationRequested();

        // Reject the build before allocating a workspace/reserving quota when Direct DLL
        // Debugging is required for this EA and the effective roots cannot support safe
        // artifact handling (both explicit roots and the runtime install must exist).
        if (request.RequiresDiagnosticArtifacts() &&
            (string.IsNullOrWhiteSpace(effectiveRoots.Mql5Root) ||
             string.IsNullOrWhiteSpace(effectiveRoots.Mt5InstallPath)))
        {
            return Fail(
                "Direct DLL Debugging requires explicit MQL5 and MT5 paths in the artifact; compatibility terminal staging is rejected.",
                new[] { new BuildDiagnostic("Error",
                    "Artifact-only Direct DLL Debugging requires explicit MQL5 and MT5 roots; compatibility terminal staging is rejected.",
                    null, "DIRECT_DLL_DEBUG_ARTIFACT_REQUIRES_EXPLICIT_ROOTS") });
        }

        // Reserve the build quota only once every early (non-quota-consuming) guard above has
        // passed, so a build blocked by environment or artifact-safety checks allocates no
        // workspace and burns no monthly build.
        string reservation;
        try
        {
            // The quota service gives null once the limit is reached, and that null is turned into
            // an exception. Quota failures that surface as InvalidOperationException become Blocked
            // instead of Failed.
            reservation = await _quota.TryReserveAsync(requestLicenseKey, entitlement, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException(entitlement.CanCompile
                    ? $"Build quota of {entitlement.CompilationLimit} reached. Upgrade for a higher limit."
                    : entitlement.Message);
        }
        catch (InvalidOperationException ex)
        {
            return EaBuildResult.Blocked(ex.Message, entitlement);
        }

        // The reservation is released when the method exits unless it was committed.
        var committed = false;
        string? scratchEa = null;
        try
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report("Preparing isolated secure workspace…");
            // Disposing the workspace wipes the staged source and the log.
            await using var ws = await _workspaces.CreateAsync(ct).ConfigureAwait(false);

            progress?.Report(
                $"Staging {request.Artifact.Resources.Count} resource(s) " +
                $"(plus {request.Artifact.SplitParts.Count} MQH/MQS split part(s))…");
            // Stage every resource with strict path-traversal protection (MT5 resolves
            // FileOpen by its exact relative path).
            if (request.Artifact.Resources.Count > MaximumResourceCount)
            {
                throw new InvalidOperationException($"Build contains {request.Artifact.Resources.Count} resources; the maximum is {MaximumResourceCount}.");
            }
            // Check the aggregate cap BEFORE staging anything: otherwise we'd commit to disk
            // and then kill the build after the staging bytes crossed the ceiling.
            var totalResourceBytes = request.Artifact.Resources.Sum(r => (long)(r.Content?.Length ?? 0));
            if (totalResourceBytes > MaximumResourceBytes)
            {
                throw new InvalidOperationException(
                    $"Build resources exceed the {MaximumResourceBytes:N0}-byte aggregate limit.");
            }

            foreach (var resource in request.Artifact.Resources)
            {
                ct.ThrowIfCancellationRequested();
                var stagedPath = ResolveSafeRelativePath(ws.RootPath, resource.RelativePath);
                // The path is validated before the null-content skip. A traversing path is
                // therefore rejected even when the resource carries no bytes.
                if (resource.Content is null) continue;
                if (resource.Content.Length > MaximumResourceBytes) throw new InvalidOperationException("A resource exceeds the per-file size limit.");
                var directory = Path.GetDirectoryName(stagedPath)!;
                Directory.CreateDirectory(directory);
                await File.WriteAllBytesAsync(stagedPath, resource.Content, ct).ConfigureAwait(false);
            }

            // Stage external source dependencies (MQH includes + binary libraries) inside the
            // isolated workspace root, where the generated .mq5 resolves them relatively.
            if (request.Artifact.Dependencies.Count > MaximumDependencyCount)
            {
                throw new InvalidOperationException($"Build contains {request.Artifact.Dependencies.Count} dependencies; the maximum is {MaximumDependencyCount}.");
            }
            // Validate the entire dependency set against the aggregate cap BEFORE staging
            // anything: otherwise a later oversized dependency is only rejected after
            // earlier, smaller ones already crossed the ceiling and were written to disk.
            {
                long aggregate = 0;
                foreach (var dependency in request.Artifact.Dependencies)
                {
                    // Dependencies whose source file does not exist add nothing to the total and
                    // are skipped again during staging.
                    if (File.Exists(dependency.AbsoluteSourcePath))
                    {
                        aggregate += new FileInfo(dependency.AbsoluteSourcePath).Length;
                        if (aggregate > MaximumDependencyBytes) throw new InvalidOperationException($"Build dependencies exceed the {MaximumDependencyBytes:N0}-byte aggregate limit.");
                    }
                }
            }
            foreach (var dep in request.Artifact.Dependencies)
            {
                ct.ThrowIfCancellationRequested();
                var stagedPath = ResolveSafeRelativePath(ws.RootPath, dep.RelativePath);
                // Missing sources are skipped silently; the compiler reports any include it cannot
                // find.
                if (!File.Exists(dep.AbsoluteSourcePath)) continue;
                var directory = Path.GetDirectoryName(stagedPath)!;
                Directory.CreateDirectory(directory);
                // Overwrite lets a later dependency with the same relative path replace an earlier
                // one.
                File.Copy(dep.AbsoluteSourcePath, stagedPath, overwrite: true);
            }

            if (request.Artifact.SplitParts.Count > MaximumResourceCount)
            {
                throw new InvalidOperationException($"Build contains {request.Artifact.SplitParts.Count} split parts; the maximum is {MaximumResourceCount}.");
            }
            foreach (var part in request.Artifact.SplitParts)
            {
                ct.ThrowIfCancellationRequested();
                var stagedPath = ResolveSafeRelativePath(ws.RootPath, part.RelativePath);
                var text = ArtifactTextNormalizer.NormalizeForWrite(part.Text, part.Encoding);
                // The limit is measured in UTF-8 bytes of the normalized text, even though the
                // file is written in the part's own encoding.
                if (Encoding.UTF8.GetByteCount(text) > MaximumResourceBytes) throw new InvalidOperationException("A split part exceeds the per-file size limit.");
                var directory = Path.GetDirectoryName(stagedPath)!;
                Directory.CreateDirectory(directory);
                await File.WriteAllTextAsync(stagedPath, text, part.Encoding, ct).ConfigureAwait(false);
            }

            ct.ThrowIfCancellationRequested();
            // Runs the same caps again over the whole artifact, including the source size, which
            // is not checked earlier.
            ValidateArtifact(request.Artifact);
            // The wrapper and every split part/resource/dependency now live inside the
            // per-invocation workspace. When Direct DLL Debugging declares staging is
            // required, fail staging instead of degrading without the diagnostics the EA
            // declared it needs.
            if (request.RequiresDiagnosticArtifacts() &&
                env.WorkspaceRoot is not null &&
                Path.GetFullPath(ws.RootPath).StartsWith(Path.GetFullPath(env.WorkspaceRoot), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Direct DLL Debugging selected an artifact-only build, but the staging directory resolves inside the compile-owned workspace.");
            }
            // A GUID-based name keeps each invocation's scratch EA and its EX5 distinct, so a
            // stale output cannot be mistaken for this build's.
            var scratchEaName = "__scratch_" + Guid.NewGuid().ToString("N");
            scratchEa = Path.Combine(ws.RootPath, scratchEaName + ".mq5");
            await File.WriteAllTextAsync(scratchEa, request.Artifact.SourceText, ct).ConfigureAwait(false);

            // MQL5/Compile_EAEnhancer: a first-party, MT5-served scratch directory.
            // An EA located under <data>/MQL5/Profiles/Templates makes MetaEditor treat its
            // own parent folder as include root. Keeping the EA and its wrapper under
            // MQL5/Compile_EAEnhancer makes the only include root that tree's own MQL5
            // directory, where the fresh staged copy of SelnotoSafety.mqh lives.
            progress?.Report("Invoking MetaEditor compiler…");
            var report = await _compiler.CompileAsync(env.MetaEditorPath!, scratchEa,
                Path.Combine(ws.LogsDir, scratchEaName + ".log"), env.Mql5RootPath ?? "",
                request.CompileTimeout ?? DefaultTimeout, ct).ConfigureAwait(false);

            // Cleared so the outer finally leaves the scratch EA to the workspace dispose.
            scratchEa = null;

            if (report.TimedOut)
            {
                return Fail("MetaEditor exceeded the 3-minute compile deadline and was terminated.");
            }

            var log = CompileLogParser.Parse(report.LogPath);
            var diagnostics = new List<BuildDiagnostic>(log.Diagnostics);
            // A compiler-confirmed clean pass (real 0/0 summary) is authoritative: an icon
            // diagnostic is treated as non-fatal context, because the compiled binary
            // references the resource through the generator's wrapper.
            if (log.IsCleanPassConfirmed)
            {
                // Only the first diagnostic mentioning "icon" is downgraded, and only after a
                // confirmed clean pass. Any others keep their severity.
                var icon = diagnostics.FirstOrDefault(d => d.Message.Contains("icon", StringComparison.OrdinalIgnoreCase));
                if (icon is not null)
                {
                    diagnostics.Remove(icon);
                    diagnostics.Add(icon with { Severity = "Warning" });
                }
            }

            // Resolve and pre-validate the staging directory: a hostile or unusable staging
            // directory (rooted outside the build root, symlink loop, missing terminal
            // resource folder) must reject the build.
            var staging = report.EffectiveMq5Path is null
                ? null
                : Path.GetDirectoryName(report.EffectiveMq5Path);
            // Staging must sit under the probed workspace root; the comparison is a
            // case-insensitive prefix on full paths.
            var stagingAllowed = Path.GetFullPath(env.WorkspaceRoot!);
            if (staging is not null)
            {
                var stagingFull = Path.GetFullPath(staging);
                if (!stagingFull.StartsWith(stagingAllowed, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "MetaEditor reported a staging directory outside the build root; rejecting unsafe artifact placement.");
                }
                // Walk every directory component of the staging path (not just the final
                // component) and reject any reparse/symlink/junction encounter.
                StagingSafety.ThrowIfUnsafeStagingDirectory(staging, stagingAllowed);
                // This applies only when staging is strictly deeper than the root (longer by at
                // least one separator plus a character) and carries no unique-origin prefix.
                if (staging.Length > stagingAllowed.Length + 1 && !staging.Contains(UniqueOriginName.Prefix))
                {
                    // Within the allowed root, only accept a platform-generated terminal
                    // staging area. Direct DLL Debugging additionally rejects the
                    // agent-profile fallback: an imported EX5 must already live in a real
                    // terminal runtime.
                    if (request.RequiresDiagnosticArtifacts() &&
                        !IsPublishableEx5(report.EffectiveMq5Path ?? "", buildStartUtc))
                    {
                        throw new InvalidOperationException(
                            "Direct DLL Debugging requires an already-live imported EX5; refusing an unsafe agent-profile fallback.");
                    }
                }
            }

            // Resolve the compiled EX5. Prefer the file MetaEditor actually compiled
            // (reported by the log); fall back to the scratch path.
            var ex5Source = report.EffectiveMq5Path is null
                ? null
                : Path.ChangeExtension(report.EffectiveMq5Path, ".ex5");
            // Order of preference: the reported compiled file first, then the current scratch
            // folder, then the legacy one. The first candidate passing the size and freshness
            // checks wins.
            if (ex5Source is null || !IsPublishableEx5(ex5Source, buildStartUtc))
            {
                // Fall back to the scratch path under the build root — scan both the
                // historical Templates scratch folder and the Compile_EAEnhancer folder.
                if (scratchEaName != null && effectiveRoots.Mql5Root is { } rootPath)
                {
                    foreach (var relocated in new[] { MetaEditorResolver.CompileScratchRelativeDir, MetaEditorResolver.LegacyCompileScratchRelativeDir })
                    {
                        var candidate = Path.Combine(rootPath, relocated, scratchEaName + ".ex5");
                        if (IsPublishableEx5(candidate, buildStartUtc))
                        {
                            ex5Source = candidate;
                            break;
                        }
                    }
                }
            }

            // The fallback can still leave ex5Source null or stale, so existence is checked again
            // before naming a cause.
            if (ex5Source is null || !File.Exists(ex5Source))
            {
                return Fail(
                    log.IsCleanPassConfirmed
                        ? "MetaEditor reported a clean compilation pass, but no EA output artifact (.ex5) could be located."
                        : "MetaEditor did not produce a compiled EA output artifact (.ex5).",
                    diagnostics, log.Text);
            }

            // MetaEditor's include mirror can emit a secondary EX5 next to the real target.
            // Reject that secondary artifact regardless of which EX5 won resolution: the
            // authoritative product must be the EA being built.
            if (ex5Source is not null)
            {
                // Case-insensitive, so a stem differing only in case still matches.
                var stems = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    { request.Artifact.SuggestedOutputName };
                foreach (var part in request.Artifact.SplitParts)
                {
                    stems.Add(Path.GetFileNameWithoutExtension(part.RelativePath));
                }
                foreach (var resource in request.Artifact.Resources)
                {
                    stems.Add(Path.GetFileNameWithoutExtension(resource.RelativePath));
                }
                if (ReferencesMqsTo(ex5Source, stems))
                {
                    diagnostics.Add(new BuildDiagnostic("Warning",
                        "Resolved EX5 appears to be a secondary MQS compile (script/helper), refusing to publish. The MQL5 Include mirror likely redirected the import scan to the wrong compile; fall back to standard build output.",
                        null, "BUILD_SECONDARY_EX5_REFUSE"));
                    ex5Source = null;
                }
            }

            // Reached only when the stem check above refused the artifact.
            if (ex5Source is null)
            {
                return Fail("Compiled EA output was rejected (empty, mismatched, or secondary MQS artifact).",
                    diagnostics, log.Text);
            }
            // Direct DLL Debugging: the EA declared it cannot safely import DLLs unless the
            // imported EX5 already lives in a real MT5 terminal runtime
            // (.../<hash>/MQL5/Experts/...). Surface a stop-the-build error rather than a
            // green result when the EA cannot be DLL-safe.
            var blocksDirectDll = request.RequiresDiagnosticArtifacts() && (
                // A failed/refused compile never emits an artifact at all.
                ex5Source is null ||
                // Known, unusable staging directory (rooted outside the build
                // root, reparse point/symlink, unresolvable link target).
                staging is not null && StagingSafety.IsUnsafeDirectory(staging, stagingAllowed) ||
                // Agent-profile fallback under the build root, but not a real terminal
                // resource folder.
                !ex5Source!.Contains(UniqueOriginName.Prefix) &&
                !ex5Source.Contains(@"\MQL5\Experts\", StringComparison.OrdinalIgnoreCase));
            if (blocksDirectDll)
            {
                return Fail(
                    "Direct DLL Debugging requires the compiled EX5 to live in a writable MetaTrader 5 " +
                    "terminal resource folder (<DataPath>)) with a head Experts folder " +
                    "and an MQL5/Files diagnostics folder.",
                    new[] { new BuildDiagnostic("Error",
                        "RequiresDirectDllDebugging is set but the compiled EX5 did not land in a writable terminal resource Experts folder.",
                        null, "DIRECT_DLL_DEBUG_REQUIRES_TERMINAL_BINARY") }, log.Text);
            }

            // Output path policy: prefer the configured output root, else the app-owned
            // default, and reject anything under the current-user AppData terminal profile —
            // a build must never publish into a MetaTrader profile folder.
            var requestedOut = !string.IsNullOrWhiteSpace(request.PreferredOutputDirectory) ? request.PreferredOutputDirectory!
                : !string.IsNullOrWhiteSpace(paths.Ex5OutputPath) ? paths.Ex5OutputPath
                : _defaultOutputRoot;
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The test is a case-insensitive prefix on the path string as given, not on a
            // normalized full path.
            if (!string.IsNullOrWhiteSpace(requestedOut) &&
                requestedOut.StartsWith(Path.Combine(appData, "MetaQuotes", "Terminal"),
                    StringComparison.OrdinalIgnoreCase))
            {
                return Fail(
                    "Output directory resolves under the MetaTrader profile; refusing to publish there. " +
                    "Choose an output folder under your documents or an app-owned directory.");
            }
            var outputDir = string.IsNullOrWhiteSpace(requestedOut) ? _defaultOutputRoot : requestedOut!;
            Directory.CreateDirectory(outputDir);

            // A non-colliding file name inside the output folder when the settings ask for one.
            var target = UniqueTarget(outputDir, request.Artifact.SuggestedOutputName, paths.UniqueNameOnConflict);

            // Write to a unique temp file in the same folder and atomically
            // swap it over the final .ex5. A fixed '.tmp' name lets two near-
            // simultaneous publishes clobber each other's temp while the names end
            // up swapped (EA-A lands at EA-B, and vice versa).
            var tempTarget = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // overwrite: false on both steps means an existing file at the temp or target path
                // makes publishing fail rather than be replaced.
                File.Copy(ex5Source, tempTarget, overwrite: false);
                await Task.Run(() => File.Move(tempTarget, target, overwrite: false), ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed publish after a good compile is reported as SucceededWithWarnings, and the
                // quota reservation is left uncommitted.
                try { if (File.Exists(tempTarget)) File.Delete(tempTarget); } catch { }
                return new EaBuildResult(BuildStatus.SucceededWithWarnings, "", "",
                    diagnostics.Count(d => d.Severity == "Error"), diagnostics.Count(d => d.Severity == "Warning"),
                    DateTime.UtcNow - buildStartUtc, diagnostics, false, null,
                    $"Compile succeeded but publishing failed: {ex.Message}", entitlement.CompilationsRemaining, entitlement.Tier, log.Text);
            }
            finally
            {
                try { if (File.Exists(tempTarget)) File.Delete(tempTarget); } catch { /* best-effort cleanup */ }
            }

            ct.ThrowIfCancellationRequested();
            // Count against the monthly quota only once the published .ex5 exists on disk.
            var artifactProduced = File.Exists(target);
            string quotaMessage = "";
            if (artifactProduced)
            {
                try
                {
                    await _quota.CommitAsync(reservation, requestLicenseKey, ct).ConfigureAwait(false);
                    committed = true;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during commit removes the published EX5 so no artifact exists
                    // without a counted build.
                    TryDeletePublished(target);
                    throw;
                }
            }
            else
            {
                // The reservation is released in the finally below.
                quotaMessage = " Build did not produce an artifact; quota not consumed.";
            }

            return new EaBuildResult(
                log.IsCleanPassConfirmed ? BuildStatus.Succeeded : BuildStatus.SucceededWithWarnings,
                Path.GetFileName(target),
                target,
                diagnostics.Count(d => d.Severity == "Error"),
                diagnostics.Count(d => d.Severity == "Warning"),
                DateTime.UtcNow - buildStartUtc,
                diagnostics,
                false,
                null,
                (log.IsCleanPassConfirmed
                    ? $"Build successful: {target}"
                    : $"Build completed with compiler warnings: {target}") + quotaMessage,
                entitlement.CompilationsRemaining - (committed ? 1 : 0),
                entitlement.Tier,
                log.Text);
        }
        catch (OperationCanceledException)
        {
            return EaBuildResult.Blocked("Build was canceled.", entitlement) with { Status = BuildStatus.Cancelled };
        }
        catch (Exception ex)
        {
            return Fail(ex.Message);
        }
        finally
        {
            try { if (scratchEa != null && File.Exists(scratchEa)) File.Delete(scratchEa); } catch { /* best-effort cleanup */ }
            if (!committed) await _quota.ReleaseAsync(reservation, requestLicenseKey, CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// <c>name.ex5</c> in the folder; when that exists and unique names are asked for, the first free
    /// <c>name (2).ex5</c>, <c>name (3).ex5</c>, ….
    /// </summary>
    private static string UniqueTarget(string outputDir, string name, bool uniqueOnConflict)
    {
        var target = Path.Combine(outputDir, name + ".ex5");
        for (var n = 2; uniqueOnConflict && File.Exists(target); n++)
            target = Path.Combine(outputDir, $"{name} ({n}).ex5");
        return target;
    }

    /// <summary>
    /// Resolves a resource path relative to the isolated workspace root, rejecting any
    /// absolute path or '..' traversal that would escape it.
    /// </summary>
    internal static string ResolveSafeRelativePath(string root, string relativePath)
    {
        // Empty or whitespace paths are rejected outright rather than resolving to the root
        // itself.
        if (string.IsNullOrWhiteSpace(relativePath))
            throw new InvalidOperationException("Resource path is empty.");

        // Forward slashes are normalized first, so "a/b" and "a\b" resolve the same way and "/x"
        // is caught as rooted.
        var rel = relativePath.Replace('/', Path.DirectorySeparatorChar).Trim();
        // The colon test also rejects drive-relative forms such as "C:x", which are not rooted.
        if (Path.IsPathRooted(rel) || rel.Contains(':', StringComparison.Ordinal))
            throw new InvalidOperationException($"Resource path must be relative: {relativePath}");
        // Any "." or ".." segment is refused, even one that would resolve back inside the root
        // (for example "a/../b").
        if (rel.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).Any(s => s is "." or ".."))
            throw new InvalidOperationException($"Resource path must not contain '..' segments: {relativePath}");

        var combined = Path.GetFullPath(Path.Combine(root, rel));
        var rootFull = Path.GetFullPath(root);
        // The trailing separator stops a sibling such as "C:\ws2" from passing as being inside
        // "C:\ws".
        if (!rootFull.EndsWith(Path.DirectorySeparatorChar))
            rootFull += Path.DirectorySeparatorChar;

        // The root itself is also accepted, because a full path does not end with a separator.
        if (!combined.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(combined, Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Resource path escapes workspace: {relativePath}");
        }
        return combined;
    }

    private static ActiveBuildLease? TryAcquireActiveBuildLease()
    {
        // Atomically flips 0 to 1. Only the caller that saw 0 holds the gate, and every other
        // concurrent caller gets null.
        if (Interlocked.CompareExchange(ref _activeBuilds, 1, 0) != 0)
        {
            // Another build is already in flight: reject overlapping builds so they don't
            // race the shared MetaEditor Templates scratch folder.
            return null;
        }
        return new ActiveBuildLease();
    }

    /// <summary>
    /// Enforces the generated-artifact resource, source, and dependency caps so a build
    /// cannot materialize an unbounded amount of data on disk.
    /// </summary>
    private static void ValidateArtifact(GeneratedEaArtifact artifact)
    {
        // A null source is measured as zero bytes.
        var sourceBytes = Encoding.UTF8.GetByteCount(artifact.SourceText ?? string.Empty);
        if (sourceBytes > MaximumSourceBytes)
        {
            throw new InvalidOperationException($"Generated MQ5 exceeds the {MaximumSourceBytes:N0}-byte source limit.");
        }

        if (artifact.Resources.Count > MaximumResourceCount)
        {
            throw new InvalidOperationException($"Build contains {artifact.Resources.Count} resources; the maximum is {MaximumResourceCount}.");
        }

        var totalResourceBytes = artifact.Resources.Sum(r => (long)(r.Content?.Length ?? 0));
        if (totalResourceBytes > MaximumResourceBytes)
        {
            throw new InvalidOperationException($"Build resources exceed the {MaximumResourceBytes:N0}-byte aggregate limit.");
        }
        if (artifact.Dependencies.Count > MaximumDependencyCount)
        {
            throw new InvalidOperationException($"Build contains {artifact.Dependencies.Count} dependencies; the maximum is {MaximumDependencyCount}.");
        }

        // Nonexistent dependency files contribute nothing, matching the staging loop.
        var dependencyBytes = 0L;
        foreach (var dependency in artifact.Dependencies)
        {
            if (File.Exists(dependency.AbsoluteSourcePath))
            {
                dependencyBytes += new FileInfo(dependency.AbsoluteSourcePath).Length;
                if (dependencyBytes > MaximumDependencyBytes) throw new InvalidOperationException($"Build dependencies exceed the {MaximumDependencyBytes:N0}-byte aggregate limit.");
            }
        }
    }

    private static void TryDeletePublished(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // Best-effort cleanup.
        }
    }

    /// <summary>
    /// Releases the process-wide build gate exactly once when disposed.
    /// </summary>
    private sealed class ActiveBuildLease : IDisposable
    {
        /// <summary>
        /// 0 means the gate is still held; 1 means it has been released.
        /// </summary>
        private int _disposed;

        public void Dispose()
        {
            // The exchange makes double disposal harmless: only the first call resets the
            // process-wide counter.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                Interlocked.Exchange(ref _activeBuilds, 0);
            }
        }
    }
}

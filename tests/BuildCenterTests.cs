/*
 * Runs BuildOrchestrator end to end against the MetaEditor64 executable built from
 * stubs/MetaEditorStub, and checks how EntitlementService resolves licences. Each build gets its
 * own temp folder with saved Build Paths settings, a counting quota and the trial licence. The
 * tests can then assert the status, the diagnostics parsed from the compiler log, what lands in
 * the output folder, and whether the reservation was committed or released.
 */
using System.Collections.Concurrent;
using AlraRen.App.Services;
using AlraRen.Engine.BuildCenter;
using AlraRen.Engine.CollectionManager;
using EAEnhancer.Licensing;
using Xunit;

namespace AlraRen.Tests;

public class BuildCenterTests
{
    /// <summary>What the program has without a licence file: the active trial.</summary>
    private static readonly LicenseValidationResult Trial = new(LicenseStatus.Active, DateTimeOffset.UtcNow.AddDays(14), null,
        DateTimeOffset.UtcNow, false, 0, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Core", "BuildCenter", "ea" },
        "Trial active", IsTrial: true, Label: "Trial", MaxSuccessfulCompilations: 20);

    /// <summary>
    /// CRLF lines keep reported positions line-based, and the brace inside the trailing // comment
    /// must not count as an opener, or every build of this source would fail.
    /// </summary>
    private const string Ea = "static input int Magic_Number = 1;\r\nint OnInit()\r\n{\r\n   return(INIT_SUCCEEDED);\r\n}\r\n" +
        "void OnTick()\r\n{\r\n   if(Bars(_Symbol, _Period) < 10) return; // {\r\n}\r\n";

    /// <summary>
    /// Records calls only: each reservation id is the running count joined to the key, and
    /// GetUsedCount reports the commits so far.
    /// </summary>
    private sealed class CountingQuota : ICompilationQuotaService
    {
        public int Reserved, Committed, Released;
        public int GetUsedCount(string key) => Committed;
        public Task<string?> TryReserveAsync(string key, BuildEntitlement e, CancellationToken ct = default) =>
            Task.FromResult<string?>(++Reserved + ":" + key);
        public Task CommitAsync(string id, string key, CancellationToken ct = default) { Committed++; return Task.CompletedTask; }
        public Task ReleaseAsync(string id, string key, CancellationToken ct = default) { Released++; return Task.CompletedTask; }
    }

    /// <summary>
    /// Climbs from the test output folder to the folder holding AlraRen.sln, then reuses the output
    /// folder's path below tests (such as bin/Debug/…) under stubs/MetaEditorStub, so that project
    /// must be built with the same configuration and target. If no solution file is found,
    /// GetDirectoryName finally returns null and Path.Combine throws.
    /// </summary>
    private static string StandIn()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "AlraRen.sln"))) root = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(root))!;
        var bin = Path.GetRelativePath(Path.Combine(root, "tests"), AppContext.BaseDirectory);
        return Path.Combine(root, "stubs", "MetaEditorStub", bin, OperatingSystem.IsWindows() ? "MetaEditor64.exe" : "MetaEditor64");
    }

    /// <summary>Builds <paramref name="source"/> as "MyEa" with the given editor saved in Settings → Build Paths.</summary>
    private static async Task<(EaBuildResult Result, CountingQuota Quota, string Out)> Build(string source, string editor, IProgress<string>? progress = null, params BuildResource[] resources)
    {
        // Every call gets a fresh temp folder with an empty MQL5 folder inside it; the out folder
        // is only named here, not created.
        var dir = Directory.CreateTempSubdirectory("alraren-build-").FullName;
        string mql5 = Directory.CreateDirectory(Path.Combine(dir, "MQL5")).FullName, output = Path.Combine(dir, "out");
        var store = new BuildPathSettingsStore(new JsonConfigPersistence(Path.Combine(dir, "settings.json")));
        await store.SaveAsync(new BuildPathSettings("", editor, mql5, output, true));
        var quota = new CountingQuota();
        var request = new EaBuildRequest(GeneratedEaArtifact.FromSource(EaSourceKind.Unknown, source, "MyEa.mq5", resources), false);
        var result = await new BuildOrchestrator(quota, buildPaths: store).BuildAsync(request, Trial, progress: progress);
        return (result, quota, output);
    }

    [Fact]
    public async Task SmallEaBuildsPublishesEx5AndCommitsOneBuild()
    {
        // Staged .mq5 files are snapshotted before the build, so only new leftovers fail the test
        // and older ones from other runs are ignored.
        var workspaces = new SecureWorkspaceManager().WorkspaceRoot;
        string[] Staged() => Directory.GetFiles(workspaces, "*.mq5", SearchOption.AllDirectories);
        var before = Staged();

        var (result, quota, output) = await Build(Ea, StandIn());

        Assert.Equal(BuildStatus.Succeeded, result.Status);
        Assert.Equal(Path.Combine(output, "MyEa.ex5"), result.OutputPath);
        // The MetaEditorStub compile writes an 8-byte header plus the 64-byte SHA-512 of the
        // source, 72 bytes in all.
        Assert.True(new FileInfo(result.OutputPath).Length >= BuildOrchestrator.MinimumEx5Bytes);
        Assert.Equal((1, 1, 0), (quota.Reserved, quota.Committed, quota.Released));
        // The trial allows 20 successful compilations, so one committed build leaves 19.
        Assert.Equal(19, result.BuildsRemainingAfter);
        Assert.Empty(Staged().Except(before));
    }

    [Fact]
    public async Task BuildStepsReachTheSessionAsTheEaEnhancerPassesItsProgress()
    {
        var session = new BuildCenterSessionState();
        // Progress steps may arrive after BuildAsync returns and on another thread. That is why a
        // concurrent queue collects them and the test waits for the third step, a wait that throws
        // after 10 seconds.
        var steps = new ConcurrentQueue<string>();
        var allThree = new TaskCompletionSource();
        session.ProgressReported += (_, step) => { steps.Enqueue(step); if (steps.Count == 3) allThree.TrySetResult(); };

        var (result, _, _) = await Build(Ea, StandIn(), session.CreateProgress());
        await allThree.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(BuildStatus.Succeeded, result.Status);
        Assert.Contains("Preparing isolated secure workspace…", steps);
        Assert.Contains("Invoking MetaEditor compiler…", steps);
    }

    [Fact]
    public async Task SourceWithAnErrorFailsWithTheParsedDiagnosticAndReleasesTheReservation()
    {
        var (result, quota, output) = await Build(Ea.Replace("return(INIT_SUCCEEDED);", "return(INIT_SUCCEEDED;"), StandIn());

        Assert.Equal(BuildStatus.Failed, result.Status);
        var d = Assert.Single(result.Diagnostics);
        Assert.Equal(("Error", 4, 10, "'(' - unbalanced parentheses"), (d.Severity, d.Line, d.Column, d.Message));
        Assert.Equal(1, result.ErrorCount);
        Assert.Contains("Result: 1 errors, 0 warnings", result.CompilerOutput);
        Assert.False(Directory.Exists(output) && Directory.EnumerateFiles(output).Any());
        // A failed compile releases the reservation instead of committing it.
        Assert.Equal((1, 0, 1), (quota.Reserved, quota.Committed, quota.Released));
    }

    [Fact]
    public async Task AnIconFileIsFoundOnlyWhenTheBuildStagesIt()
    {
        // The text before the file name, #property icon and its opening quote, is 16 characters,
        // so the name starts at column 17. Staging a logo.ico resource beside the source is what
        // lets the second build find the file.
        var source = "#property icon \"logo.ico\"\r\n" + Ea;

        var (missing, _, _) = await Build(source, StandIn());
        var (staged, _, _) = await Build(source, StandIn(), null, new BuildResource("logo.ico", [0, 0, 1, 0]));

        var d = Assert.Single(missing.Diagnostics);
        Assert.Equal((BuildStatus.Failed, "Error", 1, 17, "can't open \"logo.ico\" icon file"), (missing.Status, d.Severity, d.Line, d.Column, d.Message));
        Assert.Equal(BuildStatus.Succeeded, staged.Status);
    }

    [Fact]
    public async Task NoEditorFoundIsBlockedBeforeAnyBuildIsReserved()
    {
        // A path inside a fresh GUID-named folder that cannot exist; the build must stop before
        // TryReserveAsync, so Reserved stays 0.
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "MetaEditor64.exe");

        var (result, quota, _) = await Build(Ea, missing);

        Assert.Equal(BuildStatus.Blocked, result.Status);
        Assert.Contains("Saved MetaEditor64 path is unavailable", result.Message);
        Assert.Equal(0, quota.Reserved);
    }

    [Theory]
    [InlineData("none", LicenseTier.Trial, false, 0)]
    [InlineData("trial", LicenseTier.Trial, true, 20)]
    [InlineData("pro", LicenseTier.Pro, true, null)]
    [InlineData("nofeatures", LicenseTier.Plus, false, null)]
    public void EntitlementFollowsTheLicence(string licence, LicenseTier tier, bool canCompile, int? limit)
    {
        // Paid licences are the trial without its flag and cap, and only "pro" may export source.
        // "none" resolves a null result and "nofeatures" clears every feature; both leave
        // compilation off.
        var paid = Trial with { IsTrial = false, MaxSuccessfulCompilations = null, AllowSourceExport = licence == "pro" };
        var result = licence switch
        {
            "none" => null,
            "trial" => Trial,
            "nofeatures" => paid with { Features = new HashSet<string>() },
            _ => paid,
        };

        var e = new EntitlementService().Resolve(result);

        Assert.Equal((tier, canCompile, limit), (e.Tier, e.CanCompile, e.CompilationLimit));
    }
}

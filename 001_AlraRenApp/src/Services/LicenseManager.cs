/*
 * Keeps the app's current license state in the observable Result property and recomputes it on
 * demand. Resolve first checks the installed license through the injected verifier, using the
 * current machine fingerprint plus any older fingerprints gathered from trial state and a machine
 * marker. When that result is not Active, Resolve evaluates the trial instead. Every change goes
 * through SetResult, which raises notifications for the derived display properties, adjusts the
 * countdown timer and raises LicenseStateChanged. InitializeAsync computes the fingerprint and
 * should run before anything else, Activate installs a verified .lic file and re-resolves, and
 * RecordSuccessfulCompilation advances trial or per-license counters; most steps catch exceptions,
 * record a breadcrumb and fall back to an Unlicensed result instead of throwing.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using CommunityToolkit.Mvvm.ComponentModel;
using EAEnhancer.Licensing;
using AlraRen.App.Licensing;
using LicensePolicy = AlraRen.App.Licensing.LicensePolicy;
using AlraRen.Engine.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace AlraRen.App.Services;

/// <summary>
/// Offline license manager. No network calls.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class LicenseManager : ObservableObject, IDisposable
{
    /// <summary>
    /// Verifier for the installed license, used by Resolve; VerifyFile builds a separate verifier
    /// for a candidate path instead.
    /// </summary>
    private readonly LicenseVerifier _verifier;
    private readonly TrialManager _trialManager;
    private readonly CompilationUsageStore _usageStore;
    private readonly IMachineFingerprintProvider _fingerprintProvider;
    /// <summary>
    /// Earlier fingerprints, matched case-insensitively and passed to every Verify call.
    /// AddLegacyFingerprint only adds 64-character hex values that differ from the current
    /// fingerprint, and nothing here ever removes entries.
    /// </summary>
    private readonly HashSet<string> _legacyFingerprints = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Empty until InitializeAsync or Activate fills it. UsageKey, the trial manager and the usage
    /// store all receive whatever value it holds at the time of the call.
    /// </summary>
    private string _machineFingerprint = string.Empty;
    /// <summary>
    /// A DispatcherTimer raises Tick on the Dispatcher of the thread that created it, so the
    /// handlers below run on the thread that constructed this manager.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _countdownTimer;
    /// <summary>
    /// Guards only the lazy creation of _initializationTask, so concurrent callers get one shared
    /// initialization.
    /// </summary>
    private readonly object _initializationGate = new();
    private Task? _initializationTask;

    /// <summary>
    /// Starts as an Unlicensed placeholder until the first Resolve. Assign it only through
    /// SetResult; a direct assignment would notify Result alone and leave the derived properties
    /// stale.
    /// </summary>
    [ObservableProperty]
    private LicenseValidationResult _result = LicenseValidationResult.Unlicensed("Not yet initialized.");

    /// <summary>
    /// True only while InitializeCoreAsync runs; the finally block resets it on every path.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>Raised after every license re-resolve (timer monotonic update, activation, etc.).</summary>
    public event EventHandler? LicenseStateChanged;

    /// <summary>
    /// Compile-time development gate. Public distribution builds must keep this false.
    /// </summary>
    public static readonly bool TestGateDisabled = false;

    /// <summary>
    /// Because TestGateDisabled is a static readonly false, LicensePolicy decides this and the
    /// gates below.
    /// </summary>
    public bool IsActionEnabled => TestGateDisabled ||
        LicensePolicy.CanUseLicensedFeatures(Result);

    public bool HasFeature(string feature) => TestGateDisabled ||
        LicensePolicy.HasFeature(Result, feature);

    public bool CanExportSource => TestGateDisabled ||
        LicensePolicy.CanExportSource(Result);

    public string DisplayStatus => TestGateDisabled
        ? "TEST GATE OFF"
        : LicensePolicy.FormatUiStatus(Result);

    /// <summary>
    /// Shows the name part of the key when the license is usable and has a key. Otherwise it shows
    /// "Trial user" for trials and "Not licensed" for everything else. Unlike its neighbours, it
    /// does not consult TestGateDisabled.
    /// </summary>
    public string DisplayLicensedTo =>
        LicensePolicy.CanUseLicensedFeatures(Result) && !string.IsNullOrWhiteSpace(Result.LicenseKey)
            ? ParseLicensedToFromKey(Result.LicenseKey)
            : Result.IsTrial ? "Trial user" : "Not licensed";

    /// <summary>
    /// Returns the text after the first '|'. For example, "K1|Name" gives "Name". A key with no
    /// '|', or one whose only '|' is its last character such as "K1|", is returned whole.
    /// </summary>
    private static string ParseLicensedToFromKey(string key)
    {
        var sep = key.IndexOf('|');
        return sep >= 0 && sep < key.Length - 1 ? key[(sep + 1)..] : key; // name part
    }

    /// <summary>
    /// Shows "Unlimited" only for a lifetime license that policy still allows. Otherwise it shows
    /// the expiry in local time, or an em dash when there is no expiry, so a lifetime license that
    /// policy rejects still shows its date.
    /// </summary>
    public string DisplayValidTill => Result.IsLifetime && LicensePolicy.CanUseLicensedFeatures(Result)
        ? "Unlimited"
        : Result.LicenseExpiresAt?.ToLocalTime().ToString("dd MMM yyyy HH:mm") ?? "—";

    public string DisplayLicenseEmail => string.Empty;

    public string DisplayCountdown => TestGateDisabled
        ? "Unlimited"
        : LicensePolicy.FormatCountdown(Result);

    public bool IsLicenseExpired => !TestGateDisabled && LicensePolicy.IsExpired(Result);

    public bool IsExpiringSoon => !TestGateDisabled && LicensePolicy.IsExpiringSoon(Result);

    /// <summary>
    /// Uses the same four conditions as shouldRun in SyncCountdownTimer, so the countdown is
    /// visible exactly when the timer runs. Change both together.
    /// </summary>
    public bool ShowCountdown =>
        !TestGateDisabled &&
        Result.LicenseExpiresAt.HasValue &&
        !Result.IsLifetime &&
        Result.Status != LicenseStatus.Unreachable;

    public string MachineFingerprint => _machineFingerprint;

    /// <summary>
    /// An Active result with a key gives the key, an Active trial without a key gives "trial", and
    /// every other state gives an empty string.
    /// </summary>
    public string StoredLicenseKey =>
        Result.Status == LicenseStatus.Active && !string.IsNullOrWhiteSpace(Result.LicenseKey)
            ? Result.LicenseKey
            : Result.Status == LicenseStatus.Active && Result.IsTrial
                ? "trial"
                : string.Empty;

    /// <summary>
    /// No license work happens here. The timer is created stopped at 15 seconds and is started only
    /// by SyncCountdownTimer after a result is set.
    /// </summary>
    public LicenseManager(
        LicenseVerifier verifier,
        TrialManager trialManager,
        CompilationUsageStore usageStore,
        IMachineFingerprintProvider fingerprintProvider)
    {
        CrashBreadcrumbs.Mark("LicenseManager.ctor:start");
        _verifier = verifier;
        _trialManager = trialManager;
        _usageStore = usageStore;
        _fingerprintProvider = fingerprintProvider;
        _countdownTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(15)
        };
        _countdownTimer.Tick += OnCountdownTick;
        CrashBreadcrumbs.Mark("LicenseManager.ctor:end");
    }

    /// <summary>
    /// Repeated and concurrent calls get the same task. Calling InitializeCoreAsync runs its
    /// synchronous part, including the fingerprint lookup, inside the lock until the first await.
    /// </summary>
    public Task InitializeAsync()
    {
        lock (_initializationGate)
        {
            return _initializationTask ??= InitializeCoreAsync();
        }
    }

    private async Task InitializeCoreAsync()
    {
        CrashBreadcrumbs.Mark("LicenseManager.InitializeAsync:start");
        IsBusy = true;
        try
        {
            try
            {
                // The fallback fingerprint is used when the provider returns null or throws; a
                // blank value is replaced below as well.
                _machineFingerprint = _fingerprintProvider.GetFingerprint()
                    ?? WmiMachineFingerprintProvider.GetFallbackFingerprint();
            }
            catch (Exception fingerprintEx)
            {
                CrashBreadcrumbs.Mark("LicenseManager.FingerprintException", fingerprintEx.ToString());
                _machineFingerprint = WmiMachineFingerprintProvider.GetFallbackFingerprint();
            }
            if (string.IsNullOrWhiteSpace(_machineFingerprint))
            {
                _machineFingerprint = WmiMachineFingerprintProvider.GetFallbackFingerprint();
            }

            // Only the first 12 characters are logged, followed by an ellipsis; shorter
            // fingerprints are logged whole.
            CrashBreadcrumbs.Mark("LicenseManager.InitializeAsync:fingerprint",
                _machineFingerprint.Length > 12
                    ? _machineFingerprint[..12] + "…"
                    : _machineFingerprint);

            // Yield once so first UI frame can paint before any licence work.
            await Task.Yield();

            CrashBreadcrumbs.Mark("LicenseManager.InitializeAsync:before-Resolve");
            try
            {
                Resolve();
                CrashBreadcrumbs.Mark("LicenseManager.InitializeAsync:after-Resolve");
            }
            catch (Exception resolveEx)
            {
                CrashBreadcrumbs.Mark("LicenseManager.InitializeAsync:ResolveException", resolveEx.ToString());
                try
                {
                    // The nested try keeps a failure while publishing the fallback result from
                    // escaping the catch block.
                    SetResult(LicenseValidationResult.Unlicensed(
                        "License state could not be loaded safely. Open License settings to retry."));
                }
                catch (Exception fallbackEx)
                {
                    CrashBreadcrumbs.Mark("LicenseManager.InitializeAsync:FallbackResultException", fallbackEx.ToString());
                }
            }
        }
        catch (Exception ex)
        {
            CrashBreadcrumbs.Mark("LicenseManager.InitializeAsync:outer", ex.ToString());
            try
            {
                // Covers failures outside the two inner blocks, such as the fallback fingerprint
                // call itself throwing.
                SetResult(LicenseValidationResult.Unlicensed(
                    "License initialization failed. Open License settings to retry."));
            }
            catch
            {
                // UI may not exist yet.
            }
        }
        finally
        {
            IsBusy = false;
            CrashBreadcrumbs.Mark("LicenseManager.InitializeAsync:end");
        }
    }

    /// <summary>
    /// Returns true only if the candidate verifies as Active, is copied into place, and the
    /// following Resolve also yields Active. On any earlier failure, Result explains the failure
    /// and nothing is re-resolved.
    /// </summary>
    public bool Activate(string sourceLicFilePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(sourceLicFilePath) || !File.Exists(sourceLicFilePath))
            {
                SetResult(LicenseValidationResult.Unlicensed("License file not found."));
                return false;
            }

            // Lets activation work even if InitializeAsync has not yet produced a fingerprint.
            if (string.IsNullOrWhiteSpace(_machineFingerprint))
            {
                try
                {
                    _machineFingerprint = _fingerprintProvider.GetFingerprint()
                        ?? WmiMachineFingerprintProvider.GetFallbackFingerprint();
                }
                catch
                {
                    _machineFingerprint = WmiMachineFingerprintProvider.GetFallbackFingerprint();
                }
            }

            // Refreshes the set so that VerifyFile passes the newest earlier fingerprints along
            // with the current one.
            RefreshLegacyFingerprints();
            var verification = VerifyFile(sourceLicFilePath);
            // A non-Active verification becomes the visible Result so the user sees why it failed,
            // and no file is copied.
            if (verification.Status != LicenseStatus.Active)
            {
                SetResult(verification);
                return false;
            }

            // The installed file lives in a fixed subfolder of the per-user local application data
            // folder.
            var appData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GARRADEX",
                "AlraRen");
            Directory.CreateDirectory(appData);
            var target = Path.Combine(appData, "license.lic");
            var temporary = Path.Combine(appData, "license.lic.tmp");
            // Copies to a temporary file first, opens the copy and calls Flush(flushToDisk: true),
            // then swaps it in, so the target is only ever replaced by a complete copy.
            File.Copy(sourceLicFilePath, temporary, overwrite: true);
            using (var installed = new FileStream(temporary, FileMode.Open, FileAccess.Read, FileShare.Read))
                installed.Flush(flushToDisk: true);

            // File.Replace requires an existing destination, so a first install uses File.Move
            // instead.
            if (File.Exists(target))
                File.Replace(temporary, target, destinationBackupFileName: null);
            else
                File.Move(temporary, target);

            // After a successful Replace or Move the temporary file is normally gone already; this
            // removes any leftover.
            try
            {
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }
            catch
            {
                // Leave the temporary file if Windows retains a transient handle rather than masking
                // a successful install.
            }
        }
        catch (Exception ex)
        {
            // Any I/O or verification exception ends activation with an Unlicensed result carrying
            // the exception message.
            CrashBreadcrumbs.Mark("LicenseManager.Activate", ex.ToString());
            SetResult(LicenseValidationResult.Unlicensed(
                "Could not install license file: " + ex.Message));
            return false;
        }

        // Resolve re-verifies through the injected _verifier rather than the candidate path, and
        // the return value comes from that result.
        Resolve();
        return Result.Status == LicenseStatus.Active;
    }

    /// <summary>
    /// Only reports the candidate's verification message; it changes neither Result nor any
    /// installed file. It uses the fingerprint and earlier-fingerprint set exactly as they
    /// currently stand.
    /// </summary>
    public string DiagnoseCandidate(string sourceLicFilePath)
    {
        try
        {
            return VerifyFile(sourceLicFilePath).Message;
        }
        catch (Exception ex)
        {
            CrashBreadcrumbs.Mark("LicenseManager.DiagnoseCandidate", ex.ToString());
            return "The selected license file could not be inspected: " + ex.GetBaseException().Message;
        }
    }

    /// <summary>
    /// Returns the count after recording. A trial advances the trial manager's count, and a license
    /// with MaxSuccessfulCompilations advances the usage store under UsageKey; both then re-resolve
    /// so Result carries the new count. An uncapped license records nothing and returns its current
    /// used count.
    /// </summary>
    public int RecordSuccessfulCompilation()
    {
        if (TestGateDisabled)
            return 0;

        if (Result.IsTrial)
        {
            var count = _trialManager.RecordSuccessfulCompilation(_machineFingerprint);
            Resolve();
            return count;
        }

        if (Result.MaxSuccessfulCompilations is not null)
        {
            var count = _usageStore.Increment(UsageKey(Result), _machineFingerprint);
            Resolve();
            return count;
        }

        return Result.SuccessfulCompilationsUsed;
    }

    /// <summary>
    /// The key combines fingerprint, tier label and licence key, so each licence on each machine
    /// keeps its own build count. For example, a paid licence with no label gets
    /// "AlraRen:&lt;fp&gt;:paid:&lt;key&gt;".
    /// </summary>
    private string UsageKey(LicenseValidationResult licence) =>
        $"AlraRen:{_machineFingerprint}:{(licence.IsTrial ? "trial" : licence.Label ?? "paid")}:{licence.LicenseKey ?? "lic"}";

    /// <summary>
    /// Ignores all three arguments, sets Result to Unlicensed with a pointer to offline .lic files
    /// regardless of the current state, and completes with false.
    /// </summary>
    public Task<bool> ActivateAsync(string userName, string email, string licenseCode)
    {
        SetResult(LicenseValidationResult.Unlicensed(
            "This build uses offline license files. Open License and load your .lic file."));
        return Task.FromResult(false);
    }

    /// <summary>
    /// Both sources share one try block, so if the first throws, the second is skipped for this
    /// refresh and the exception is only logged.
    /// </summary>
    private void RefreshLegacyFingerprints()
    {
        try
        {
            AddLegacyFingerprint(_trialManager.GetStoredMachineFingerprint(), "trial-state");
            AddLegacyFingerprint(MachineTrialMarker.TryReadFingerprint("AlraRen"), "machine-marker");
        }
        catch (Exception ex)
        {
            CrashBreadcrumbs.Mark("LicenseManager.RefreshLegacyFingerprints", ex.ToString());
        }
    }

    /// <summary>
    /// Runs only when a stored trial fingerprint exists and differs from the current one. The
    /// outcome or exception is logged, and Evaluate runs afterward either way.
    /// </summary>
    private void MigrateTrialFingerprintIfNeeded()
    {
        try
        {
            var legacy = _trialManager.GetStoredMachineFingerprint();
            if (string.IsNullOrWhiteSpace(legacy) || string.Equals(legacy, _machineFingerprint, StringComparison.OrdinalIgnoreCase))
                return;

            if (_trialManager.TryMigrateMachineFingerprint(_machineFingerprint, legacy))
                CrashBreadcrumbs.Mark("LicenseManager.TrialFingerprintMigration", "migrated");
            else
                CrashBreadcrumbs.Mark("LicenseManager.TrialFingerprintMigration", "not-migrated");
        }
        catch (Exception ex)
        {
            CrashBreadcrumbs.Mark("LicenseManager.TrialFingerprintMigration", ex.ToString());
        }
    }

    /// <summary>
    /// Rejects blank values, the current fingerprint itself, and anything not shaped like a SHA-256
    /// hex digest. A breadcrumb is written only the first time a value is added.
    /// </summary>
    private void AddLegacyFingerprint(string? candidate, string source)
    {
        if (string.IsNullOrWhiteSpace(candidate)
            || string.Equals(candidate, _machineFingerprint, StringComparison.OrdinalIgnoreCase)
            || !IsSha256Fingerprint(candidate))
        {
            return;
        }

        if (_legacyFingerprints.Add(candidate))
            CrashBreadcrumbs.Mark("LicenseManager.LegacyFingerprint", source);
    }

    /// <summary>
    /// Exactly 64 ASCII hex digits in either case are accepted. A 63-character value, or one
    /// containing 'g', is rejected.
    /// </summary>
    private static bool IsSha256Fingerprint(string value) =>
        value.Length == 64 && value.All(char.IsAsciiHexDigit);

    /// <summary>
    /// Order matters here. The license file wins if Active, and its result then gets the clock
    /// overlay and the usage count. Otherwise migration runs, then trial evaluation, and the trial
    /// status maps to a result. Every exit path goes through SetResult.
    /// </summary>
    private void Resolve()
    {
        CrashBreadcrumbs.Mark("LicenseManager.Resolve:start");
        RefreshLegacyFingerprints();

        LicenseValidationResult verifier;
        try
        {
            // If the verifier throws, the result is Unlicensed and the trial is not consulted at
            // all.
            verifier = _verifier.Verify(_machineFingerprint, _legacyFingerprints);
        }
        catch (Exception ex)
        {
            CrashBreadcrumbs.Mark("LicenseManager.Resolve:verifierException", ex.ToString());
            SetResult(LicenseValidationResult.Unlicensed(
                "License file could not be verified safely. Open License settings to retry."));
            return;
        }

        CrashBreadcrumbs.Mark("LicenseManager.Resolve:verifier", verifier.Status.ToString());
        if (verifier.Status == LicenseStatus.Active)
        {
            try
            {
                // Trials skip LicenseClockHighWater.Apply. Its output can carry a different
                // Status, which is why the next condition checks Active again.
                if (!verifier.IsTrial)
                    verifier = LicenseClockHighWater.Apply(
                        verifier,
                        "AlraRen",
                        LicenseConfiguration.LicenseClockRegistryPath,
                        _machineFingerprint);
                // The stored used count is attached only to a result that is still Active,
                // non-trial and capped, looked up under the same key RecordSuccessfulCompilation
                // increments.
                if (verifier.Status == LicenseStatus.Active && !verifier.IsTrial && verifier.MaxSuccessfulCompilations is not null)
                {
                    var key = UsageKey(verifier);
                    var used = _usageStore.GetCount(key, _machineFingerprint);
                    verifier = verifier with { SuccessfulCompilationsUsed = used };
                }
            }
            catch (Exception ex)
            {
                // An exception in either overlay is logged, and the result as it stood at that
                // moment is still published.
                CrashBreadcrumbs.Mark("LicenseManager.Resolve:activeOverlay", ex.ToString());
            }
            SetResult(verifier);
            CrashBreadcrumbs.Mark("LicenseManager.Resolve:end", "active-license");
            return;
        }

        CrashBreadcrumbs.Mark("LicenseManager.Resolve:before-trial");
        // Migration runs before Evaluate so trial state stored under an earlier fingerprint can be
        // found under the current one.
        MigrateTrialFingerprintIfNeeded();

        TrialResult trial;
        TrialStatus trialStatus;
        try
        {
            trial = _trialManager.Evaluate(_machineFingerprint);
            trialStatus = trial.Status;
        }
        catch (Exception ex)
        {
            CrashBreadcrumbs.Mark("LicenseManager.Resolve:trialException", ex.ToString());
            SetResult(LicenseValidationResult.Unlicensed(
                "Trial state could not be loaded. Open License settings or contact support."));
            return;
        }

        CrashBreadcrumbs.Mark("LicenseManager.Resolve:trial", trialStatus.ToString());
        CrashBreadcrumbs.Mark("LicenseManager.Resolve:before-SetResult");
        LicenseValidationResult nextResult;
        switch (trialStatus)
        {
            case TrialStatus.Active:
                // The expiry is ExpiresUtc when present, otherwise now plus DaysRemaining days,
                // with negatives clamped. For example, DaysRemaining 3 gives now + 3 days, and -2
                // gives now. The result grants the feature set Core, BuildCenter and ea.
                nextResult = new LicenseValidationResult(
                    LicenseStatus.Active,
                    trial.ExpiresUtc ?? DateTimeOffset.UtcNow.AddDays(Math.Max(0, trial.DaysRemaining)),
                    null, DateTimeOffset.UtcNow,
                    false, 0, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Core", "BuildCenter", "ea" },
                    "Trial active — purchase a license for unlimited access.",
                    false, true, null, "Trial",
                    trial.MaxSuccessfulCompilations, false, trial.SuccessfulCompilations, null);
                break;

            case TrialStatus.Expired:
                // An expired trial has no expiry date and an empty feature set, but keeps its
                // compilation counts for display.
                nextResult = new LicenseValidationResult(
                    LicenseStatus.Expired, null, null, DateTimeOffset.UtcNow,
                    false, 0, new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                    "Trial ended — purchase a license for unlimited access.",
                    false, true, null, "Trial",
                    trial.MaxSuccessfulCompilations, false, trial.SuccessfulCompilations, null);
                break;

            default:
                // Every other trial status maps to Unreachable with no expiry, which keeps
                // ShowCountdown false and the timer stopped.
                nextResult = new LicenseValidationResult(
                    LicenseStatus.Unreachable, null, null, DateTimeOffset.UtcNow,
                    false, 0, new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                    "Trial state invalid. Contact support.", false, true, null, "Trial", null, false, 0, null);
                break;
        }

        SetResult(nextResult);
        CrashBreadcrumbs.Mark("LicenseManager.Resolve:end");
    }

    /// <summary>
    /// Builds a new verifier for the given path on every call, with the fingerprint state as it
    /// stands.
    /// </summary>
    private LicenseValidationResult VerifyFile(string path)
    {
        var verifier = new LicenseVerifier(path);
        return verifier.Verify(_machineFingerprint, _legacyFingerprints);
    }

    /// <summary>
    /// The generated Result setter notifies only Result, so each derived property is notified by
    /// hand. Notifications, timer sync and the event each sit in their own try block, so a failure
    /// in one does not skip the others.
    /// </summary>
    private void SetResult(LicenseValidationResult r)
    {
        CrashBreadcrumbs.Mark("LicenseManager.SetResult:start", r.Status.ToString());
        try
        {
            Result = r;
            try
            {
                OnPropertyChanged(nameof(IsActionEnabled));
                OnPropertyChanged(nameof(DisplayStatus));
                OnPropertyChanged(nameof(DisplayLicensedTo));
                OnPropertyChanged(nameof(DisplayValidTill));
                OnPropertyChanged(nameof(DisplayLicenseEmail));
                OnPropertyChanged(nameof(DisplayCountdown));
                OnPropertyChanged(nameof(IsLicenseExpired));
                OnPropertyChanged(nameof(IsExpiringSoon));
                OnPropertyChanged(nameof(ShowCountdown));
                OnPropertyChanged(nameof(CanExportSource));
            }
            catch (Exception notifyEx)
            {
                CrashBreadcrumbs.Mark("LicenseManager.SetResult:PropertyChanged", notifyEx.ToString());
            }

            try
            {
                SyncCountdownTimer();
            }
            catch (Exception timerEx)
            {
                CrashBreadcrumbs.Mark("LicenseManager.SetResult:SyncCountdown", timerEx.ToString());
            }

            try
            {
                RaiseLicenseStateChanged();
            }
            catch (Exception raiseEx)
            {
                CrashBreadcrumbs.Mark("LicenseManager.SetResult:Raise", raiseEx.ToString());
            }
        }
        catch (Exception ex)
        {
            CrashBreadcrumbs.Mark("LicenseManager.SetResult:exception", ex.ToString());
        }
        CrashBreadcrumbs.Mark("LicenseManager.SetResult:end");
    }

    /// <summary>
    /// Once an Active, non-lifetime result reaches its expiry, the handler re-resolves and returns,
    /// since Resolve itself notifies, syncs and raises. Otherwise each tick refreshes the
    /// time-dependent properties, re-checks the interval and raises LicenseStateChanged.
    /// </summary>
    private void OnCountdownTick(object? sender, EventArgs e)
    {
        if (Result.LicenseExpiresAt.HasValue && !Result.IsLifetime &&
            Result.Status == LicenseStatus.Active)
        {
            if (Result.LicenseExpiresAt.Value <= DateTimeOffset.UtcNow)
            {
                try
                {
                    Resolve();
                }
                catch (Exception ex)
                {
                    CrashBreadcrumbs.Mark("LicenseManager.CountdownResolve", ex.ToString());
                    SetResult(LicenseValidationResult.Unlicensed(
                        "License expiry could not be rechecked safely."));
                }
                return;
            }
        }

        OnPropertyChanged(nameof(DisplayCountdown));
        OnPropertyChanged(nameof(DisplayStatus));
        OnPropertyChanged(nameof(DisplayValidTill));
        OnPropertyChanged(nameof(IsLicenseExpired));
        OnPropertyChanged(nameof(IsExpiringSoon));
        OnPropertyChanged(nameof(ShowCountdown));
        SyncCountdownTimer();
        RaiseLicenseStateChanged();
    }

    /// <summary>
    /// Invokes each subscriber separately so that one throwing handler is logged without stopping
    /// the rest.
    /// </summary>
    private void RaiseLicenseStateChanged()
    {
        var subscribers = LicenseStateChanged?.GetInvocationList();
        if (subscribers is null)
            return;

        foreach (var subscriber in subscribers)
        {
            try
            {
                ((EventHandler)subscriber)(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                CrashBreadcrumbs.Mark("LicenseManager.LicenseStateChangedSubscriber", ex.ToString());
            }
        }
    }

    private void SyncCountdownTimer()
    {
        var shouldRun = !TestGateDisabled &&
            Result.LicenseExpiresAt.HasValue &&
            !Result.IsLifetime &&
            Result.Status != LicenseStatus.Unreachable;

        if (!shouldRun)
        {
            if (_countdownTimer.IsEnabled)
            {
                _countdownTimer.Stop();
                // Notifies the countdown once on stopping so the display does not keep its last
                // ticking value.
                OnPropertyChanged(nameof(DisplayCountdown));
            }
            return;
        }

        var remaining = Result.LicenseExpiresAt!.Value - DateTimeOffset.UtcNow;
        // A result within an hour of expiry, or already past it, ticks every second; otherwise the
        // timer ticks every 15 seconds. For example, 59 minutes left gives 1 s and 2 hours gives
        // 15 s.
        var interval = remaining <= TimeSpan.FromHours(1)
            ? TimeSpan.FromSeconds(1)
            : TimeSpan.FromSeconds(15);

        // Reassigns the interval only when it changes.
        if (_countdownTimer.Interval != interval)
            _countdownTimer.Interval = interval;

        if (!_countdownTimer.IsEnabled)
            _countdownTimer.Start();
    }

    /// <summary>
    /// Stops the timer and detaches the tick handler; LicenseStateChanged subscribers are left
    /// attached.
    /// </summary>
    public void Dispose()
    {
        _countdownTimer.Stop();
        _countdownTimer.Tick -= OnCountdownTick;
    }
}

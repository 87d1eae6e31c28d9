/*
 * Backs the enhancer's UI commands. It checks the protection inputs and packs them into an options
 * dictionary. It turns a picked icon into build resources and runs the last generated EA source
 * through protection injection. It also gates export and preview of protected code and keeps the
 * editable description lines normalized. Finally, it reads dashboard settings into a summary and
 * saves or loads configuration files. The path from Generate & Protect goes to
 * ProtectGeneratedEaAsync, then to ValidateProtectionInputs(forInjection: true), then to
 * InjectProtectionSourceAsync. On the way, StatusMessage reports the first failure. Description
 * edits flow through collection and property handlers into NormalizeDescriptionLines, which a
 * re-entrancy flag guards.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using AlraRen.App.Services;
using AlraRen.Engine.BuildCenter;
using AlraRen.Engine.EaEnhancement;
using Microsoft.Win32;

namespace AlraRen.App.ViewModels;

public partial class EaEnhancerViewModel
{
    // ── Internal Protection ────────────────────────────────────────────────────
    private bool ValidateProtectionInputs(bool forInjection)
    {
        // A null account becomes empty, so it fails the length check instead of throwing.
        var account = ProtectionAccount?.Trim() ?? string.Empty;
        // The digit check rejects a leading sign such as "+5", which long.TryParse would accept.
        // TryParse rejects values beyond long's range, such as a 20-digit string. The final test
        // rejects "0" and "000".
        if (account.Length == 0 || !account.All(char.IsDigit) || !long.TryParse(account, out var loginId) || loginId <= 0)
        {
            StatusMessage = "MT5 Account # must be a positive numeric login.";
            return false;
        }

        // Injection checks ProtectionInjectEaName, while the plain path checks ProtectionEaName.
        var eaName = (forInjection ? ProtectionInjectEaName : ProtectionEaName)?.Trim() ?? string.Empty;
        if (eaName.Length == 0)
        {
            StatusMessage = forInjection
                ? "Enter the EA / Product Name for the injected protection block."
                : "Enter the EA / Product Name.";
            return false;
        }
        // The limit counts UTF-16 characters of the trimmed name.
        if (eaName.Length > 128)
        {
            StatusMessage = "EA / Product Name must be 128 characters or fewer.";
            return false;
        }

        // A null license type matches none of the six names, so it fails here.
        if (!new[] { "TRIAL", "MONTHLY",
                     "QUARTERLY", "ANNUAL",
                     "LIFETIME", "CUSTOM" }
            .Contains(ProtectionLicenseType, StringComparer.OrdinalIgnoreCase))
        {
            StatusMessage = "Select a valid license type."; return false;
        }

        // An unset date is rejected whether or not enforcement is on. The future-date test against
        // local time applies only when enforcement is enabled.
        if (ProtectionExpiry == default || (ProtectionExpiryEnforcement && ProtectionExpiry <= DateTime.Now))
        {
            StatusMessage = "Expiry Date must be in the future when expiry enforcement is enabled.";
            return false;
        }
        // Only the "broker" and "server" lock modes need an extra field. Any other mode passes
        // without one.
        if (string.Equals(ProtectionLockMode, "broker", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(ProtectionBroker))
        {
            StatusMessage = "Broker is required for Account + Broker lock mode.";
            return false;
        }
        if (string.Equals(ProtectionLockMode, "server", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(ProtectionServer))
        {
            StatusMessage = "Server is required for Account + Server lock mode.";
            return false;
        }
        // "Lic" is matched case-insensitively but "GARRADEX_ActivationCode" only with exact case.
        if (!string.Equals(ProtectionVariableName, "Lic", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(ProtectionVariableName, "GARRADEX_ActivationCode", StringComparison.Ordinal))
        {
            StatusMessage = "Select a valid activation input variable.";
            return false;
        }
        // Both recheck intervals must be at least 1, while Dead Functions and Warning Days may be
        // zero.
        if (ProtectionTickInterval <= 0)
        {
            StatusMessage = "Tick Recheck must be greater than zero.";
            return false;
        }
        if (ProtectionTimerSeconds <= 0)
        {
            StatusMessage = "Timer Seconds must be greater than zero.";
            return false;
        }
        if (ProtectionDeadFunctions < 0)
        {
            StatusMessage = "Dead Functions cannot be negative.";
            return false;
        }
        if (ProtectionWarnDays < 0)
        {
            StatusMessage = "Warning Days cannot be negative.";
            return false;
        }
        // On success StatusMessage is left untouched, so an earlier message stays visible.
        return true;
    }

    /// <summary>
    /// Does no checking of its own. The numeric values it carries are range-checked only by
    /// ValidateProtectionInputs, and the keys are matched case-sensitively.
    /// </summary>
    private Dictionary<string, object?> BuildProtectionOptions()
    {
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["logInit"] = ProtectionLogInit,
            ["failMode"] = ProtectionFailMode,
            ["lockMode"] = ProtectionLockMode,
            ["l1"] = ProtectionLayer1,
            ["l2"] = ProtectionLayer2,
            ["l3"] = ProtectionLayer3,
            ["l4"] = ProtectionLayer4,
            ["l5"] = ProtectionLayer5,
            ["l6"] = ProtectionLayer6,
            ["l7"] = ProtectionLayer7,
            ["l8"] = ProtectionLayer8,
            ["l9"] = ProtectionLayer9,
            ["l10"] = ProtectionLayer10,
            ["expiry"] = ProtectionExpiryEnforcement,
            ["rollback"] = ProtectionClockRollback,
            ["deadFnCount"] = ProtectionDeadFunctions,
            ["warnDays"] = ProtectionWarnDays,
            ["tickInterval"] = ProtectionTickInterval,
            ["timerSec"] = ProtectionTimerSeconds,
            ["preserveExistingPositionManagement"] = ProtectionPreserveExistingPositionManagement,
        };
    }

    // ── MM Metadata ────────────────────────────────────────────────────────────
    [RelayCommand]
    private async Task BrowseMmIcon()
    {
        // A null path means the dialog was cancelled.
        var path = ModernBrowseDialogs.PickFile("Select EA icon", "Icon files (*.ico)|*.ico|All files (*.*)|*.*", null, null, true);
        if (path is null) return;
        // The existence check runs off the UI thread. ConfigureAwait(true) resumes on the UI
        // context, so the property setters below run there.
        if (!await Task.Run(() => File.Exists(path)).ConfigureAwait(true))
        {
            StatusMessage = "Icon file not found.";
            return;
        }
        MmIconSourcePath = path;
        MmIconFilename = Path.GetFileName(path);
        // Picking an icon also switches icon embedding on and marks the path as local.
        MmIconPathMode = "local";
        MmIconEnable = true;
        StatusMessage = "Icon loaded: " + MmIconFilename;
    }

    [RelayCommand]
    private void ClearMmIcon()
    {
        // MmIconEnable stays as it was. BuildIconResourcesAsync still yields nothing, because the
        // source path is now blank.
        MmIconSourcePath = string.Empty;
        MmIconFilename = string.Empty;
        StatusMessage = "Icon cleared.";
    }

    /// <summary>The injector's icon, or the portfolio's when <paramref name="portfolio"/> is given.</summary>
    private async Task<IReadOnlyList<BuildResource>> BuildIconResourcesAsync(CancellationToken cancellationToken, PortfolioMergeViewModel? portfolio = null)
    {
        // Each value comes from the portfolio when one is given. For the two strings, a null
        // portfolio value also falls back to the injector's.
        var enabled = portfolio?.MetadataIconEnabled ?? MmIconEnable;
        var src = portfolio?.MetadataIconSourcePath ?? MmIconSourcePath;
        var configuredName = portfolio?.MetadataIconFilename ?? MmIconFilename;

        if (!enabled || string.IsNullOrWhiteSpace(src))
            return Array.Empty<BuildResource>();

        try
        {
            // The existence check and the read run on the thread pool. The result comes back on
            // the caller's context.
            return await Task.Run(async () =>
            {
                // A file that has gone missing yields no icon rather than an error.
                if (!File.Exists(src))
                    return (IReadOnlyList<BuildResource>)Array.Empty<BuildResource>();

                // Example: a configured name of "icons/app.ico" becomes "icons\app.ico" and then
                // "app.ico". A name ending in a separator gives an empty file name, which the next
                // check replaces with the source file's name.
                var name = string.IsNullOrWhiteSpace(configuredName)
                    ? Path.GetFileName(src)
                    : Path.GetFileName(configuredName.Trim().Replace('/', '\\').TrimStart('\\'));
                if (string.IsNullOrWhiteSpace(name))
                    name = Path.GetFileName(src);

                // The read is capped at MaxIconBytes. Any failure other than cancellation lands in
                // the catch below.
                var bytes = await Engine.Shared.BoundedFileReader.ReadAllBytesAsync(src, MaxIconBytes, cancellationToken)
                    .ConfigureAwait(false);

                return (IReadOnlyList<BuildResource>)new[]
                {
                    new BuildResource(name, bytes),
                };
            }, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates so the caller can stop the build.
            throw;
        }
        catch
        {
            // Any other failure drops the icon and lets the build continue without it.
            return Array.Empty<BuildResource>();
        }
    }

    /// <summary>
    /// Runs the most recently generated EA source through the protection pipeline.
    /// </summary>
    private bool CanGenerateAndProtectEa() => HasInternalGeneratedProtectionSource && !IsBusy;

    /// <summary>
    /// Does not require a loaded protection identity. The delegated method checks that itself and
    /// reports it in StatusMessage.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGenerateAndProtectEa))]
    private async Task GenerateAndProtectEaAsync()
    {
        if (!EnsureLicensedAction("generate and protect EA"))
            return;

        // Re-checks the stored source itself instead of relying on the CanExecute flag.
        if (string.IsNullOrWhiteSpace(_lastInternalProtectionGeneratedSource))
        {
            StatusMessage = "Generate an EA in this module first (Hedge, Portfolio, or Injector), then use Generate & Protect.";
            return;
        }

        // Called directly rather than through the command, so CanProtectGeneratedEa is not
        // consulted and the method's own checks apply. Both commands are then refreshed so their
        // buttons reflect the new state.
        await ProtectGeneratedEaAsync().ConfigureAwait(true);
        GenerateAndProtectEaCommand.NotifyCanExecuteChanged();
        ProtectGeneratedEaCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Protects the EA generated in whichever module is active (Hedge, Portfolio, or
    /// Injector) using the protection settings configured in the Protection tab.
    /// </summary>
    private bool CanProtectGeneratedEa() => HasInternalGeneratedProtectionSource && ProtectionIdentityLoaded && !IsBusy;

    /// <summary>
    /// Enabled only with generated source, a loaded identity and no busy operation. The body
    /// repeats the first two checks.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanProtectGeneratedEa))]
    private async Task ProtectGeneratedEaAsync()
    {
        if (!EnsureLicensedAction("protect generated EA without MQ5 export"))
            return;

        if (string.IsNullOrWhiteSpace(_lastInternalProtectionGeneratedSource))
        {
            StatusMessage = "Generate an EA in this module first.";
            return;
        }

        if (!ProtectionIdentityLoaded)
        {
            StatusMessage = "Activate the protection identity first.";
            return;
        }

        // The name falls back from the inject name, to the EA name, to a fixed default.
        // Validation's empty-name check therefore cannot fail here, but the 128-character limit
        // still can.
        if (string.IsNullOrWhiteSpace(ProtectionInjectEaName))
            ProtectionInjectEaName = string.IsNullOrWhiteSpace(ProtectionEaName) ? "SELNOTO-Protected-EA" : ProtectionEaName;

        if (!ValidateProtectionInputs(forInjection: true))
            return;

        // The null-forgiving operator is justified by the blank check above.
        var sourceToProtect = _lastInternalProtectionGeneratedSource!;
        var fileName = string.IsNullOrWhiteSpace(ProtectionFileName) ? "SELNOTO-Protected-EA.mq5" : ProtectionFileName;
        // The await captures the UI context, as ConfigureAwait(true) does elsewhere.
        await InjectProtectionSourceAsync(sourceToProtect, fileName);
    }

    private bool CanExportProtectedSource() => ShowProtectionSourceOutput && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanExportProtectedSource))]
    private async Task SaveProtectionOutput()
    {
        // The export policy is checked before the license, and both must pass.
        if (!EnsureSourceExportAllowed($"{nameof(SaveProtectionOutput)}"))
            return;
        if (!EnsureLicensedAction("protected EA export"))
            return;
        await SaveTextFileAsync(ProtectionOutput, ProtectionOutputFileName, "MQL5 (*.mq5)|*.mq5|All files (*.*)|*.*");
    }

    [RelayCommand(CanExecute = nameof(CanExportProtectedSource))]
    private async Task CopyProtectionOutput()
    {
        if (!EnsureSourceExportAllowed($"{nameof(CopyProtectionOutput)}"))
            return;
        if (!EnsureLicensedAction("protected EA export"))
            return;
        await CopyTextAsync(ProtectionOutput);
    }

    /// <summary>
    /// Each toggle also needs source export allowed and output present, so it stays disabled
    /// otherwise.
    /// </summary>
    private bool CanToggleHedgeOutput() => CanExportSource && HasHedgeOutput && !IsBusy;
    [RelayCommand(CanExecute = nameof(CanToggleHedgeOutput))]
    private void ToggleHedgeOutput() => HedgeOutputVisible = !HedgeOutputVisible;

    private bool CanToggleInjectorOutput() => CanExportSource && HasInjectorOutput && !IsBusy;
    [RelayCommand(CanExecute = nameof(CanToggleInjectorOutput))]
    private void ToggleInjectorOutput() => InjectorOutputVisible = !InjectorOutputVisible;

    private bool CanToggleProtectionOutput() => CanExportSource && HasProtectionOutput && !IsBusy;
    [RelayCommand(CanExecute = nameof(CanToggleProtectionOutput))]
    private void ToggleProtectionOutput() => ProtectionOutputVisible = !ProtectionOutputVisible;

    /// <summary>
    /// The preview commands check the license before the export policy, the reverse of the
    /// Save/Copy output commands.
    /// </summary>
    private bool CanCopyProtectionPreview() => HasProtectionPreview && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanCopyProtectionPreview))]
    private void ToggleProtectionPreview()
    {
        if (!EnsureLicensedAction("protected-code preview"))
            return;
        if (!EnsureSourceExportAllowed("protected-code preview"))
            return;
        ProtectionPreviewVisible = !ProtectionPreviewVisible;
    }

    [RelayCommand(CanExecute = nameof(CanCopyProtectionPreview))]
    private async Task CopyProtectionPreview()
    {
        if (!EnsureLicensedAction("protected-code preview export"))
            return;
        if (!EnsureSourceExportAllowed("protected-code preview export"))
            return;
        await CopyTextAsync(ProtectionPreview);
    }

    [RelayCommand]
    private void UpdateDescriptionPreview()
    {
        // Normalizes first, so the budget and preview reflect the stored lines.
        NormalizeDescriptionLines();

        var raw = MmDescriptionLines.Select(x => x.Value);
        // Only the first three tuple elements are used. The budget line shows total against a
        // fixed 511 alongside the remaining and line counts.
        var (total, remaining, lines, _, _) = _metadata.UpdateDescBudget(raw, MmDescMode);
        MmDescriptionBudget = $"{total} / 511  -  {remaining} remaining  -  {lines} line(s)";
        MmDescriptionPreview = _metadata.UpdateDescPreview(raw, MmDescMode);
    }

    [RelayCommand]
    private void RemoveDescriptionLine(MetadataDescriptionLine? line)
    {
        if (line is null)
            return;

        // When the last line is removed, an empty placeholder is added back, so the editor always
        // has one row.
        MmDescriptionLines.Remove(line);
        if (MmDescriptionLines.Count == 0)
            MmDescriptionLines.Add(new MetadataDescriptionLine(string.Empty));
        UpdateDescriptionPreview();
    }

    [RelayCommand]
    private void AddDescriptionLine()
    {
        // AddDescLine may decline to add. A line is appended only when the returned list grew, and
        // it takes the last returned value.
        var validated = _metadata.AddDescLine(
            MmDescriptionLines.Select(x => x.Value), MmDescMode, string.Empty);
        if (validated.Count > MmDescriptionLines.Count)
            MmDescriptionLines.Add(new MetadataDescriptionLine(validated[^1]));
        UpdateDescriptionPreview();
    }

    private void DescriptionLines_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Each added line gets a Value-change handler, and each removed line loses it. This keeps
        // detached lines from driving normalization.
        if (e.NewItems is not null)
        {
            foreach (var item in e.NewItems.OfType<MetadataDescriptionLine>())
                item.PropertyChanged += DescriptionLine_PropertyChanged;
        }

        if (e.OldItems is not null)
        {
            foreach (var item in e.OldItems.OfType<MetadataDescriptionLine>())
                item.PropertyChanged -= DescriptionLine_PropertyChanged;
        }

        // Any structural change, including the RemoveAt calls during normalization, notifies the
        // injector.
        NotifyInjectorOptionChanged();
    }

    private void DescriptionLine_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Changes to any property other than Value are ignored.
        if (!string.Equals(e.PropertyName, nameof(MetadataDescriptionLine.Value), StringComparison.Ordinal))
            return;

        // Normalizing writes Value on lines, which re-enters this handler. Those nested calls find
        // the guard set and skip normalizing, but still refresh the preview and notify.
        NormalizeDescriptionLines();
        UpdateDescriptionPreview();
        NotifyInjectorOptionChanged();
    }

    private void NormalizeDescriptionLines()
    {
        // Prevents recursion while this method is itself rewriting line values.
        if (_normalizingDescriptionLines)
            return;

        _normalizingDescriptionLines = true;
        try
        {
            var raw = MmDescriptionLines.Select(x => x.Value);
            var normalized = _metadata.NormalizeDescLines(raw, MmDescMode);

            // Surplus lines are removed from the end. The loop below indexes existing lines only,
            // so it relies on normalization never returning more lines than it received.
            while (MmDescriptionLines.Count > normalized.Count)
                MmDescriptionLines.RemoveAt(MmDescriptionLines.Count - 1);

            for (var i = 0; i < normalized.Count; i++)
                MmDescriptionLines[i].Value = normalized[i];
        }
        finally
        {
            // The flag is cleared even if normalization throws, so later edits are not silently
            // ignored.
            _normalizingDescriptionLines = false;
        }

    }
    /// <summary>
    /// Only an exact lowercase "mm" selects the MM panel. Anything else, including "MM", uses the
    /// portfolio panel.
    /// </summary>
    public DashboardSettings ReadCurrentDashboardSettings(string? panelOverride = null)
    {
        var pane = string.IsNullOrWhiteSpace(panelOverride) ? DashboardPanel : panelOverride;
        var isMm = string.Equals(pane, "mm", StringComparison.Ordinal);

        // Both the portfolio and MM fields are always passed, and the panel key tells the reader
        // which set applies.
        IReadOnlyDictionary<string, object?> values = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["panel"] = isMm ? "mm" : "portfolio",
            ["enhDashboard"] = PortfolioDashboardEnabled,
            ["pbDashboard_DefOn"] = PortfolioDashboardDefaultOn,
            ["eaDashDisplayName"] = PortfolioDashboardDisplayName,
            ["enhDashName"] = PortfolioDashboardObjectName,
            ["enhDashDailyLossPct"] = PortfolioDashboardDailyLoss,
            ["enhDashMaxDDPct"] = PortfolioDashboardMaxDd,
            ["enhDashMarginWarn"] = PortfolioDashboardMarginWarn,
            ["enhDashMarginLock"] = PortfolioDashboardMarginLock,
            ["enhDashMaxRisk"] = PortfolioDashboardMaxRisk,
            ["enhDashPosX"] = PortfolioDashboardPosX,
            ["enhDashPosY"] = PortfolioDashboardPosY,
            ["enhDashWidth"] = PortfolioDashboardWidth,
            ["enhDashTimer"] = PortfolioDashboardTimer,
            ["enhDashTheme"] = PortfolioDashboardTheme,
            ["enhDashDefaultTab"] = PortfolioDashboardDefaultTab,
            ["enhDashStatusDur"] = PortfolioDashboardStatusDuration,
            ["enhDashKillSwitch"] = PortfolioDashboardKillSwitch,
            ["enhDashPersist"] = PortfolioDashboardPersist,
            ["enhDashStatusBar"] = PortfolioDashboardStatusBar,
            ["enhDashTiledStart"] = PortfolioDashboardTiledStart,
            ["enh_Dashboard"] = MmDashboardEnabled,
            ["mmDashboard_DefOn"] = MmDashboardDefaultOn,
            ["mm-eaDashDisplayName"] = MmDashboardDisplayName,
            ["enh_Dash_Name"] = MmDashboardNameFallback,
            ["enh_DashDailyLoss"] = MmDashboardDailyLoss,
            ["enh_DashMaxDD"] = MmDashboardMaxDd,
            ["enh_DashMarginWarn"] = MmDashboardMarginWarn,
            ["enh_DashMarginLock"] = MmDashboardMarginLock,
            ["enh_DashMaxRisk"] = MmDashboardMaxRisk,
            ["enh_DashPosX"] = MmDashboardPosX,
            ["enh_DashPosY"] = MmDashboardPosY,
            ["enh_DashWidth"] = MmDashboardWidth,
            ["enh_DashTimer"] = MmDashboardTimer,
            ["enh_Dash_Theme"] = MmDashboardTheme,
            ["enh_Dash_DefaultTab"] = MmDashboardDefaultTab,
            ["enh_Dash_StatusDur"] = MmDashboardStatusDuration,
            ["enh_Dash_KillSwitch"] = MmDashboardKillSwitch,
            ["enh_Dash_Persist"] = MmDashboardPersist,
            ["enh_Dash_StatusBar"] = MmDashboardStatusBar,
            ["enh_Dash_TiledStart"] = MmDashboardTiledStart,
        };
        // The record is copied with DeveloperName set. The MM panel always gets an empty developer
        // name.
        DashboardSettings settings = _dashboard.ReadDashSettings(isMm ? "mm" : "portfolio", values) with
        {
            DeveloperName = isMm ? string.Empty : PortfolioDashboardDeveloperName,
        };
        // Updates the summary as a side effect. MaxRisk prints with up to two decimals, so 2.5
        // shows as "2.5" and 3 as "3".
        DashboardSettingsSummary =
            $"Live dashboard settings: {(isMm ? "MM" : "Portfolio")}  -  {settings.Name}  -  timer {settings.Timer}s  -  risk {settings.MaxRisk:0.##}%";
        return settings;
    }

    /// <summary>
    /// The return value is discarded, and the command exists for the summary side effect.
    /// </summary>
    [RelayCommand]
    private void RefreshDashboardSettings() => ReadCurrentDashboardSettings();

    [RelayCommand]
    private async Task SaveFullConfig()
    {
        var config = BuildFullConfig();
        // The configuration is written to a chosen file and then persisted under a fixed key.
        await SaveConfigToFileAsync(config, "SELNOTO_EA_FullConfig.json");
        await _configPersistence.SaveAsync("ea-enhancer-full-config", config);
        StatusMessage = "Full EA Enhancer configuration saved.";
    }

    [RelayCommand]
    private async Task LoadFullConfigAsync()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "JSON configuration (*.json)|*.json|All files (*.*)|*.*",
        };
        // ShowDialog returns a nullable bool, so both false and null count as cancelled.
        if (dialog.ShowDialog() != true)
            return;

        var sourceName = Path.GetFileName(dialog.FileName);
        // Breadcrumbs mark each stage, so a crash log shows how far the import got.
        AlraRen.Engine.Shared.CrashBreadcrumbs.Mark("Import.LoadFullConfigAsync:start", sourceName);

        try
        {
            // File I/O + JSON parse run off the UI thread.
            AlraRen.Engine.Shared.CrashBreadcrumbs.Mark("Import.LoadFullConfigAsync:before-read", sourceName);
            var configPath = dialog.FileName;
            var (full, legacyPanels) = await Task.Run(() =>
            {
                // The read is capped at 16 MiB, so an oversized file throws instead of loading.
                var raw = AlraRen.Engine.Shared.BoundedFileReader.ReadAllText(configPath, 16777216L);
                // The document is parsed only to inspect the root, then disposed. The full format
                // is deserialized again from the raw text.
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException("Configuration root must be a JSON object.");
                // A "Tabs" property in either casing marks the full format.
                if (root.TryGetProperty("Tabs", out _) || root.TryGetProperty("tabs", out _))
                {
                    var parsed = JsonSerializer.Deserialize<EaEnhancerConfigFile>(raw, _jsonOptions)
                                 ?? throw new InvalidDataException("Empty configuration.");
                    return (parsed, null);
                }
                var panels = new List<Dictionary<string, JsonElement>>();
                // The legacy format is read from up to four pane objects, in this order. Missing
                // or non-object panes are skipped.
                foreach (var key in new[] { "paneHedge", "panePortfolio", "paneMm", "paneProtection" })
                {
                    if (root.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.Object)
                    {
                        var parsed = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(p.GetRawText(), _jsonOptions);
                        if (parsed is not null) panels.Add(parsed);
                    }
                }
                // The cast gives the tuple a nullable first element, so both branches share one
                // type.
                return ((EaEnhancerConfigFile?)null, panels);
            }).ConfigureAwait(true);
            AlraRen.Engine.Shared.CrashBreadcrumbs.Mark("Import.LoadFullConfigAsync:after-read", sourceName);
            AlraRen.Engine.Shared.CrashBreadcrumbs.Mark("Import.LoadFullConfigAsync:before-ui-update", sourceName);

            if (full is not null)
            {
                // The full format is applied as is. Legacy panes are applied in order, and the
                // current state is rebuilt into the full format.
                ApplyFullConfig(full);
            }
            else
            {
                // The null-coalescing empty collection guards against a null pane list.
                foreach (var dict in legacyPanels ?? [])
                    ApplyDictionary(dict);
                full = BuildFullConfig();
            }

            // Persisted under the same key SaveFullConfig uses, so a legacy import is stored in
            // the full format.
            await _configPersistence.SaveAsync("ea-enhancer-full-config", full);
            StatusMessage = "Full configuration loaded.";
            AlraRen.Engine.Shared.CrashBreadcrumbs.Mark("Import.LoadFullConfigAsync:after-ui-update", sourceName);
            AlraRen.Engine.Shared.CrashBreadcrumbs.Mark("Import.LoadFullConfigAsync:complete", sourceName);
        }
        catch (Exception ex)
        {
            // Any failure, including read, parse and apply errors, is recorded and shown, never
            // rethrown.
            AlraRen.Engine.Shared.CrashBreadcrumbs.Mark("Import.LoadFullConfigAsync:EXCEPTION", ex.ToString());
            StatusMessage = "Configuration load failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task SaveCurrentTabConfig()
    {
        // Example: index 2 gives "EAInjector". Any index outside 0 to 3 falls back to
        // "EAEnhancer".
        var name = SelectedPanelIndex switch
        {
            0 => "HedgeConverter",
            1 => "PortfolioMerge",
            2 => "EAInjector",
            3 => "EAProtection",
            _ => "EAEnhancer",
        };

        // The file holds only the selected tab, but persistence stores the whole configuration.
        // For "EAInjector", the file is "SELNOTO_EAInjector_Config.json" and the key is
        // "ea-enhancer-eainjector".
        var config = BuildFullConfig();
        var scoped = new EaEnhancerConfigFile
        {
            Format = "garradex-selnoto-pro-config",
            Version = 1,
            Scope = name,
            SavedAt = DateTimeOffset.UtcNow,
            Tabs = new Dictionary<string, Dictionary<string, System.Text.Json.JsonElement>>
            {
                [name] = ToJsonDictionary(config, name),
            },
        };

        await SaveConfigToFileAsync(scoped, $"SELNOTO_{name}_Config.json");
        await _configPersistence.SaveAsync($"ea-enhancer-{name.ToLowerInvariant()}", config);
        StatusMessage = $"{name} configuration saved.";
    }
}

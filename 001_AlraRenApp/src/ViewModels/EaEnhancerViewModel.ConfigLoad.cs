/*
 * Loads and saves the enhancer view model's settings as JSON, with each view-model property mapped
 * to a flat string key. LoadCurrentTabConfigAsync asks the user for a file, then reads and parses
 * it on a worker thread. It picks one key/value dictionary out of the file and hands it to
 * ApplyDictionary back on the UI thread. BuildFullConfig goes the other way: it calls
 * ToJsonDictionary once per pane to snapshot the current properties into JsonElement maps keyed by
 * pane name. ApplyDictionary reads every known key from any dictionary it is given and keeps a
 * property's current value when its key is absent or null, so one routine serves every pane.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.Input;
using AlraRen.Engine.Shared;
using System.Collections.Generic;

namespace AlraRen.App.ViewModels;

public partial class EaEnhancerViewModel
{
    #region -- Configuration load --

    // ── Load current tab configuration from JSON file ──────────
    [RelayCommand]
    private async Task LoadCurrentTabConfigAsync()
    {
        // The second filter entry lets the user pick a file with any extension; such a file is
        // still parsed as JSON and rejected below if it does not fit.
        OpenFileDialog dialog = new()
        {
            Filter = "JSON configuration (*.json)|*.json|All files (*.*)|*.*"
        };
        // ShowDialog returns a nullable bool, and both false (cancelled) and null leave the
        // command before any breadcrumb is written or any state changes.
        if (dialog.ShowDialog() != true)
            return;

        // Only the bare file name goes into breadcrumbs; the full path is kept separately for the
        // read.
        string fileName = Path.GetFileName(dialog.FileName);
        CrashBreadcrumbs.Mark("Import.LoadCurrentTabConfigAsync:start", fileName);

        try
        {
            CrashBreadcrumbs.Mark("Import.LoadCurrentTabConfigAsync:before-read", fileName);

            // The pane key is used only when the file has no Tabs section. Example:
            // SelectedPanelIndex 1 gives "panePortfolio", while 2 and any index outside 0 to 3
            // both give "paneMm".
            string pane = SelectedPanelIndex switch
            {
                0 => "paneHedge",
                1 => "panePortfolio",
                2 => "paneMm",
                3 => "paneProtection",
                _ => "paneMm",
            };
            // A plain string local is what the worker lambda captures, so the worker thread never
            // touches the dialog object.
            string configPath = dialog.FileName;

            // Read/validate/deserialize off the UI thread. The UI thread then
            // receives only immutable data and performs the WPF property updates.
            var dict = await Task.Run(async () =>
            {
                // Passes a size limit of 16 * 1024 * 1024 = 16,777,216 to BoundedFileReader.
                // ConfigureAwait(false) keeps the rest of the lambda on the thread pool.
                string json = await BoundedFileReader.ReadAllTextAsync(configPath, 16L * 1024 * 1024).ConfigureAwait(false);
                // The text is parsed once as a DOM just to check the root kind and find the pane
                // element. The document is disposed when the lambda ends, after the raw text it
                // needs has been copied out.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A file whose root is an array or a scalar fails here, and the exception ends up
                // in the catch block below as a status message.
                if (root.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException("Configuration root must be a JSON object.");

                // A full save written from BuildFullConfig deserializes with Tabs set. In that
                // case the first dictionary Tabs enumerates is returned, whatever pane is
                // selected. An empty Tabs object yields an empty dictionary, so ApplyDictionary
                // keeps every current value.
                var config = JsonSerializer.Deserialize<EaEnhancerConfigFile>(json, _jsonOptions);
                if (config?.Tabs is not null)
                    return config.Tabs.Values.FirstOrDefault() ?? new Dictionary<string, JsonElement>();

                // This is the fallback for files keyed directly by pane name at the root. A
                // missing pane key and a pane value that is not an object both end in the same
                // error.
                if (!root.TryGetProperty(pane, out var paneElement)
                    || paneElement.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException("Not a recognized SELNOTO Pro or HTML GARRADEXConfig file.");

                // Re-serializes only the pane object into a string-to-JsonElement map, so keys
                // from other panes in the same file are never applied.
                return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(paneElement.GetRawText(), _jsonOptions)
                    ?? new Dictionary<string, JsonElement>();
            }).ConfigureAwait(true);

            // The await above resumes with ConfigureAwait(true), so from here on the code runs on
            // the captured UI context. That is required because ApplyDictionary sets bound
            // properties.
            CrashBreadcrumbs.Mark("Import.LoadCurrentTabConfigAsync:after-read", fileName);
            CrashBreadcrumbs.Mark("Import.LoadCurrentTabConfigAsync:before-ui-update", fileName);
            // ApplyDictionary can throw partway through when a value has the wrong JSON kind.
            // Properties it assigned before the throw keep their new values, and the catch below
            // reports the error.
            ApplyDictionary(dict);
            StatusMessage = "Tab configuration loaded.";
            CrashBreadcrumbs.Mark("Import.LoadCurrentTabConfigAsync:after-ui-update", fileName);
            CrashBreadcrumbs.Mark("Import.LoadCurrentTabConfigAsync:complete", fileName);
        }
        catch (Exception ex)
        {
            // Every failure ends here, including read, parse, InvalidDataException and type errors
            // from ApplyDictionary. The breadcrumb records the full exception text rather than the
            // file name.
            CrashBreadcrumbs.Mark("Import.LoadCurrentTabConfigAsync:EXCEPTION", ex.ToString());
            // Only the exception message reaches the user; the stack trace goes only to the
            // breadcrumb.
            StatusMessage = $"Configuration load failed: {ex.Message}";
        }
    }

    #endregion

    #region -- Serialization helpers --

    /// <summary>
    /// Builds the all-panes file that LoadCurrentTabConfigAsync recognises through its Tabs
    /// property. Each pane's dictionary comes from ToJsonDictionary, which picks its branch from
    /// the name string alone.
    /// </summary>
    private EaEnhancerConfigFile BuildFullConfig()
    {
        // Format, Version and Scope are fixed markers for this file type. SavedAt is taken in UTC
        // at the moment of the call.
        return new EaEnhancerConfigFile
        {
            Format = "garradex-selnoto-pro-config",
            Version = 1,
            Scope = "all",
            SavedAt = DateTimeOffset.UtcNow,
            Tabs = new Dictionary<string, Dictionary<string, JsonElement>>(StringComparer.Ordinal)
            {
                ["paneHedge"] = ToJsonDictionary(null!, "HedgeConverter"),
                ["paneMm"] = ToJsonDictionary(null!, "EAInjector"),
                ["paneProtection"] = ToJsonDictionary(null!, "EAProtection"),
                ["panePortfolio"] = ToJsonDictionary(null!, "PortfolioMerge"),
            }
        };
    }

    /// <summary>
    /// Chooses one branch by case-insensitive substring tests in a fixed order: Hedge, then
    /// Injector, then Protection, and anything else falls through to Portfolio Merge. Example:
    /// "PortfolioMerge" matches none of the first three, so it reaches the last branch.
    /// </summary>
    private Dictionary<string, JsonElement> ToJsonDictionary(EaEnhancerConfigFile? config, string name)
    {
        // Values are gathered as objects first, so ints, doubles, strings and snapshot values of
        // any type can share one map. They are converted to JsonElement in the last step.
        var d = new Dictionary<string, object?>(StringComparer.Ordinal);

        // Write all current property values into the dictionary
        if (name.Contains("Hedge", StringComparison.OrdinalIgnoreCase))
        {
            // hb-suffix is saved in the Hedge pane, but ApplyDictionary reads every key from
            // whichever dictionary it gets, so the pane grouping here does not limit where a key
            // is applied.
            d["hopt1"] = Hopt1; d["hopt2"] = Hopt2; d["hopt3"] = Hopt3; d["hopt4"] = Hopt4;
            d["hopt5"] = Hopt5; d["hopt6"] = Hopt6; d["hopt7"] = Hopt7; d["hb-suffix"] = BulkSuffix;
        }
        else if (name.Contains("Injector", StringComparison.OrdinalIgnoreCase))
        {
            // Each key written here must match the key ApplyDictionary reads. A key renamed on
            // only one side is silently kept at its current value on load, because missing keys
            // fall back to the current property.
            d["enh_HUD_Disable"] = EnhHudDisable;
            d["mm_Enable"] = MmEnable; d["mm_Method"] = MmMethod;
            d["mm_FixedSize"] = MmFixedSize;
            d["mm_RiskPctEquity"] = MmRiskPctEquity; d["mm_SLPtsEquity"] = MmSlPtsEquity;
            d["mm_RiskPctBalance"] = MmRiskPctBalance; d["mm_SLPtsBalance"] = MmSlPtsBalance;
            d["mm_BaseEquity"] = MmBaseEquity; d["mm_BaseLotSize"] = MmBaseLotSize;
            d["mm_PropMode"] = MmPropMode; d["mm_MinLots"] = MmMinLots;
            d["mm_MaxLots"] = MmMaxLots; d["mm_LotsIfNoMM"] = MmLotsIfNoMm;
            d["mm_Decimals"] = MmDecimals;
            d["mm_MartLotsStart"] = MmMartLotsStart; d["mm_MartMultiplier"] = MmMartMultiplier;
            d["mm_MartMaxRiskReset"] = MmMartMaxRiskReset; d["mm_MartMaxSteps"] = MmMartMaxSteps;
            d["mm_MartSlPtsFallback"] = MmMartSlPtsFallback; d["mm_MartSeparateByDir"] = MmMartSeparateByDir;
            d["mm_MartScopeMode"] = MmMartScopeMode; d["mm_AllowMartingale"] = MmAllowMartingale;
            d["enh_Verbose"] = EnhVerbose;
            d["enh_GlobalNBars"] = EnhGlobalNBars; d["enh_GlobalNBars_Count"] = EnhGlobalNBarsCount;
            d["enh_GlobalExits"] = EnhGlobalExits; d["enh_GlobalExits_SL"] = EnhGlobalExitsSl;
            d["enh_GlobalExits_TP"] = EnhGlobalExitsTp; d["enh_GlobalExits_BE"] = EnhGlobalExitsBe;
            // Always saved as false, and ApplyDictionary sets EnhGlobalRegime to false regardless
            // of the file, so this setting never round-trips.
            d["enh_GlobalRegime"] = false; // always false
            d["mm-eaOutputName"] = MmOutputName;
            d["mm-iconEnable"] = MmIconEnable; d["mm-iconFilename"] = MmIconFilename;
            d["mm-iconSourcePath"] = MmIconSourcePath;
            d["mm-descEnable"] = MmDescEnable; d["mm-descMode"] = MmDescMode;

            // Enhancement checkboxes / parameters
            foreach (KeyValuePair<string, object> kv in InjectorEnhancements.GetEnhancementOptionsSnapshot())
                d[kv.Key] = kv.Value;

            // Dashboard 1 (Portfolio) — flat "dash-pf-*" keys
            d["dash-panel"] = DashboardPanel;
            // These fixed dashboard keys are written after the enhancement snapshot. If the
            // snapshot held a key with the same name, the later indexer assignment here would
            // overwrite it.
            d["dash-pf-enabled"] = PortfolioDashboardEnabled;
            d["dash-pf-defaultOn"] = PortfolioDashboardDefaultOn;
            d["dash-pf-displayName"] = PortfolioDashboardDisplayName;
            d["dash-pf-objectName"] = PortfolioDashboardObjectName;
            d["dash-pf-developerName"] = PortfolioDashboardDeveloperName;
            d["dash-pf-dailyLoss"] = PortfolioDashboardDailyLoss;
            d["dash-pf-maxDD"] = PortfolioDashboardMaxDd;
            d["dash-pf-marginWarn"] = PortfolioDashboardMarginWarn;
            d["dash-pf-marginLock"] = PortfolioDashboardMarginLock;
            d["dash-pf-maxRisk"] = PortfolioDashboardMaxRisk;
            d["dash-pf-posX"] = PortfolioDashboardPosX;
            d["dash-pf-posY"] = PortfolioDashboardPosY;
            d["dash-pf-width"] = PortfolioDashboardWidth;
            d["dash-pf-timer"] = PortfolioDashboardTimer;
            d["dash-pf-theme"] = PortfolioDashboardTheme;
            d["dash-pf-defaultTab"] = PortfolioDashboardDefaultTab;
            d["dash-pf-statusDur"] = PortfolioDashboardStatusDuration;
            d["dash-pf-killSwitch"] = PortfolioDashboardKillSwitch;
            d["dash-pf-persist"] = PortfolioDashboardPersist;
            d["dash-pf-statusBar"] = PortfolioDashboardStatusBar;
            d["dash-pf-tiledStart"] = PortfolioDashboardTiledStart;

            // Dashboard 2 (MM)
            d["dash-mm-enabled"] = MmDashboardEnabled;
            // The MM dashboard has a name-fallback key instead of the Portfolio dashboard's
            // object-name and developer-name keys. Otherwise the two key sets match one for one.
            d["dash-mm-defaultOn"] = MmDashboardDefaultOn;
            d["dash-mm-displayName"] = MmDashboardDisplayName;
            d["dash-mm-nameFallback"] = MmDashboardNameFallback;
            d["dash-mm-dailyLoss"] = MmDashboardDailyLoss;
            d["dash-mm-maxDD"] = MmDashboardMaxDd;
            d["dash-mm-marginWarn"] = MmDashboardMarginWarn;
            d["dash-mm-marginLock"] = MmDashboardMarginLock;
            d["dash-mm-maxRisk"] = MmDashboardMaxRisk;
            d["dash-mm-posX"] = MmDashboardPosX;
            d["dash-mm-posY"] = MmDashboardPosY;
            d["dash-mm-width"] = MmDashboardWidth;
            d["dash-mm-timer"] = MmDashboardTimer;
            d["dash-mm-theme"] = MmDashboardTheme;
            d["dash-mm-defaultTab"] = MmDashboardDefaultTab;
            d["dash-mm-statusDur"] = MmDashboardStatusDuration;
            d["dash-mm-killSwitch"] = MmDashboardKillSwitch;
            d["dash-mm-persist"] = MmDashboardPersist;
            d["dash-mm-statusBar"] = MmDashboardStatusBar;
            d["dash-mm-tiledStart"] = MmDashboardTiledStart;
        }
        else if (name.Contains("Protection", StringComparison.OrdinalIgnoreCase))
        {
            // The Protection branch saves mostly strings as they stand. Tick interval, timer
            // seconds, warn days and dead-function count are ints, and the layer and enforcement
            // flags are bools.
            d["prot-brand"] = ProtectionBrand;
            d["prot-ledgerSearch"] = ProtectionLedgerSearch;
            d["prot-salt"] = ProtectionSalt;
            d["prot-renewType"] = ProtectionRenewalLicenseType;
            d["prot-renewExpiry"] = ProtectionRenewalExpiry;
            d["prot-renewNote"] = ProtectionRenewalNote;
            d["prot-genAccount"] = ProtectionAccount;
            d["prot-genEAName"] = ProtectionEaName;
            d["prot-injectEAName"] = ProtectionInjectEaName;
            d["prot-genBroker"] = ProtectionBroker;
            d["prot-genServer"] = ProtectionServer;
            d["prot-genLicType"] = ProtectionLicenseType;
            // The expiry is written as a year-month-day string rather than a serialized date
            // value.
            d["prot-genExpiry"] = ProtectionExpiry.ToString("yyyy-MM-dd");
            d["prot-genCustomer"] = ProtectionCustomer;
            d["prot-genEmail"] = ProtectionEmail;
            d["prot-injectVarName"] = ProtectionVariableName;
            d["prot-injectLockMode"] = ProtectionLockMode;
            d["prot-injectFailMode"] = ProtectionFailMode;
            d["prot-injectTickInterval"] = ProtectionTickInterval;
            d["prot-injectTimerSec"] = ProtectionTimerSeconds;
            d["prot-hLayer1"] = ProtectionLayer1;
            d["prot-hLayer2"] = ProtectionLayer2;
            d["prot-hLayer3"] = ProtectionLayer3;
            d["prot-hLayer4"] = ProtectionLayer4;
            d["prot-hLayer5"] = ProtectionLayer5;
            d["prot-hLayer6"] = ProtectionLayer6;
            d["prot-hLayer7"] = ProtectionLayer7;
            d["prot-hLayer8"] = ProtectionLayer8;
            d["prot-hLayer9"] = ProtectionLayer9;
            d["prot-hLayer10"] = ProtectionLayer10;
            d["prot-hExpiry"] = ProtectionExpiryEnforcement;
            d["prot-hClockRollback"] = ProtectionClockRollback;
            d["prot-hLogInit"] = ProtectionLogInit;
            d["prot-preservePositionManagement"] = ProtectionPreserveExistingPositionManagement;
            d["prot-deadFnCount"] = ProtectionDeadFunctions;
            d["prot-warnDays"] = ProtectionWarnDays;
        }
        else
        {
            // Portfolio Merge tab — basic settings + enhancements
            d["p-baseMagic"] = PortfolioMerge.BaseMagic;
            // Basic merge settings are read from the PortfolioMerge object, which is the live
            // source for this tab.
            d["p-autoHedge"] = PortfolioMerge.AutoHedge;
            d["p-symbolOverrides"] = PortfolioMerge.SymbolOverrides;
            d["p-periodOverrides"] = PortfolioMerge.PeriodOverrides;
            d["p-outputName"] = PortfolioMerge.OutputFileName;

            // Sync legacy Portfolio Basic properties from the merge tab
            PortfolioBaseMagic = PortfolioMerge.BaseMagic;
            // Saving has a side effect here: the legacy Portfolio properties are overwritten from
            // PortfolioMerge, so BuildFullConfig changes view-model state. On load the flow runs
            // the other way, through the legacy properties and then
            // SyncLegacyPortfolioPrefsIntoMerge.
            PortfolioAutoHedge = PortfolioMerge.AutoHedge;
            PortfolioSymbolOverrides = PortfolioMerge.SymbolOverrides;
            PortfolioPeriodOverrides = PortfolioMerge.PeriodOverrides;
            PortfolioOutputFileName = PortfolioMerge.OutputFileName;

            // Merge enhancement options + advanced enhancements
            foreach (KeyValuePair<string, object> kv in PortfolioMerge.GetEnhancementOptionsSnapshot())
                d[kv.Key] = kv.Value;
            // The advanced dictionary is merged after the enhancement options, so any key present
            // in both keeps the advanced value.
            foreach (KeyValuePair<string, object> kv in PortfolioMerge.GetAdvancedEnhancementsDictionary())
                d[kv.Key] = kv.Value;
        }

        // Each value is serialized with the shared _jsonOptions into a standalone JsonElement. The
        // result uses ordinal keys, so "mm_Enable" and "MM_ENABLE" would count as different keys.
        return d.ToDictionary(k => k.Key, k => JsonSerializer.SerializeToElement(k.Value, _jsonOptions), StringComparer.Ordinal);
    }

    /// <summary>Turns a saved JSON value into the plain value the enhancement snapshots take.</summary>
    private static object? ConvertJsonValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => value.TryGetInt32(out int number) ? number : value.GetDouble(),
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        _ => value.GetRawText(),
    };

    /// <summary>
    /// Applies every tab's dictionary in turn. Because each call reads all known keys, a later tab
    /// changes only the keys it contains and leaves values set by earlier tabs alone. A null Tabs
    /// applies nothing.
    /// </summary>
    private void ApplyFullConfig(EaEnhancerConfigFile config)
    {
        // Each tab's dictionary is applied in full, so EnhGlobalRegime is forced false and the
        // description preview is refreshed once per tab.
        foreach (var kv in config.Tabs ?? new Dictionary<string, Dictionary<string, JsonElement>>())
            ApplyDictionary(kv.Value);
    }

    /// <summary>
    /// Works for a single pane, a full file's tab or an empty map. Any key it does not know is
    /// ignored by the typed reads below, though it still reaches the enhancement snapshots.
    /// </summary>
    private void ApplyDictionary(IReadOnlyDictionary<string, JsonElement> d)
    {
        // The four local readers return the fallback, which is always the property's current
        // value, when a key is missing or holds JSON null. A wrong kind throws: "hopt1": "true"
        // makes GetBoolean throw, and 2.5 under an int key makes GetInt32 throw.
        bool B(string key, bool fallback) => d.TryGetValue(key, out var v) && v.ValueKind != JsonValueKind.Null ? v.GetBoolean() : fallback;
        int I(string key, int fallback) => d.TryGetValue(key, out var v) && v.ValueKind != JsonValueKind.Null ? v.GetInt32() : fallback;
        double D(string key, double fallback) => d.TryGetValue(key, out var v) && v.ValueKind != JsonValueKind.Null ? v.GetDouble() : fallback;
        // A string key holding null falls back as well, so a property is never set to null from
        // the file.
        string S(string key, string fallback) => d.TryGetValue(key, out var v) && v.ValueKind != JsonValueKind.Null ? v.GetString() ?? fallback : fallback;

        // Hedge
        Hopt1 = B("hopt1", Hopt1); Hopt2 = B("hopt2", Hopt2); Hopt3 = B("hopt3", Hopt3); Hopt4 = B("hopt4", Hopt4);
        Hopt5 = B("hopt5", Hopt5); Hopt6 = B("hopt6", Hopt6); Hopt7 = B("hopt7", Hopt7);

        // Shared enhancement snapshots
        var jsonSnapshot = d.ToDictionary(x => x.Key, x => (object?)ConvertJsonValue(x.Value), StringComparer.OrdinalIgnoreCase);
        // The snapshot uses case-insensitive keys and converts numbers with ConvertJsonValue, so 3
        // becomes int 3 and 2.5 becomes double 2.5. Two keys that differ only by case make
        // ToDictionary throw before anything below is applied.
        InjectorEnhancements.ApplyEnhancementOptionsSnapshot(jsonSnapshot);
        PortfolioMerge.ApplyEnhancementOptionsSnapshot(jsonSnapshot);
        PortfolioMerge.ApplyAdvancedEnhancementsDictionary(jsonSnapshot);

        // INJECTOR
        BulkSuffix = S("hb-suffix", BulkSuffix);
        // The Hedge flags above are applied before the snapshots; everything from here down is
        // applied after them.
        EnhHudDisable = B("enh_HUD_Disable", EnhHudDisable);
        MmEnable = B("mm_Enable", MmEnable); MmMethod = I("mm_Method", MmMethod);
        MmFixedSize = D("mm_FixedSize", MmFixedSize);
        MmRiskPctEquity = D("mm_RiskPctEquity", MmRiskPctEquity); MmSlPtsEquity = I("mm_SLPtsEquity", MmSlPtsEquity);
        MmRiskPctBalance = D("mm_RiskPctBalance", MmRiskPctBalance); MmSlPtsBalance = I("mm_SLPtsBalance", MmSlPtsBalance);
        MmBaseEquity = D("mm_BaseEquity", MmBaseEquity); MmBaseLotSize = D("mm_BaseLotSize", MmBaseLotSize);
        MmPropMode = I("mm_PropMode", MmPropMode); MmMinLots = D("mm_MinLots", MmMinLots);
        MmMaxLots = D("mm_MaxLots", MmMaxLots); MmLotsIfNoMm = D("mm_LotsIfNoMM", MmLotsIfNoMm);
        MmDecimals = I("mm_Decimals", MmDecimals);
        MmMartLotsStart = D("mm_MartLotsStart", MmMartLotsStart); MmMartMultiplier = D("mm_MartMultiplier", MmMartMultiplier);
        MmMartMaxRiskReset = D("mm_MartMaxRiskReset", MmMartMaxRiskReset); MmMartMaxSteps = I("mm_MartMaxSteps", MmMartMaxSteps);
        MmMartSlPtsFallback = I("mm_MartSlPtsFallback", MmMartSlPtsFallback);
        MmMartSeparateByDir = B("mm_MartSeparateByDir", MmMartSeparateByDir); MmMartScopeMode = I("mm_MartScopeMode", MmMartScopeMode);
        MmAllowMartingale = B("mm_AllowMartingale", MmAllowMartingale);
        EnhVerbose = B("enh_Verbose", EnhVerbose);
        EnhGlobalNBars = B("enh_GlobalNBars", EnhGlobalNBars); EnhGlobalNBarsCount = I("enh_GlobalNBars_Count", EnhGlobalNBarsCount);
        EnhGlobalExits = B("enh_GlobalExits", EnhGlobalExits); EnhGlobalExitsSl = I("enh_GlobalExits_SL", EnhGlobalExitsSl);
        EnhGlobalExitsTp = I("enh_GlobalExits_TP", EnhGlobalExitsTp); EnhGlobalExitsBe = I("enh_GlobalExits_BE", EnhGlobalExitsBe);
        // Set to false on every load, whatever the file holds, to match the constant false written
        // when saving.
        EnhGlobalRegime = false;
        MmOutputName = S("mm-eaOutputName", MmOutputName);
        MmIconEnable = B("mm-iconEnable", MmIconEnable); MmIconFilename = S("mm-iconFilename", MmIconFilename);
        MmIconSourcePath = S("mm-iconSourcePath", MmIconSourcePath);
        MmDescEnable = B("mm-descEnable", MmDescEnable); MmDescMode = S("mm-descMode", MmDescMode);

        // Dashboard 1 (Portfolio) — flat "dash-pf-*" keys
        DashboardPanel = S("dash-panel", DashboardPanel);
        // The Portfolio dashboard block uses the same flat key names written in ToJsonDictionary's
        // injector branch, with doubles for the money and margin limits and ints for layout and
        // timing.
        PortfolioDashboardEnabled = B("dash-pf-enabled", PortfolioDashboardEnabled);
        PortfolioDashboardDefaultOn = B("dash-pf-defaultOn", PortfolioDashboardDefaultOn);
        PortfolioDashboardDisplayName = S("dash-pf-displayName", PortfolioDashboardDisplayName);
        PortfolioDashboardObjectName = S("dash-pf-objectName", PortfolioDashboardObjectName);
        PortfolioDashboardDeveloperName = S("dash-pf-developerName", PortfolioDashboardDeveloperName);
        PortfolioDashboardDailyLoss = D("dash-pf-dailyLoss", PortfolioDashboardDailyLoss);
        PortfolioDashboardMaxDd = D("dash-pf-maxDD", PortfolioDashboardMaxDd);
        PortfolioDashboardMarginWarn = D("dash-pf-marginWarn", PortfolioDashboardMarginWarn);
        PortfolioDashboardMarginLock = D("dash-pf-marginLock", PortfolioDashboardMarginLock);
        PortfolioDashboardMaxRisk = D("dash-pf-maxRisk", PortfolioDashboardMaxRisk);
        PortfolioDashboardPosX = I("dash-pf-posX", PortfolioDashboardPosX);
        PortfolioDashboardPosY = I("dash-pf-posY", PortfolioDashboardPosY);
        PortfolioDashboardWidth = I("dash-pf-width", PortfolioDashboardWidth);
        PortfolioDashboardTimer = I("dash-pf-timer", PortfolioDashboardTimer);
        PortfolioDashboardTheme = I("dash-pf-theme", PortfolioDashboardTheme);
        PortfolioDashboardDefaultTab = I("dash-pf-defaultTab", PortfolioDashboardDefaultTab);
        PortfolioDashboardStatusDuration = I("dash-pf-statusDur", PortfolioDashboardStatusDuration);
        PortfolioDashboardKillSwitch = B("dash-pf-killSwitch", PortfolioDashboardKillSwitch);
        PortfolioDashboardPersist = B("dash-pf-persist", PortfolioDashboardPersist);
        PortfolioDashboardStatusBar = B("dash-pf-statusBar", PortfolioDashboardStatusBar);
        PortfolioDashboardTiledStart = B("dash-pf-tiledStart", PortfolioDashboardTiledStart);

        // Dashboard 2 (MM)
        MmDashboardEnabled = B("dash-mm-enabled", MmDashboardEnabled);
        MmDashboardDefaultOn = B("dash-mm-defaultOn", MmDashboardDefaultOn);
        MmDashboardDisplayName = S("dash-mm-displayName", MmDashboardDisplayName);
        MmDashboardNameFallback = S("dash-mm-nameFallback", MmDashboardNameFallback);
        MmDashboardDailyLoss = D("dash-mm-dailyLoss", MmDashboardDailyLoss);
        MmDashboardMaxDd = D("dash-mm-maxDD", MmDashboardMaxDd);
        MmDashboardMarginWarn = D("dash-mm-marginWarn", MmDashboardMarginWarn);
        MmDashboardMarginLock = D("dash-mm-marginLock", MmDashboardMarginLock);
        MmDashboardMaxRisk = D("dash-mm-maxRisk", MmDashboardMaxRisk);
        MmDashboardPosX = I("dash-mm-posX", MmDashboardPosX);
        MmDashboardPosY = I("dash-mm-posY", MmDashboardPosY);
        MmDashboardWidth = I("dash-mm-width", MmDashboardWidth);
        MmDashboardTimer = I("dash-mm-timer", MmDashboardTimer);
        MmDashboardTheme = I("dash-mm-theme", MmDashboardTheme);
        MmDashboardDefaultTab = I("dash-mm-defaultTab", MmDashboardDefaultTab);
        MmDashboardStatusDuration = I("dash-mm-statusDur", MmDashboardStatusDuration);
        MmDashboardKillSwitch = B("dash-mm-killSwitch", MmDashboardKillSwitch);
        MmDashboardPersist = B("dash-mm-persist", MmDashboardPersist);
        MmDashboardStatusBar = B("dash-mm-statusBar", MmDashboardStatusBar);
        MmDashboardTiledStart = B("dash-mm-tiledStart", MmDashboardTiledStart);

        // PROTECTION
        ProtectionBrand = S("prot-brand", ProtectionBrand);
        // Protection strings go through S, so an absent or null value keeps the current text
        // rather than clearing it.
        ProtectionLedgerSearch = S("prot-ledgerSearch", ProtectionLedgerSearch);
        ProtectionSalt = S("prot-salt", ProtectionSalt);
        ProtectionRenewalLicenseType = S("prot-renewType", ProtectionRenewalLicenseType);
        ProtectionRenewalExpiry = S("prot-renewExpiry", ProtectionRenewalExpiry);
        ProtectionRenewalNote = S("prot-renewNote", ProtectionRenewalNote);
        ProtectionAccount = S("prot-genAccount", ProtectionAccount);
        ProtectionEaName = S("prot-genEAName", ProtectionEaName);
        ProtectionInjectEaName = S("prot-injectEAName", ProtectionInjectEaName);
        ProtectionBroker = S("prot-genBroker", ProtectionBroker);
        ProtectionServer = S("prot-genServer", ProtectionServer);
        ProtectionLicenseType = S("prot-genLicType", ProtectionLicenseType);
        ProtectionCustomer = S("prot-genCustomer", ProtectionCustomer);
        ProtectionEmail = S("prot-genEmail", ProtectionEmail);
        ProtectionVariableName = S("prot-injectVarName", ProtectionVariableName);
        ProtectionLockMode = S("prot-injectLockMode", ProtectionLockMode);
        ProtectionFailMode = S("prot-injectFailMode", ProtectionFailMode);
        // The tick interval and timer seconds must be JSON integers that fit Int32; a fractional
        // number makes GetInt32 throw and stops the load here.
        ProtectionTickInterval = I("prot-injectTickInterval", ProtectionTickInterval);
        ProtectionTimerSeconds = I("prot-injectTimerSec", ProtectionTimerSeconds);
        ProtectionLayer1 = B("prot-hLayer1", ProtectionLayer1); ProtectionLayer2 = B("prot-hLayer2", ProtectionLayer2);
        ProtectionLayer3 = B("prot-hLayer3", ProtectionLayer3); ProtectionLayer4 = B("prot-hLayer4", ProtectionLayer4);
        ProtectionLayer5 = B("prot-hLayer5", ProtectionLayer5); ProtectionLayer6 = B("prot-hLayer6", ProtectionLayer6);
        ProtectionLayer7 = B("prot-hLayer7", ProtectionLayer7); ProtectionLayer8 = B("prot-hLayer8", ProtectionLayer8);
        ProtectionLayer9 = B("prot-hLayer9", ProtectionLayer9); ProtectionLayer10 = B("prot-hLayer10", ProtectionLayer10);
        ProtectionExpiryEnforcement = B("prot-hExpiry", ProtectionExpiryEnforcement);
        ProtectionClockRollback = B("prot-hClockRollback", ProtectionClockRollback);
        ProtectionLogInit = B("prot-hLogInit", ProtectionLogInit);
        ProtectionPreserveExistingPositionManagement = B("prot-preservePositionManagement", ProtectionPreserveExistingPositionManagement);
        ProtectionDeadFunctions = I("prot-deadFnCount", ProtectionDeadFunctions);
        ProtectionWarnDays = I("prot-warnDays", ProtectionWarnDays);

        // PORTFOLIO MERGE
        // Basic settings — imported into the legacy VM properties
        PortfolioBaseMagic = I("p-baseMagic", PortfolioBaseMagic);
        // These four settings land in the legacy properties first, the reverse of the path
        // ToJsonDictionary takes when saving.
        PortfolioAutoHedge = B("p-autoHedge", PortfolioAutoHedge);
        PortfolioSymbolOverrides = B("p-symbolOverrides", PortfolioSymbolOverrides);
        PortfolioPeriodOverrides = B("p-periodOverrides", PortfolioPeriodOverrides);
        PortfolioOutputFileName = S("p-outputName", PortfolioOutputFileName);
        // Must run after the legacy properties are assigned, so the merge object receives the
        // loaded values rather than the previous ones.
        SyncLegacyPortfolioPrefsIntoMerge();

        // Runs last, so the preview reflects every value loaded above.
        UpdateDescriptionPreview();
    }

    /// <summary>
    /// Normalises CRLF and then any lone CR to LF before splitting, so all three line endings count
    /// the same. Examples: "" gives 0, "a" gives 1, "a\r\nb" gives 2, and "a\n" gives 2 because the
    /// empty piece after a trailing newline is counted.
    /// </summary>
    private static int CountLines(string text)
    {
        return string.IsNullOrEmpty(text)
            ? 0
            : text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Length;
    }

    /// <summary>
    /// The case-insensitive check keeps "Bot.MQ5" as it is. Any other extension is kept and ".mq5"
    /// is added after it, so "Bot.mq4" becomes "Bot.mq4.mq5".
    /// </summary>
    private static string EnsureMq5(string value)
    {
        return value.EndsWith(".mq5", StringComparison.OrdinalIgnoreCase) ? value : value + ".mq5";
    }

    /// <summary>
    /// A blank or whitespace-only input returns the fallback unchanged, with no ".mq5" added.
    /// Otherwise the directory and extension are dropped before the suffix: "C:\ea\Bot.mq5" with
    /// suffix "_hedged" gives "Bot_hedged.mq5".
    /// </summary>
    private static string BuildOutputName(string inputName, string suffix, string fallback)
    {
        if (string.IsNullOrWhiteSpace(inputName))
            return fallback;

        return EnsureMq5(Path.GetFileNameWithoutExtension(inputName) + suffix);
    }

    #endregion
}

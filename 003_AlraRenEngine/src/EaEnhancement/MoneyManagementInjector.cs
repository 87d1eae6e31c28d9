using System.Globalization;
using System.Text.RegularExpressions;

namespace AlraRen.Engine.EaEnhancement;

/// <summary>
/// Money Management and legacy global-control injector.
/// </summary>
public sealed partial class MoneyManagementInjector
{
    private readonly DashboardInjector? _dashboard;
    private readonly Dictionary<string, bool> _toggles = new(StringComparer.Ordinal);

    public MoneyManagementInjector(DashboardInjector? dashboard = null)
    {
        // When no dashboard is passed, a default instance is created, so the field is never null
        // after construction.
        _dashboard = dashboard ?? new DashboardInjector();
    }

    /// <summary>
    /// Reads a loosely typed option as a bool: missing or null gives the fallback, a string is
    /// parsed case-insensitively, and any value that cannot be converted also falls back rather
    /// than throwing.
    /// </summary>
    private static bool B(IReadOnlyDictionary<string, object?> d, string key, bool fallback = false)
    {
        if (!d.TryGetValue(key, out var v) || v is null)
        {
            return fallback;
        }

        if (v is bool b)
        {
            return b;
        }

        if (v is string s && bool.TryParse(s, out var parsed))
        {
            return parsed;
        }

        try
        {
            return Convert.ToBoolean(v, CultureInfo.InvariantCulture);
        }
        catch
        {
            return fallback;
        }
    }

    // TR: Enhancement bölümündeki tüm enhancement satırlarını tek tıkla tümüne seç veya temizle.
    // EN: Toggle enhancement checkbox values for given rows.
    public IReadOnlyDictionary<string, bool> ToggleEnhCheckAll(IEnumerable<string> names, bool value)
    {
        // Duplicate names throw, because ToDictionary rejects repeated keys.
        return names.ToDictionary(x => x, _ => value, StringComparer.Ordinal);
    }

    // TR: Enhancement bölümü açılıp kapanmasını tersine çevirir.
    // EN: Invert collapsed state for enhancement section.
    public bool BindCollapse(bool current)
    {
        return !current;
    }

    // TR: Bölüm seç/temizle butonunu seçili satır sayısına göre senkron eder.
    // EN: Sync section check-all button label based on selected count.
    public bool SyncEnhCheckAllBtn(IEnumerable<bool> states)
    {
        // States may be enumerated twice. An empty set reports unchecked, so the button never
        // shows "all selected" when there are no rows.
        return states.Any() && states.All(x => x);
    }

    // TR: Grid ve Kart aynı anda açık olamaz (aktif request hangisiyse diğeri kapanır).
    // EN: Mutual exclusive for Grid vs Card - activating one deactivates other.
    public bool SyncExclusiveGridCard(bool first, bool second)
    {
        // True only when exactly one of the two is set, which works as an XOR.
        return !(first && second) && (first || second);
    }

    // TR: MM/HUD/bool durumlarını normalleştirip patch tarafına tek map halinde kopyalar.
    // EN: Persist runtime booleans into flat map.
    public IReadOnlyDictionary<string, bool> Sync(IReadOnlyDictionary<string, bool> values)
    {
        // A copy is returned, so later changes to the input map are not reflected in it.
        return new Dictionary<string, bool>(values, StringComparer.Ordinal);
    }

    // TR: HUD/chart label bloklarını minimum davranış ile pasifleştirir ve patch markörü ekler.
    // EN: Disable dynamic HUD labels in generated MQL5.
    public string PatchHUDDisable(string code)
    {

        // TR: Global üzerinden basılan patch aynı kodda tekrar edilmesin.
        // EN: Skip if GARRADEX_HUD_DISABLE_PATCH marker already exists.
        if (code.Contains("GARRADEX_HUD_DISABLE_PATCH", StringComparison.Ordinal))
        {
            return code;
        }

        // Newlines are normalised before the patterns run, since every multi-line pattern below
        // matches "\n" only and would miss CRLF text.
        code = code.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\r", "\n", StringComparison.Ordinal);

        // TR: Comment("...") satırlarını tamamen üretimden temizler.
        // EN: Remove Comment() lines from generated MQL5.
        code = Regex.Replace(
            code,
            @"^\s*Comment\([^;\n]*\);\s*$",
            string.Empty,
            RegexOptions.Multiline | RegexOptions.CultureInvariant);

        // TR: Chart info label ve 3 satır pozisyon label bloklarını return'e kadar temizler.
        // EN: Remove chart info label and position label blocks up to return.
        code = Regex.Replace(
            code,
            @"\n// Initialize the chart's info label\.\n[\s\S]*?\n\s*return \(INIT_SUCCEEDED\);",
            "\n   return (INIT_SUCCEEDED);",
            RegexOptions.CultureInvariant);

        // TR: Bozuk enjekte üretimlerinde kalan initDynamicInfoGenerate bloğunu return'e kadar temizler.
        // EN: Legacy cleanup for initDynamicInfoGenerate block (before return).
        code = Regex.Replace(
            code,
            @"\n(\s*)strategy\.DynamicInfoInitArrays\([^)]*\);[\s\S]*?\n\s*return \(INIT_SUCCEEDED\);",
            "\n$1return (INIT_SUCCEEDED);",
            RegexOptions.CultureInvariant);

        // TR: Static label dynamicInfoUpdate bloğunu label kurulumunu çıkarmadan temizler.
        // EN: Cleanup static-label dynamicInfoUpdate block.
        code = Regex.Replace(
            code,
            @"\n\s*string accountInfo=StringFormat\([\s\S]*?\n\s*LabelTextChange\(0,namev,val\);\s*\n\s*\}\s*\n",
            "\n",
            RegexOptions.CultureInvariant);

        // TR: Temizlik sonrası kalan 3 label cleanup döngüsü/delete bloğunu çıkarır.
        // EN: Remove cleanup loop/delete remnants.
        code = Regex.Replace(
            code,
            @"\n\s*int count = ArraySize\(dynamicInfoParams\);\s*\n[\s\S]*?\n\s*for\(int i=0; i<3; i\+\+\)\s*\n\s*LabelDelete\(0,""Lbl_pos_""\+IntegerToString\(i\)\);\s*\n",
            "\n",
            RegexOptions.CultureInvariant);
        // Once the loop bodies have been stripped, empty for loops are left behind, so these
        // passes remove the hollow shells and any leftover Lbl_pos_ delete loop.
        code = Regex.Replace(
            code,
            @"\n\s*for\(int i = 0; i < count; i\+\+\)\s*\n\s*\{\s*\n\s*\}\s*",
            "\n",
            RegexOptions.CultureInvariant);
        code = Regex.Replace(
            code,
            @"\n\s*for\(int i=0; i<3; i\+\+\)\s*\n\s*\{\s*\n\s*\}\s*",
            "\n",
            RegexOptions.CultureInvariant);
        code = Regex.Replace(
            code,
            @"\n\s*for\(int i=0; i<3; i\+\+\)\s*\n\s*LabelDelete\(0,""Lbl_pos_""\+IntegerToString\(i\)\);\s*",
            "\n",
            RegexOptions.CultureInvariant);

        // TR: Kalan ham deklarasyon satırlarını da sil.
        // EN: Remove leftover declaration lines.
        code = Regex.Replace(
            code,
            @"^\s*strategy\.DynamicInfoInitArrays\([^)]*\);\s*$",
            string.Empty,
            RegexOptions.Multiline | RegexOptions.CultureInvariant);
        // Each remnant is matched as a whole line with its exact default value, so a declaration
        // with a different value or format is kept.
        var hudRemnantPatterns = new[]
        {
            @"^\s*int\s+paramsX\s*=\s*0;\s*$",
            @"^\s*int\s+valuesX\s*=\s*140;\s*$",
            @"^\s*int\s+locationY\s*=\s*40;\s*$",
            @"^\s*color\s+foreColor\s*=\s*GetChartForeColor\(0\);\s*$",
            @"^\s*LabelCreate\(0,namep,[^;]*;\s*$",
            @"^\s*LabelCreate\(0,namev,[^;]*;\s*$",
            @"^\s*LabelCreate\(0,""Lbl_pos_[^;]*;\s*$"
        };

        foreach (var p in hudRemnantPatterns)
        {
            code = Regex.Replace(code, p, string.Empty, RegexOptions.Multiline | RegexOptions.CultureInvariant);
        }

        // TR: Boş satırları temizle ve patch markörü başa ekle.
        // EN: Collapse excess newlines and prepend marker.
        code = Regex.Replace(code, @"\n{3,}", "\n\n", RegexOptions.CultureInvariant);

        // The marker goes first so the Contains check at the top turns a second call into a no-op.
        return "// GARRADEX_HUD_DISABLE_PATCH\n" + code;
    }

    // TR: Bars exit mantığını "ENH_GlobalNBarsExit_Enable" bayrağıyla genelde etkinleştirir.
    // EN: Switch BeforeBars exit logic with ENH_GlobalNBarsExit_Enable.
    public string PatchGlobalNBarsExit(string code, int bars)
    {
        // Only the exact generated bar-count check is rewritten; if the expression differs even in
        // spacing around "nBarExit *" the code is returned unchanged. The bars argument is not
        // used, so the count comes from the ENH_GlobalNBarsExit_Count input at run time.
        code = Regex.Replace(
        code,
        @"if\(nBarExit>0\s*&&\s*\n?\s*\(market\.PositionOpenTime\+\(nBarExit \*\(\(int\) market\.Period\*60\)\)<market\.TickServerTime\)\)\s*\n?\s*return \(TradeDirection_Both\);",
          "{ int _effNBar=ENH_GlobalNBarsExit_Enable?ENH_GlobalNBarsExit_Count:nBarExit; if(_effNBar>0 && (market.PositionOpenTime+(_effNBar*((int)market.Period*60))<market.TickServerTime)) return TradeDirection_Both; }",
        RegexOptions.CultureInvariant);
        return code;
    }

    // TR: SL/TP/BE ve permanent SL/TP alanları runtime switchlere çıkarılır.
    // EN: Route runtime SL/TP/BE controls with global switches.
    public string PatchGlobalExits(string code, int stopLoss, int takeProfit, int breakEven)
    {
        // The global value is built into the generated code as a literal and the original
        // per-strategy name is kept as the fallback, so either an S<n>_ prefixed input or a bare
        // input works. The integers are formatted with the current culture through interpolation.
        code = Regex.Replace(code,
        @"strategy\.PermanentSL\s*=\s*((?:S\d+_)?Stop_Loss)\s*;",
        $"strategy.PermanentSL = ENH_GlobalExits_Enable ? {stopLoss} : $1;",
        RegexOptions.CultureInvariant);

        // The Use* flags repeat the same ternary, so that turning on the global switch enables or
        // disables the exit together with its value.
        code = Regex.Replace(
            code,
            @"strategy\.UsePermanentSL\s*=\s*((?:S\d+_)?Stop_Loss)\s*>\s*0\s*;",
            $"strategy.UsePermanentSL = (ENH_GlobalExits_Enable ? {stopLoss} : $1) > 0;",
            RegexOptions.CultureInvariant);
        code = Regex.Replace(
            code,
            @"strategy\.PermanentTP\s*=\s*((?:S\d+_)?Take_Profit)\s*;",
            $"strategy.PermanentTP = ENH_GlobalExits_Enable ? {takeProfit} : $1;",
            RegexOptions.CultureInvariant);
        code = Regex.Replace(
            code,
            @"strategy\.UsePermanentTP\s*=\s*((?:S\d+_)?Take_Profit)\s*>\s*0\s*;",
            $"strategy.UsePermanentTP = (ENH_GlobalExits_Enable ? {takeProfit} : $1) > 0;",
            RegexOptions.CultureInvariant);
        code = Regex.Replace(
            code,
            @"strategy\.UseBreakEven\s*=\s*((?:S\d+_)?Break_Even)\s*>\s*0\s*;",
            $"strategy.UseBreakEven = (ENH_GlobalExits_Enable ? {breakEven} : $1) > 0;",
            RegexOptions.CultureInvariant);
        code = Regex.Replace(
            code,
            @"strategy\.BreakEven\s*=\s*((?:S\d+_)?Break_Even)\s*;",
            $"strategy.BreakEven = ENH_GlobalExits_Enable ? {breakEven} : $1;",
            RegexOptions.CultureInvariant);
        return code;
    }

    // TR: Regime classifier indicatorunun 6 parametresini global regime override değerleriyle değiştirir.
    // EN: Override regime classifier slot params with global regime defaults.
    public string PatchGlobalRegimeClassifier(string code, IReadOnlyDictionary<string, double> values)
    {
        var keys = new[]
        {
            "ENH_GlobalRegime_ATRPeriod",
            "ENH_GlobalRegime_TrendPeriod",
            "ENH_GlobalRegime_SqueezeThr",
            "ENH_GlobalRegime_BreakoutPct",
            "ENH_GlobalRegime_ScoreMargin",
            "ENH_GlobalRegime_ConfirmBars"
        };
        // Line endings are normalised before splitting, and the result is joined with "\n", so
        // CRLF input comes back with LF endings.
        var lines = code.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\r", "\n", StringComparison.Ordinal).Split('\n');
        var strategyStarts = new List<int>();
        for (var i = 0; i < lines.Length; i++)
        {
            if (Regex.IsMatch(lines[i], @"void\s+GetStrategy\d+\s*\(", RegexOptions.CultureInvariant))
            {
                strategyStarts.Add(i);
            }
        }
        // A sentinel end index closes the last strategy window, so every GetStrategyN block spans
        // from its header to the next header or end of file.
        strategyStarts.Add(lines.Length);

        var paramLine = new Regex(@"^(\s*)strategy\.Slot\[1\]\.IndicatorPointer\.NumParam\[(\d)\]\.Value\s*=\s*Slot1IndParam(\d)\s*;\s*$", RegexOptions.CultureInvariant);

        for (var i = 0; i < lines.Length; i++)
        {
            var m = paramLine.Match(lines[i]);
            if (m.Success)
            {
                var idxA = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                var idxB = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                // A line is rewritten only when NumParam index and Slot1IndParam suffix agree and
                // fall within the six keys; for example NumParam[2] = Slot1IndParam2 maps to
                // ENH_GlobalRegime_SqueezeThr, while index 6 or mismatched digits are left alone.
                if (idxA == idxB && idxA >= 0 && idxA < keys.Length)
                {
                    // Lines above the first GetStrategy header fall into the window from line 0 to
                    // the end of file.
                    var currentStrategyStart = 0;
                    var currentStrategyEnd = lines.Length;

                    // find owning strategy window
                    for (var s = 0; s < strategyStarts.Count - 1; s++)
                    {
                        if (i >= strategyStarts[s] && i < strategyStarts[s + 1])
                        {
                            currentStrategyStart = strategyStarts[s];
                            currentStrategyEnd = strategyStarts[s + 1];
                            break;
                        }
                    }

                    var insideRegimeClassifier = false;
                    // The whole owning strategy window is scanned, so the indicator name line may
                    // come before or after the parameter lines; parameters for slot 1 of any other
                    // indicator are not touched.
                    for (var j = currentStrategyStart; j < currentStrategyEnd; j++)
                    {
                        if (lines[j].Contains("strategy.Slot[1].IndicatorName", StringComparison.Ordinal) &&
                            lines[j].Contains("GARRADEX Regime Classifier", StringComparison.Ordinal))
                        {
                            insideRegimeClassifier = true;
                            break;
                        }
                    }

                    if (insideRegimeClassifier)
                    {
                        // The line is rebuilt with the same leading indent and index, so running
                        // the patch again no longer matches the parameter pattern and the rewrite
                        // is not applied twice.
                        lines[i] = $"{m.Groups[1].Value}strategy.Slot[1].IndicatorPointer.NumParam[{idxA}].Value   = (ENH_GlobalRegime_Enable ? (double){keys[idxA]} : (double)Slot1IndParam{idxA});";
                    }
                }
            }
        }

        return string.Join("\n", lines);
    }

    public bool ToggleMMEnable(bool enabled)
    {
        return !enabled;
    }

    public string SetInjectTarget(string target)
    {
        // Any value other than "portfolio" in any letter case falls back to "single", including
        // null.
        return string.Equals(target, "portfolio", StringComparison.OrdinalIgnoreCase)
            ? "portfolio"
            : "single";
    }

    public bool DefOn(bool value)
    {
        return value;
    }

    public bool GarradexInjectDefaultOnCheckbox(bool current, bool defaultOn)
    {
        // defaultOn forces the checkbox on; otherwise the current state is kept.
        return defaultOn ? true : current;
    }

    public Dictionary<string, object?> Mk(string id, string label, string type = "checkbox", object? value = null)
    {
        return new Dictionary<string, object?>
        {
            ["id"] = id,
            ["label"] = label,
            ["type"] = type,
            ["value"] = value
        };
    }

    public bool ToggleEnh(string name, bool value)
    {
        // The last write for a name wins; the stored map uses ordinal, case-sensitive keys.
        _toggles[name] = value;
        return value;
    }

    // TR: Enhancement bölümündeki tüm enhancement satırlarını tek tıkla tümüne seç veya temizle.
    // EN: Toggle enhancement checkbox values for given rows.
    public IReadOnlyDictionary<string, bool> ToggleMmEnhCheckAll(IEnumerable<string> names, bool value)
    {
        return names.ToDictionary(x => x, _ => value, StringComparer.Ordinal);
    }

    // TR: Bölüm seç/temizle butonunu seçili satır sayısına göre senkron eder.
    // EN: Sync section check-all button label based on selected count.
    public bool SyncMmEnhCheckAllBtn(IEnumerable<bool> states)
    {
        return states.Any() && states.All(x => x);
    }

    public string MmHandleFile(string source)
    {
        return Normalize(source);
    }

    public string MmReset()
    {
        return string.Empty;
    }

    public string MmBuildMql5Block(IReadOnlyDictionary<string, object?> options)
    {
        return MmBuildMql5Block(options, false);
    }

    /// <summary>
    /// The GARRADEX MM Suite: its inputs first, then, from <c>bool GARRADEX_TickCache()</c> on, the
    /// functions that the runtime hooks call (lot sizing by mm_Method, martingale, entry gates,
    /// ATR stops, logging, comment enrichment), each under its NHS_ name and its GARRADEX_ alias.
    /// One block serves both targets: a portfolio's drawdown and grid blocks come from
    /// PortfolioAdvancedEnhancementEmitter in Generate, which declares their shared enum.
    /// </summary>
    public string MmBuildMql5Block(IReadOnlyDictionary<string, object?> options, bool isPortfolio)
    {
        string N(string key, double fallback) => GetNonZeroDoubleOption(options, key, fallback).ToString(CultureInfo.InvariantCulture);
        string I(string key, int fallback) => GetNonZeroIntOption(options, key, fallback).ToString(CultureInfo.InvariantCulture);
        string F(string key) => B(options, key, false) ? "true" : "false";
        string S(string key, string fallback) => GetNonEmptyOptionString(options, key, fallback).Replace("\\", "\\\\").Replace("\"", "\\\"");

        var tokens = new Dictionary<string, string>
        {
            ["MM_ENABLE"] = B(options, "mm_Enable", B(options, "enabled", false)) ? "true" : "false",
            ["METHOD"] = GetNonZeroIntOption(options, "mm_Method", 0).ToString(CultureInfo.InvariantCulture),
            ["FIXED"] = N("mm_FixedSize", 0.1), ["RISK_EQ"] = N("mm_RiskPctEquity", 1), ["SL_EQ"] = I("mm_SLPtsEquity", 500),
            ["RISK_BAL"] = N("mm_RiskPctBalance", 1), ["SL_BAL"] = I("mm_SLPtsBalance", 500),
            ["BASE_EQ"] = N("mm_BaseEquity", 10000), ["BASE_LOT"] = N("mm_BaseLotSize", 0.1),
            ["PROP_MODE"] = GetNonZeroIntOption(options, "mm_PropMode", 0).ToString(CultureInfo.InvariantCulture),
            ["MIN_LOTS"] = N("mm_MinLots", 0.01), ["MAX_LOTS"] = N("mm_MaxLots", 100), ["NO_MM"] = N("mm_LotsIfNoMM", 0.1),
            ["DECIMALS"] = I("mm_Decimals", 2),
            ["MART"] = F("mm_AllowMartingale"), ["MART_START"] = N("mm_MartLotsStart", 0.01), ["MART_MULT"] = N("mm_MartMultiplier", 2),
            ["MART_STEPS"] = I("mm_MartMaxSteps", 5), ["MART_SEP"] = F("mm_MartSeparateByDir"),
            ["MART_RISK_RESET"] = N("mm_MartMaxRiskReset", 0), ["MART_SL_FALLBACK"] = I("mm_MartSlPtsFallback", 500),
            ["MART_SCOPE"] = GetNonZeroIntOption(options, "mm_MartScopeMode", 0).ToString(CultureInfo.InvariantCulture),
            ["WIN"] = F("enh_Win"), ["LOSS"] = F("enh_Loss"),
            ["SPREAD"] = F("enh_Spread"), ["SPREAD_MAX"] = I("enh_Spread_MaxPts", 30),
            ["SESSION"] = F("enh_Session"), ["SESSION_START"] = I("enh_Sess_StartH", 0), ["SESSION_END"] = I("enh_Sess_EndH", 24),
            ["LOTCAP"] = F("enh_LotCap"), ["LOTCAP_MAX"] = N("enh_LotCap_MaxLots", 1),
            ["DAILYPL"] = F("enh_DailyPL"), ["DAILY_LOSS"] = N("enh_DailyPL_LossPct", 3), ["DAILY_PROFIT"] = N("enh_DailyPL_ProfitPct", 0),
            ["CONSEC"] = F("enh_ConsecHalt"), ["CONSEC_MAX"] = I("enh_ConsecHalt_Count", 3),
            ["TRADELIMIT"] = F("enh_DailyTradeLimit"), ["TRADELIMIT_MAX"] = I("enh_DailyTradeLimit_Max", 10),
            ["COOLDOWN"] = F("enh_Cooldown"), ["COOLDOWN_SECS"] = I("enh_Cooldown_Secs", 60),
            ["NEWS"] = F("enh_News"), ["NEWSNAMED"] = F("enh_NewsNamed"), ["NEWS_BEFORE"] = I("enh_News_Before", 30), ["NEWS_AFTER"] = I("enh_News_After", 30),
            ["NBARS"] = F("enh_GlobalNBars"), ["NBARS_COUNT"] = I("enh_GlobalNBars_Count", 20),
            ["EXITS"] = F("enh_GlobalExits"), ["EXITS_SL"] = I("enh_GlobalExits_SL", 15000), ["EXITS_TP"] = I("enh_GlobalExits_TP", 0), ["EXITS_BE"] = I("enh_GlobalExits_BE", 0),
            ["REGIME"] = F("enh_GlobalRegime"),
            ["R0"] = I("enh_GlobalRegime_P0", 14), ["R1"] = I("enh_GlobalRegime_P1", 50), ["R2"] = N("enh_GlobalRegime_P2", 0.5),
            ["R3"] = N("enh_GlobalRegime_P3", 1), ["R4"] = N("enh_GlobalRegime_P4", 0.1), ["R5"] = I("enh_GlobalRegime_P5", 2),
            ["RETRY"] = I("enh_ExecRetry_Count", 3), ["RETRY_WAIT"] = I("enh_ExecRetry_WaitMs", 500),
            ["ATRSL"] = F("enh_ATRSL"), ["ATRTP"] = F("enh_ATRTP"), ["ATRBE"] = F("enh_ATRBE"), ["ATRTSL"] = F("enh_ATRTSL"),
            ["ATR_PERIOD"] = I("enh_ATRSL_Period", 14), ["ATR_SL"] = N("enh_ATRSL_Multiplier", 2), ["ATR_TP"] = N("enh_ATRTP_Multiplier", 3),
            ["ATR_BE"] = N("enh_ATRBE_Multiplier", 1), ["ATR_TSL"] = N("enh_ATRTSL_Multiplier", 1.5),
            ["CSV"] = F("enh_CSVLogger"), ["CSV_FILE"] = S("enh_CSVLogger_File", "garradex_trades.csv"),
            ["ENRICH"] = F("enh_EnrichComment"), ["ENRICH_PREFIX"] = S("enh_EnrichComment_Prefix", "GX"),
            ["TEST_OPEN_PRICES"] = F("enh_OpenPricesOpt"),
        };

        return Regex.Replace(LoadResource("GarradexMmSuite.mqh"), @"\{\{(\w+)\}\}", m => tokens[m.Groups[1].Value]);
    }

    internal static string LoadResource(string fileName)
    {
        var asm = typeof(MoneyManagementInjector).Assembly;
        string name = asm.GetManifestResourceNames().Single(n => n.EndsWith(fileName, StringComparison.Ordinal));
        using var reader = new StreamReader(asm.GetManifestResourceStream(name)!);
        return reader.ReadToEnd().Replace("\r\n", "\n");
    }

}

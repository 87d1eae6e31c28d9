/*
 * Rewrites generated MQL5 expert source so that every selected timeframe runs its own full set of
 * Multi-Symbol engines. Apply first runs MultiSymbolEmitter and normalizes line endings. It then
 * renames the base lifecycle handlers, strips the one-time setup the new wrapper takes over, and
 * redirects per-symbol tick, engine and history state into flat arrays indexed by timeframe times
 * symbol. Timeframe is also added to registry keys and magic numbers. A header of inputs, arrays
 * and index helpers goes just before the Multi-Symbol begin marker. A footer of new OnInit,
 * OnTick, OnTrade, OnTimer and OnDeinit handlers loops over the timeframes, setting the current
 * index around each Base call.
 */
using System.Text.RegularExpressions;

namespace AlraRen.Engine.EaEnhancement;

/// <summary>
/// Composes two runtime dimensions: every selected timeframe owns a complete
/// Multi-Symbol engine set, including independent ATR/indicator/pending-order
/// state. The outer chart-timeframe loop is thereby the multiplicative outer
/// axis rather than an accidental duplicate-registry route.
/// </summary>
public static class MultiSymbolMultiTimeframeEmitter
{
    /// <summary>
    /// Presence of BeginMarker in the emitted code is what makes a second Apply return without
    /// injecting again; EndMarker closes the appended footer.
    /// </summary>
    public const string BeginMarker = "// NHS_MTF_MSF_COMBINED_CORE_BEGIN";
    public const string EndMarker = "// NHS_MTF_MSF_COMBINED_CORE_END";

    /// <summary>
    /// Returns Applied false with the untouched input source when either dimension is disabled;
    /// that check comes before portfolioSize is validated, so a bad size only throws when both are
    /// enabled.
    /// </summary>
    public static MultiTimeframeEmissionResult Apply(
        string source,
        MultiSymbolSettings multiSymbol,
        MultiTimeframeSettings multiTimeframe,
        MultiSymbolTarget target,
        int portfolioSize = 1)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(multiSymbol);
        ArgumentNullException.ThrowIfNull(multiTimeframe);
        if (!multiSymbol.Enabled || !multiTimeframe.Enabled)
            return new MultiTimeframeEmissionResult(
                source,
                target,
                false,
                ["Combined dimension emitter requires both Multi-Symbol and Multi-Timeframe to be enabled."]);
        if (target == MultiSymbolTarget.Portfolio && portfolioSize < 1)
            throw new ArgumentOutOfRangeException(nameof(portfolioSize));

        // The Multi-Symbol pass runs on every call, and its output, not the raw source, is what
        // gets composed.
        MultiSymbolEmissionResult symbolResult = MultiSymbolEmitter.Apply(
            source,
            multiSymbol,
            target,
            portfolioSize);
        // CRLF is collapsed before lone CR so a Windows line ending becomes one newline, not two;
        // the (?m)^ patterns and marker searches below then see one line-break form.
        string code = symbolResult.Code.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\r", "\n", StringComparison.Ordinal);
        if (code.Contains(BeginMarker, StringComparison.Ordinal))
            return new MultiTimeframeEmissionResult(
                code,
                target,
                false,
                ["Combined Multi-Symbol and Multi-Timeframe runtime already present; no duplicate injection."]);

        NormalizedMultiTimeframeSettings settings =
            MultiTimeframeSettingsNormalizer.Normalize(multiTimeframe);
        // BuildHeader reads slots 0 to 8, so this array needs at least nine entries; names
        // ToMqlTimeframe does not know become NHS_MTF_OFF.
        string[] slotValues = settings.Timeframes.Select(ToMqlTimeframe).ToArray();
        bool portfolio = target == MultiSymbolTarget.Portfolio;

        // The identity/time helpers inserted by the Multi-Symbol emitter are
        // deliberately retained so that handles, storage, pending orders, audit
        // and exports remain logically symbol-specific. Only the base lifecycle,
        // shared bar/history state and shared profile outputs become per-frame.
        code = RenameBaseLifecycle(code);
        // RemoveBaseInitializationOnly searches for the renamed NHSMS_MSF_BaseOnInit signature, so
        // it only works after RenameBaseLifecycle has run.
        code = RemoveBaseInitializationOnly(code);
        code = TransformBaseStorageIndexes(code, portfolio);
        code = TransformBaseTimeframeAndMagic(code);
        code = TransformBaseTickState(code);
        code = TransformBaseEngineState(code);
        code = TransformBaseHistoryState(code);
        code = DisableSharedOpenPricesGate(code);

        // The header is placed ahead of the Multi-Symbol core so the NHSMS_MSF_ globals and
        // helpers that the rewrites above now reference are declared before that code.
        int insert = code.IndexOf(
            "// NHSMS_MULTI_SYMBOL_CORE_BEGIN",
            StringComparison.Ordinal);
        if (insert < 0)
            throw new InvalidOperationException(
                "Combined dimension composition requires a generated Multi-Symbol marker.");

        string header = BuildHeader(settings, portfolio, slotValues);
        code = code.Insert(insert, header + "\n");
        string footer = BuildFooter(settings, portfolio);
        // The footer becomes the last text in the file, after trailing whitespace is trimmed, and
        // ends with EndMarker.
        code = code.TrimEnd() + "\n" + footer + "\n";
        code = Mql5TradeSafetyPatcher.Patch(code);

        List<string> diagnostics =
        [
            "OK: Multi-Symbol and Multi-Timeframe runtimes are composed concurrently.",
            "OK: timeframe×symbol×strategy registry and timeframe-derived magic identity emitted.",
            "OK: existing enhancement lifecycle is dispatched once per selected timeframe.",
            "NOTE: Combined Open Prices cadence is unchanged to preserve output metrics; safe computation caches are applied instead."
        ];
        // Only the symbol pass's warnings and errors are forwarded; its own OK lines are dropped
        // in favour of the combined OK lines above.
        if (symbolResult.Diagnostics.Count > 0)
            diagnostics.AddRange(symbolResult.Diagnostics.Where(x => !x.StartsWith("OK:", StringComparison.Ordinal)));
        return new MultiTimeframeEmissionResult(code, target, true, diagnostics);
    }

    /// <summary>
    /// Each pattern renames only the first match, and the lookahead demands an opening brace, so a
    /// prototype ending in a semicolon is left alone; handlers with other parameter spellings are
    /// not renamed.
    /// </summary>
    private static string RenameBaseLifecycle(string code)
    {
        Regex init = new(@"(?m)^\s*int\s+OnInit\s*\(\s*\)(?=\s*\{)", RegexOptions.CultureInvariant);
        Regex tick = new(@"(?m)^\s*void\s+OnTick\s*\(\s*\)(?=\s*\{)", RegexOptions.CultureInvariant);
        Regex trade = new(@"(?m)^\s*void\s+OnTrade\s*\(\s*\)(?=\s*\{)", RegexOptions.CultureInvariant);
        Regex timer = new(@"(?m)^\s*void\s+OnTimer\s*\(\s*\)(?=\s*\{)", RegexOptions.CultureInvariant);
        Regex deinit = new(@"(?m)^\s*void\s+OnDeinit\s*\(\s*const\s+int\s+reason\s*\)(?=\s*\{)", RegexOptions.CultureInvariant);
        code = init.Replace(code, "int NHSMS_MSF_BaseOnInit()", 1);
        code = tick.Replace(code, "void NHSMS_MSF_BaseOnTick()", 1);
        code = trade.Replace(code, "void NHSMS_MSF_BaseOnTrade()", 1);
        code = timer.Replace(code, "void NHSMS_MSF_BaseOnTimer()", 1);
        code = deinit.Replace(code, "void NHSMS_MSF_BaseOnDeinit(const int reason)", 1);
        return code;
    }

    /// <summary>
    /// Takes out of the renamed base init the steps the footer OnInit performs once for all frames:
    /// symbol table, chart context, the initialized flag, sizing NHSMS_ActionTrades and starting
    /// the timer. Returns the code unchanged if the signature or its matching brace is not found.
    /// </summary>
    private static string RemoveBaseInitializationOnly(string code)
    {
        int signature = code.IndexOf("int NHSMS_MSF_BaseOnInit()", StringComparison.Ordinal);
        int open = signature < 0 ? -1 : code.IndexOf('{', signature);
        if (open < 0) return code;
        int close = FindMatchingBrace(code, open);
        if (close < 0) return code;

        string body = code[(open + 1)..close];
        body = body.Replace("NHSMS_BuildSymbolTable();", string.Empty, StringComparison.Ordinal)
            .Replace("NHSMS_EnsureChartContext();", string.Empty, StringComparison.Ordinal)
            .Replace("NHSMS_Initialized=true;", string.Empty, StringComparison.Ordinal);
        // Removing this resize matters because the footer sizes NHSMS_ActionTrades to the whole
        // timeframe registry; a per-frame call would shrink it back.
        body = Regex.Replace(
            body,
            @"ArrayResize\s*\(\s*NHSMS_ActionTrades\s*,\s*[^;]+\)\s*;",
            string.Empty,
            RegexOptions.CultureInvariant);
        body = Regex.Replace(
            body,
            @"EventSetMillisecondTimer\s*\([^;]+\)\s*;",
            string.Empty,
            RegexOptions.CultureInvariant);
        body = Regex.Replace(
            body,
            @"EventSetTimer\s*\([^;]+\)\s*;",
            string.Empty,
            RegexOptions.CultureInvariant);
        // After the timer calls are removed, an if on NHSMS_EnableTimer left just before int
        // success would govern that declaration; only an if directly followed by it is removed.
        body = Regex.Replace(
            body,
            @"\bif\s*\(\s*NHSMS_EnableTimer\s*\)\s*(?=int\s+success\b)",
            string.Empty,
            RegexOptions.CultureInvariant);
        return code[..(open + 1)] + body + code[close..];
    }

    /// <summary>
    /// Redirects registry subscripts into the current timeframe's block. Portfolio: FlatIndex(...)
    /// calls and variables named flat or index go through ActionIndexFromFlat. Single: variables
    /// named i or index go through ActionIndex. The FlatIndex pattern stops at the first closing
    /// parenthesis, so arguments containing nested calls are not matched.
    /// </summary>
    private static string TransformBaseStorageIndexes(string code, bool portfolio)
    {
        if (portfolio)
        {
            code = Regex.Replace(
                code,
                @"NHSMS_ActionTrades\s*\[\s*NHSMS_FlatIndex\(([^\)]*)\)\s*\]",
                "NHSMS_ActionTrades[NHSMS_MSF_ActionIndexFromFlat(NHSMS_FlatIndex($1))]",
                RegexOptions.CultureInvariant);
            code = Regex.Replace(
                code,
                @"NHSMS_ActionTrades\s*\[\s*(flat|index)\s*\]",
                "NHSMS_ActionTrades[NHSMS_MSF_ActionIndexFromFlat($1)]",
                RegexOptions.CultureInvariant);
        }
        else
        {
            // In single mode the generated ActionIndex ignores its strategy argument, so -1 is
            // passed; for frame 2 with 3 symbols, symbol 1 maps to 2*3+1=7.
            code = Regex.Replace(
                code,
                @"NHSMS_ActionTrades\s*\[\s*(i|index)\s*\]",
                "NHSMS_ActionTrades[NHSMS_MSF_ActionIndex($1,-1)]",
                RegexOptions.CultureInvariant);
        }
        return code;
    }

    private static string TransformBaseTimeframeAndMagic(string code)
    {
        // Both spellings are tried: the plain one and one with doubled braces, as the text appears
        // when it comes from a C# interpolated template. Only exact text matches.
        code = code.Replace(
            "ENUM_TIMEFRAMES NHSMS_CurrentPeriod() { return (ENUM_TIMEFRAMES)_Period; }",
            "ENUM_TIMEFRAMES NHSMS_CurrentPeriod() { return NHSMS_MSF_CurrentPeriod(); }",
            StringComparison.Ordinal);
        code = code.Replace(
            "ENUM_TIMEFRAMES NHSMS_CurrentPeriod() {{ return (ENUM_TIMEFRAMES)_Period; }}",
            "ENUM_TIMEFRAMES NHSMS_CurrentPeriod() {{ return NHSMS_MSF_CurrentPeriod(); }}",
            StringComparison.Ordinal);
        // Appending #TF and the frame index keeps each timeframe's registry key apart, so the same
        // logical symbol on two frames gets two entries.
        code = code.Replace(
            "string key=NHSMS_Normalize(logical);",
            "string key=NHSMS_Normalize(logical)+\"#TF\"+IntegerToString(NHSMS_MSF_CurrentTimeframeIndex);",
            StringComparison.Ordinal);
        code = code.Replace(
            "string key=NHSMS_Normalize(logical)+\"#\"+IntegerToString(strategyIndex);",
            "string key=NHSMS_Normalize(logical)+\"#\"+IntegerToString(strategyIndex)+\"#TF\"+IntegerToString(NHSMS_MSF_CurrentTimeframeIndex);",
            StringComparison.Ordinal);
        // Each frame shifts the magic number by 1000: base 5000, strategy 2 on frame 1 gives
        // 5000+2+1000=6002.
        code = code.Replace(
            "return baseMagic+strategyIndex;",
            "return baseMagic+strategyIndex+NHSMS_MSF_CurrentTimeframeIndex*1000;",
            StringComparison.Ordinal);
        code = code.Replace(
            "return base+strategyIndex;",
            "return base+strategyIndex+NHSMS_MSF_CurrentTimeframeIndex*1000;",
            StringComparison.Ordinal);
        // History readiness is then checked against the frame being processed rather than the
        // chart period.
        code = code.Replace(
            "NHSMS_HistoryReady(i,(ENUM_TIMEFRAMES)_Period)",
            "NHSMS_HistoryReady(i,NHSMS_MSF_CurrentPeriod())",
            StringComparison.Ordinal).Replace(
            "NHSMS_HistoryReady(si,(ENUM_TIMEFRAMES)_Period)",
            "NHSMS_HistoryReady(si,NHSMS_MSF_CurrentPeriod())",
            StringComparison.Ordinal);
        return code;
    }

    /// <summary>
    /// Moves LastTickMsc into a per-frame array; only subscripts named symbolIndex, si or i are
    /// rewritten. With 3 symbols, frame 1 and symbol 2 use slot 1*3+2=5.
    /// </summary>
    private static string TransformBaseTickState(string code)
    {
        return Regex.Replace(
            code,
            @"NHSMS_Symbols\[(symbolIndex|si|i)\]\.LastTickMsc",
            "NHSMS_MSF_LastTickMsc[NHSMS_MSF_CurrentTimeframeIndex*NHSMS_SymbolCount+$1]",
            RegexOptions.CultureInvariant);
    }

    private static string TransformBaseEngineState(string code)
    {
        // Engine state becomes per frame using the same timeframe-major slot, for subscripts si or
        // i.
        code = Regex.Replace(
            code,
            @"NHSMS_Symbols\[(si|i)\]\.State",
            "NHSMS_MSF_EngineState[NHSMS_MSF_CurrentTimeframeIndex*NHSMS_SymbolCount+$1]",
            RegexOptions.CultureInvariant);
        // Extends the existing skip guard so it also fires when this frame's engine state is not
        // 4.
        code = Regex.Replace(
            code,
            @"!NHSMS_Symbols\[symbolIndex\]\.Active\s*\|\|\s*NHSMS_Symbols\[symbolIndex\]\.StopRequested\s*\|\|",
            "!NHSMS_Symbols[symbolIndex].Active || NHSMS_Symbols[symbolIndex].StopRequested || NHSMS_MSF_EngineState[NHSMS_MSF_CurrentTimeframeIndex*NHSMS_SymbolCount+symbolIndex]!=4 ||",
            RegexOptions.CultureInvariant);
        return code;
    }

    /// <summary>
    /// Compiled once and reused; they cover the subscript names symbolIndex, si and i, while the
    /// span edit below handles index.
    /// </summary>
    private static readonly Regex HistoryRetryPattern = new(@"NHSMS_Symbols\[(symbolIndex|si|i)\]\.LastHistoryRetry", RegexOptions.CultureInvariant);
    private static readonly Regex PendingHistoryLogPattern = new(@"NHSMS_Symbols\[(symbolIndex|si|i)\]\.LastPendingHistoryLog", RegexOptions.CultureInvariant);

    private static string TransformBaseHistoryState(string code)
    {
        // Inside the text from NHSMS_PrepareSymbolHistory up to NHSMS_HistoryReady, subscripts
        // named index are redirected by exact text.
        int start = code.IndexOf("bool NHSMS_PrepareSymbolHistory", StringComparison.Ordinal);
        int end = code.IndexOf("bool NHSMS_HistoryReady", start, StringComparison.Ordinal);
        if (start >= 0 && end > start)
        {
            string prepared = code[start..end]
                .Replace("NHSMS_Symbols[index].LastHistoryRetry", "NHSMS_MSF_LastHistoryRetry[NHSMS_MSF_CurrentTimeframeIndex*NHSMS_SymbolCount+index]", StringComparison.Ordinal)
                .Replace("NHSMS_Symbols[index].LastPendingHistoryLog", "NHSMS_MSF_LastPendingHistoryLog[NHSMS_MSF_CurrentTimeframeIndex*NHSMS_SymbolCount+index]", StringComparison.Ordinal);
            code = code[..start] + prepared + code[end..];
        }

        code = HistoryRetryPattern.Replace(
            code,
            "NHSMS_MSF_LastHistoryRetry[NHSMS_MSF_CurrentTimeframeIndex*NHSMS_SymbolCount+$1]");
        code = PendingHistoryLogPattern.Replace(
            code,
            "NHSMS_MSF_LastPendingHistoryLog[NHSMS_MSF_CurrentTimeframeIndex*NHSMS_SymbolCount+$1]");
        return code;
    }

    /// <summary>
    /// Replaces the whole fast-mode function with one returning false; the pattern only matches a
    /// body with no nested braces.
    /// </summary>
    private static string DisableSharedOpenPricesGate(string code)
    {
        code = Regex.Replace(
            code,
            @"bool\s+NHSMS_OpenPricesFastMode\s*\(\s*\)\s*\{[^}]*\}",
            "bool NHSMS_OpenPricesFastMode() { return false; } // Combined dimension mode keeps the original tick cadence for metric equivalence.",
            RegexOptions.CultureInvariant);
        return code;
    }

    /// <summary>
    /// Builds the MQL5 header: a mode define, the inputs seeded from settings, per-frame state
    /// arrays and the index helpers.
    /// </summary>
    private static string BuildHeader(
        NormalizedMultiTimeframeSettings settings,
        bool portfolio,
        string[] slots)
    {
        string define = portfolio
            ? "#define NHS_MTF_MSF_PORTFOLIO_ACTIVE"
            : "#define NHS_MTF_MSF_SINGLE_ACTIVE";
        // Registry layout is timeframe-major. Portfolio with 3 symbols, PORTFOLIO_SIZE 4, frame 1,
        // symbol 2, strategy 1 gives 1*12+2*4+1=21; RegistrySize is frame count times the
        // per-frame size.
        string perTimeframe = portfolio
            ? "NHSMS_SymbolCount*PORTFOLIO_SIZE"
            : "NHSMS_SymbolCount";
        string actionExpression = portfolio
            ? "return NHSMS_MSF_CurrentTimeframeIndex*NHSMS_SymbolCount*PORTFOLIO_SIZE+symbolIndex*PORTFOLIO_SIZE+strategyIndex;"
            : "return NHSMS_MSF_CurrentTimeframeIndex*NHSMS_SymbolCount+symbolIndex;";
        string flatExpression = portfolio
            ? "return NHSMS_MSF_CurrentTimeframeIndex*(" + perTimeframe + ")+flat;"
            : "return NHSMS_MSF_CurrentTimeframeIndex*(" + perTimeframe + ")+flat;";
        // In the generated helpers, BuildTimeframes skips slots that are OFF or PERIOD_CURRENT
        // and, when deduplication is on, repeats, packing the rest from index 0. CurrentPeriod
        // falls back to the chart _Period whenever the index is -1, which ClearTimeframe restores
        // between loops.
        return BeginMarker + @"
" + define + @"
// Concurrent dimension registry: each selected timeframe owns a complete Multi-Symbol engine set.
enum NHS_MTF_TimeframeOption { NHS_MTF_OFF=0, NHS_MTF_M1=PERIOD_M1, NHS_MTF_M5=PERIOD_M5, NHS_MTF_M15=PERIOD_M15, NHS_MTF_M30=PERIOD_M30, NHS_MTF_H1=PERIOD_H1, NHS_MTF_H4=PERIOD_H4, NHS_MTF_D1=PERIOD_D1, NHS_MTF_W1=PERIOD_W1, NHS_MTF_MN1=PERIOD_MN1 };
input group ""══════ NHS Multi-Timeframe + Multi-Symbol Runtime ══════""
input bool NHS_MTF_MSF_Enable = true;
input bool NHS_MTF_MSF_UseDerivedMagic = " + Bool(settings.UseDerivedMagic) + @";
input NHS_MTF_TimeframeOption NHS_MTF_MSF_Timeframe1 = " + slots[0] + @";
input NHS_MTF_TimeframeOption NHS_MTF_MSF_Timeframe2 = " + slots[1] + @";
input NHS_MTF_TimeframeOption NHS_MTF_MSF_Timeframe3 = " + slots[2] + @";
input NHS_MTF_TimeframeOption NHS_MTF_MSF_Timeframe4 = " + slots[3] + @";
input NHS_MTF_TimeframeOption NHS_MTF_MSF_Timeframe5 = " + slots[4] + @";
input NHS_MTF_TimeframeOption NHS_MTF_MSF_Timeframe6 = " + slots[5] + @";
input NHS_MTF_TimeframeOption NHS_MTF_MSF_Timeframe7 = " + slots[6] + @";
input NHS_MTF_TimeframeOption NHS_MTF_MSF_Timeframe8 = " + slots[7] + @";
input NHS_MTF_TimeframeOption NHS_MTF_MSF_Timeframe9 = " + slots[8] + @";
input bool NHS_MTF_MSF_Deduplicate = " + Bool(settings.Deduplicate) + @";
input bool NHS_MTF_MSF_DashboardAware = " + Bool(settings.DashboardAware) + @";
input bool NHS_MTF_MSF_HedgingAware = " + Bool(settings.HedgingAware) + @";
input bool NHS_MTF_MSF_LogSizing = " + Bool(settings.LogSizing) + @";
input int NHS_MTF_MSF_HistoryRetrySeconds = " + settings.HistoryRetrySeconds + @";
input int NHS_MTF_MSF_PendingHistoryLogSeconds = " + settings.PendingHistoryLogSeconds + @";
input bool NHS_MTF_MSF_EnableTimer = " + Bool(settings.EnableTimer) + @";
input int NHS_MTF_MSF_TimerMilliseconds = " + settings.TimerMilliseconds + @";
int NHSMS_MSF_CurrentTimeframeIndex=-1;
int NHSMS_MSF_TimeframeCount=0;
long NHSMS_MSF_LastTickMsc[];
long NHSMS_MSF_LastHistoryRetry[];
long NHSMS_MSF_LastPendingHistoryLog[];
int NHSMS_MSF_EngineState[];
ENUM_TIMEFRAMES NHSMS_MSF_Timeframes[9];
ENUM_TIMEFRAMES NHSMS_MSF_SlotTimeframe(const int slot) { switch(slot) { case 0:return (ENUM_TIMEFRAMES)NHS_MTF_MSF_Timeframe1; case 1:return (ENUM_TIMEFRAMES)NHS_MTF_MSF_Timeframe2; case 2:return (ENUM_TIMEFRAMES)NHS_MTF_MSF_Timeframe3; case 3:return (ENUM_TIMEFRAMES)NHS_MTF_MSF_Timeframe4; case 4:return (ENUM_TIMEFRAMES)NHS_MTF_MSF_Timeframe5; case 5:return (ENUM_TIMEFRAMES)NHS_MTF_MSF_Timeframe6; case 6:return (ENUM_TIMEFRAMES)NHS_MTF_MSF_Timeframe7; case 7:return (ENUM_TIMEFRAMES)NHS_MTF_MSF_Timeframe8; case 8:return (ENUM_TIMEFRAMES)NHS_MTF_MSF_Timeframe9; } return PERIOD_CURRENT; }
void NHSMS_MSF_BuildTimeframes() { NHSMS_MSF_TimeframeCount=0; for(int i=0;i<9;i++) { ENUM_TIMEFRAMES tf=NHSMS_MSF_SlotTimeframe(i); if(tf==PERIOD_CURRENT || tf==0) continue; bool duplicate=false; if(NHS_MTF_MSF_Deduplicate) for(int j=0;j<NHSMS_MSF_TimeframeCount;j++) if(NHSMS_MSF_Timeframes[j]==tf) duplicate=true; if(!duplicate) NHSMS_MSF_Timeframes[NHSMS_MSF_TimeframeCount++]=tf; } }
ENUM_TIMEFRAMES NHSMS_MSF_CurrentPeriod() { if(NHSMS_MSF_CurrentTimeframeIndex>=0 && NHSMS_MSF_CurrentTimeframeIndex<NHSMS_MSF_TimeframeCount) return NHSMS_MSF_Timeframes[NHSMS_MSF_CurrentTimeframeIndex]; return (ENUM_TIMEFRAMES)_Period; }
int NHSMS_MSF_RegistryPerTimeframe() { return " + perTimeframe + @"; }
int NHSMS_MSF_RegistrySize() { return NHSMS_MSF_TimeframeCount*NHSMS_MSF_RegistryPerTimeframe(); }
int NHSMS_MSF_ActionIndex(const int symbolIndex,const int strategyIndex) { " + actionExpression + @" }
int NHSMS_MSF_ActionIndexFromFlat(const int flat) { " + flatExpression + @" }
void NHSMS_MSF_SetTimeframe(const int index) { NHSMS_MSF_CurrentTimeframeIndex=index; }
void NHSMS_MSF_ClearTimeframe() { NHSMS_MSF_CurrentTimeframeIndex=-1; }
";
    }

    /// <summary>
    /// OnInit builds timeframes and symbols, fails when either count is zero or resolution failed,
    /// sizes every per-frame array, and sets NHSMS_Initialized before calling each Base init. It
    /// succeeds if at least one frame initializes and starts the timer at no less than 100 ms.
    /// OnDeinit stops the timer and unwinds frames in reverse order.
    /// </summary>
    private static string BuildFooter(
        NormalizedMultiTimeframeSettings settings,
        bool portfolio)
    {
        string baseName = portfolio ? "NHSMS_MSF_BaseOn" : "NHSMS_MSF_BaseOn";
        string init = "int OnInit() { NHSMS_MSF_BuildTimeframes(); NHSMS_BuildSymbolTable(); if(NHSMS_HasFatalResolutionError || NHSMS_SymbolCount<=0 || NHSMS_MSF_TimeframeCount<=0) return INIT_FAILED; ArrayResize(NHSMS_ActionTrades,NHSMS_MSF_RegistrySize()); ArrayResize(NHSMS_MSF_LastTickMsc,NHSMS_MSF_TimeframeCount*NHSMS_SymbolCount); ArrayResize(NHSMS_MSF_LastHistoryRetry,NHSMS_MSF_TimeframeCount*NHSMS_SymbolCount); ArrayResize(NHSMS_MSF_LastPendingHistoryLog,NHSMS_MSF_TimeframeCount*NHSMS_SymbolCount); ArrayResize(NHSMS_MSF_EngineState,NHSMS_MSF_TimeframeCount*NHSMS_SymbolCount); NHSMS_Initialized=true; int success=0; for(int tf=0;tf<NHSMS_MSF_TimeframeCount;tf++) { NHSMS_MSF_SetTimeframe(tf); if(" + baseName + @"Init()==INIT_SUCCEEDED) success++; } NHSMS_MSF_ClearTimeframe(); if(NHS_MTF_MSF_EnableTimer) EventSetMillisecondTimer(MathMax(100,NHS_MTF_MSF_TimerMilliseconds)); return success>0?INIT_SUCCEEDED:INIT_FAILED; }";
        string tick = "void OnTick() { if(!NHSMS_Initialized) return; for(int tf=0;tf<NHSMS_MSF_TimeframeCount;tf++) { NHSMS_MSF_SetTimeframe(tf); " + baseName + @"Tick(); } NHSMS_MSF_ClearTimeframe(); }";
        string trade = "void OnTrade() { if(!NHSMS_Initialized) return; for(int tf=0;tf<NHSMS_MSF_TimeframeCount;tf++) { NHSMS_MSF_SetTimeframe(tf); " + baseName + @"Trade(); } NHSMS_MSF_ClearTimeframe(); }";
        string timer = "void OnTimer() { if(!NHSMS_Initialized || !NHS_MTF_MSF_EnableTimer) return; for(int tf=0;tf<NHSMS_MSF_TimeframeCount;tf++) { NHSMS_MSF_SetTimeframe(tf); " + baseName + @"Timer(); } NHSMS_MSF_ClearTimeframe(); }";
        string deinit = "void OnDeinit(const int reason) { if(NHS_MTF_MSF_EnableTimer) EventKillTimer(); for(int tf=NHSMS_MSF_TimeframeCount-1;tf>=0;tf--) { NHSMS_MSF_SetTimeframe(tf); " + baseName + @"Deinit(reason); } NHSMS_MSF_ClearTimeframe(); NHSMS_Initialized=false; }";
        return init + "\n" + tick + "\n" + trade + "\n" + timer + "\n" + deinit + "\n" + EndMarker;
    }

    /// <summary>
    /// Unknown strings map to OFF, which the generated BuildTimeframes skips.
    /// </summary>
    private static string ToMqlTimeframe(string value) => value switch
    {
        "M1" => "NHS_MTF_M1",
        "M5" => "NHS_MTF_M5",
        "M15" => "NHS_MTF_M15",
        "M30" => "NHS_MTF_M30",
        "H1" => "NHS_MTF_H1",
        "H4" => "NHS_MTF_H4",
        "D1" => "NHS_MTF_D1",
        "W1" => "NHS_MTF_W1",
        "MN1" => "NHS_MTF_MN1",
        _ => "NHS_MTF_OFF"
    };

    private static string Bool(bool value) => value ? "true" : "false";

    /// <summary>
    /// Counts braces from the opening one and returns the index where depth returns to zero, or -1
    /// if it never does. Text inside double quotes, with backslash escapes, is skipped; comments
    /// and single-quoted literals are not.
    /// </summary>
    private static int FindMatchingBrace(string source, int open)
    {
        int depth = 0;
        bool quote = false;
        bool escape = false;
        for (int i = open; i < source.Length; i++)
        {
            char c = source[i];
            if (quote)
            {
                if (escape) escape = false;
                else if (c == '\\') escape = true;
                else if (c == '"') quote = false;
                continue;
            }
            if (c == '"') quote = true;
            else if (c == '{') depth++;
            else if (c == '}' && --depth == 0) return i;
        }
        return -1;
    }
}

/*
 * Rewrites generated trading-robot source text by regex and string substitution, switching on
 * hooks chosen by option flags and by the optional grid settings. ApplyPortfolioRuntimeHooks first
 * rejects conflicting lot-sizing choices, then edits lot assignments, retry loops, exit and regime
 * parameters, and finally splices calls into the first OnInit, OnTick, OnTrade and OnDeinit
 * bodies. InsertBeforeFirstOrderSend places the entry-gate snippet ahead of the first order-send
 * call. Each step takes the previous step's output, so later inserts after the same function
 * header end up above earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace AlraRen.Engine.EaEnhancement
{
/// <summary>
/// Code-source post-injection pass for Money Management Suite and Risk & Exit Management Tools.
/// </summary>
public sealed partial class MoneyManagementInjector
{
    /// <summary>
    /// Applies Money Management and enhancement runtime hooks to the portfolio source.
    /// </summary>
    public string ApplyPortfolioRuntimeHooks(
        string code,
        IReadOnlyDictionary<string, object> options,
        PortfolioAdvancedEnhancementOptions? advanced)
    {
        bool mm   = B(options, "mm_Enable", false);
        bool hPC  = B(options, "enh_PerStratCap",  false);
        bool hDD  = B(options, "enh_DD",           false);
        bool hSP  = B(options, "enh_Spread",       false);
        bool hSE  = B(options, "enh_Session",      false);
        bool hNW  = B(options, "enh_News",         false);
        // The news-close tick hook has no key of its own; it follows enh_News.
        bool hNA  = hNW;
        bool hWL  = B(options, "enh_Win",          false);
        bool hLL  = B(options, "enh_Loss",         false);
        bool hLC  = B(options, "enh_LotCap",       false);
        bool hDS  = B(options, "enh_DailyPL",      false);
        bool hCH  = B(options, "enh_ConsecHalt",   false);
        bool hTL  = B(options, "enh_DailyTradeLimit", false);
        bool hOB  = B(options, "enh_OrdersPerBar", false);
        bool hCD  = B(options, "enh_Cooldown",     false);
        bool hNN  = B(options, "enh_NewsNamed",    false);
        bool hSC  = B(options, "enh_SessionLotCap",false);
        bool hGN  = B(options, "enh_GlobalNBars",  false);
        bool hST  = B(options, "enh_ATRBE",        false);
        bool hCL  = B(options, "enh_CSVLogger",    false);
        bool hEC  = B(options, "enh_EnrichComment",false);
        bool hATRSL  = B(options, "enh_ATRSL",         false);
        bool hATRTP  = B(options, "enh_ATRTP",         false);
        bool hATRTSL = B(options, "enh_ATRTSL",        false);
        bool hGXT    = B(options, "enh_GlobalExits",    false);
        bool hRegime = B(options, "enh_GlobalRegime",   false);
        bool hOpenPricesOpt = B(options, "enh_OpenPricesOpt", false);
        bool hExecRetry     = B(options, "enh_ExecRetry",     false);

        // Any one of these flags turns on the allow-new-entry gate call. The ATR, exits, regime,
        // N-bars, logger, comment, test-gate and retry flags are not part of it.
        bool hMg = hPC || hDD || hSP || hSE || hNW || hWL || hLL || hLC
                   || hDS || hCH || hTL || hOB || hCD || hNN || hSC;

        // The check runs before any text is edited. With MM and both grids enabled, this
        // MM-versus-grid message is the one thrown.
        if (mm)
        {
            if (advanced?.GridPointsEnabled == true ||
                advanced?.GridAtrEnabled == true)
                throw new InvalidOperationException(
                    "Money Management Suite and Grid are mutually exclusive lot-sizing sources.");
        }

        if (advanced?.GridPointsEnabled == true && advanced?.GridAtrEnabled == true)
            throw new InvalidOperationException(
                "Grid Points and Grid ATR are mutually exclusive lot-sizing sources; enable only one grid card.");

        // Lot-mode replacement: replace raw Entry_Amount / Maximum_Amount.
        if (mm)
        {
            // The captured trader index is kept through $1, so "g_traders[3].EntryAmount =
            // Entry_Amount;" becomes "g_traders[3].EntryAmount = GARRADEX_MM_ComputeLot(); …".
            // After this the Entry_Amount pattern no longer matches, which is why the grid passes
            // below rely on MM being off.
            code = Regex.Replace(
                code,
                @"g_traders\[(\d+)\]\.EntryAmount\s*=\s*Entry_Amount\s*;",
                "g_traders[$1].EntryAmount = GARRADEX_MM_ComputeLot(); // GARRADEX MM HTML parity",
                RegexOptions.CultureInvariant);

            code = Regex.Replace(
                code,
                @"g_traders\[(\d+)\]\.MaximumAmount\s*=\s*Maximum_Amount\s*;",
                "g_traders[$1].MaximumAmount = GARRADEX_MM_MaxLots; // GARRADEX MM HTML parity",
                RegexOptions.CultureInvariant);
        }

        if (advanced?.GridPointsEnabled == true ||
            advanced?.GridAtrEnabled == true)
        {
            // advanced cannot be null here, because the enclosing test needs it non-null to be
            // true.
            if (advanced.GridPointsEnabled && advanced.GridPointsInitialLotOverride > 0.0)
            {
                // Group 1 wraps the whole statement, so the trader index is group 2. m.Value
                // includes the trailing whitespace, so the override line lands after it. For index
                // 0 the result is "…Entry_Amount;\n      if(ENH_GridPts_Enable && …)
                // g_traders[0].EntryAmount=ENH_GridPts_InitialLotOverride;\n". Every matching
                // assignment is affected.
                code = Regex.Replace(
                    code,
                    @"(g_traders\[(\d+)\]\.EntryAmount\s*=\s*Entry_Amount\s*;)\s*",
                    m =>
                        m.Value +
                        "      if(ENH_GridPts_Enable && ENH_GridPts_InitialLotOverride>0) g_traders[" +
                        m.Groups[2].Value +
                        "].EntryAmount=ENH_GridPts_InitialLotOverride;\n",
                    RegexOptions.CultureInvariant);
            }

            // This cannot run together with the pip-grid override, because both grids enabled is
            // rejected above.
            if (advanced.GridAtrEnabled && advanced.GridAtrInitialLotOverride > 0.0)
            {
                code = Regex.Replace(
                    code,
                    @"(g_traders\[(\d+)\]\.EntryAmount\s*=\s*Entry_Amount\s*;)\s*",
                    m =>
                        m.Value +
                        "      if(ENH_GridATR_Enable && ENH_GridATR_InitialLotOverride>0) g_traders[" +
                        m.Groups[2].Value +
                        "].EntryAmount=ENH_GridATR_InitialLotOverride;\n",
                    RegexOptions.CultureInvariant);
            }
        }

        if (hExecRetry)
        {
            // Only loops whose counter is literally named attempt and starts at 0 are matched.
            // Spacing inside the header may vary.
            code = Regex.Replace(
                code,
                @"for\s*\(\s*int\s+attempt\s*=\s*0\s*;\s*attempt\s*<\s*TRADE_RETRY_COUNT\s*;",
                "for(int attempt=0; attempt<ENH_TradeRetryCount;",
                RegexOptions.CultureInvariant);

            // This is an ordinal match on the exact text, so a spaced variant such as "Sleep(
            // TRADE_RETRY_WAIT );" is left untouched.
            code = code.Replace("Sleep(TRADE_RETRY_WAIT);", "Sleep(ENH_TradeRetryWaitMs);", StringComparison.Ordinal);
        }

        // Entry pre-ticket gates.
        if (hMg || hSC || hATRSL || hATRTP || hATRTSL)
        {
            // The snippet relies on size, type, stopLoss, takeProfit and trlStop being in scope at
            // the order-send site. The early return assumes that site is inside a function
            // returning void.
            var gate = new System.Text.StringBuilder();
            // The gate works on a copy that is then written back, so whatever the copy holds after
            // the gate becomes the order size. With only ATR flags set, the copy and write-back
            // lines are still emitted and leave size unchanged.
            gate.AppendLine("double garradex_enh_size = size;");
            if (hMg || hSC)
                gate.AppendLine("if(!GARRADEX_EnhancementAllowNewEntry(garradex_enh_size, type)) { Print(\"[GARRADEX_ENH] Entry blocked by enhancement gate.\"); return; }");
            gate.AppendLine("size = garradex_enh_size;");
            // The code-time flag decides whether a line is emitted at all. The input named in each
            // line decides at run time whether the dynamic value replaces the fixed one.
            if (hATRSL)
                gate.AppendLine("if(ENH_ATRSL_Enable) stopLoss=GARRADEX_ATRSL_DynamicPoints(stopLoss);");
            if (hATRTP)
                gate.AppendLine("if(GARRADEX_ATRTP_Enable) takeProfit=GARRADEX_ATRTP_DynamicPoints(takeProfit);");
            if (hATRTSL)
                gate.AppendLine("if(GARRADEX_ATRTSL_Enable) trlStop=GARRADEX_ATRTSL_DynamicPoints(trlStop);");

            // Only the first order send receives the gate; any later send calls keep their
            // original form.
            code = InsertBeforeFirstOrderSend(code, gate.ToString());
        }

        // The option is read again here and gives the same value as hGN.
        if (B(options, "enh_GlobalNBars", false))
        {
            // The pattern tolerates an optional line break in the generated nBarExit test. The
            // enabled global count replaces nBarExit. For example, with a count of 4 and
            // market.Period 15, 4*(15*60)=3600 is added to the open time before comparing with the
            // tick time.
            code = Regex.Replace(
                code,
                @"if\(nBarExit>0\s*&&\s*\n?\s*\(market\.PositionOpenTime\+\(nBarExit \*\(\(int\) market\.Period\*60\)\)<market\.TickServerTime\)\)\s*\n?\s*return \(TradeDirection_Both\);",
                "{ int _effNBar=ENH_GlobalNBarsExit_Enable?ENH_GlobalNBarsExit_Count:nBarExit; if(_effNBar>0 && (market.PositionOpenTime+(_effNBar*((int)market.Period*60))<market.TickServerTime)) return TradeDirection_Both; }",
                RegexOptions.CultureInvariant);
        }

        if (hGXT)
        {
            // The capture keeps an optional S<n>_ prefix, so "strategy.PermanentSL =
            // S2_Stop_Loss;" falls back to S2_Stop_Loss when the global override is off.
            code = Regex.Replace(
                code,
                @"strategy\.PermanentSL\s*=\s*((?:S\d+_)?Stop_Loss)\s*;",
                 "strategy.PermanentSL = ENH_GlobalExits_Enable ? ENH_GlobalExits_SL : $1;",
                 RegexOptions.CultureInvariant);
             // The Use* flag is recomputed from the same ternary, so enabling the override with a
             // positive global SL also switches the permanent SL on.
             code = Regex.Replace(
                 code,
                 @"strategy\.UsePermanentSL\s*=\s*((?:S\d+_)?Stop_Loss)\s*>\s*0\s*;",
                 "strategy.UsePermanentSL = (ENH_GlobalExits_Enable ? ENH_GlobalExits_SL : $1) > 0;",
                 RegexOptions.CultureInvariant);
             code = Regex.Replace(
                 code,
                 @"strategy\.PermanentTP\s*=\s*((?:S\d+_)?Take_Profit)\s*;",
                 "strategy.PermanentTP = ENH_GlobalExits_Enable ? ENH_GlobalExits_TP : $1;",
                 RegexOptions.CultureInvariant);
             // Here the capture also takes the whitespace before ">", and that whitespace is kept
             // inside the parentheses.
             code = Regex.Replace(
                 code,
                 @"strategy\.UsePermanentTP\s*=\s*((?:S\d+_)?Take_Profit\s*)>\s*0\s*;",
                 "strategy.UsePermanentTP = (ENH_GlobalExits_Enable ? ENH_GlobalExits_TP : $1) > 0;",
                 RegexOptions.CultureInvariant);
             code = Regex.Replace(
                 code,
                 @"strategy\.UseBreakEven\s*=\s*((?:S\d+_)?Break_Even)\s*>\s*0\s*;",
                 "strategy.UseBreakEven = (ENH_GlobalExits_Enable ? ENH_GlobalExits_BE : $1) > 0;",
                 RegexOptions.CultureInvariant);
             code = Regex.Replace(
                 code,
                 @"strategy\.BreakEven\s*=\s*((?:S\d+_)?Break_Even)\s*;",
                 "strategy.BreakEven = ENH_GlobalExits_Enable ? ENH_GlobalExits_BE : $1;",
                 RegexOptions.CultureInvariant);
        }

        if (hRegime)
        {
            // The token order matches the parameter index: NumParam[0] maps to the ATR period and
            // NumParam[5] to the confirm bars.
            string[] regimeInputTokens =
            {
                "ENH_GlobalRegime_ATRPeriod",
                "ENH_GlobalRegime_TrendPeriod",
                "ENH_GlobalRegime_SqueezeThr",
                "ENH_GlobalRegime_BreakoutPct",
                "ENH_GlobalRegime_ScoreMargin",
                "ENH_GlobalRegime_ConfirmBars"
            };

            // CRLF is folded to LF before splitting, and the join below uses "\n", so the whole
            // source comes out LF-only after this block.
            string[] lines = code.Replace("\r\n", "\n").Split('\n');
            int getStrategyStart = -1;
            for (int i = 0; i < lines.Length; i++)
            {
                // This tracks the most recent GetStrategy header at or above the current line,
                // which marks the start of the enclosing function.
                if (Regex.IsMatch(lines[i], @"void\s+GetStrategy\d+\s*\("))
                    getStrategyStart = i;

                var m = Regex.Match(
                    lines[i],
                    @"^(\s*)strategy\.Slot\[1\]\.IndicatorPointer\.NumParam\[(\d)\]\.Value\s*=\s*Slot1IndParam(\d)\s*;\s*$");

                // The NumParam index and the Slot1IndParam suffix must be the same digit.
                // "NumParam[2] = Slot1IndParam3" is skipped.
                if (!m.Success || m.Groups[2].Value != m.Groups[3].Value)
                    continue;

                int paramIndex = int.Parse(m.Groups[2].Value);

                bool regimeSlot = false;
                int fnEnd = lines.Length;
                // The function ends at the next GetStrategy header, or at the end of the file if
                // there is none.
                for (int j = i + 1; j < lines.Length; j++)
                {
                    if (Regex.IsMatch(lines[j], @"void\s+GetStrategy\d+\s*\("))
                    {
                        fnEnd = j;
                        break;
                    }
                }

                for (int j = Math.Max(0, getStrategyStart); j < fnEnd; j++)
                {
                    if (lines[j].Contains("strategy.Slot[1].IndicatorName") &&
                        lines[j].Contains("GARRADEX Regime Classifier"))
                    {
                        regimeSlot = true;
                        break;
                    }
                }

                if (!regimeSlot)
                    continue;

                // Indentation is kept. For index 2 the value becomes "ENH_GlobalRegime_Enable ?
                // (double)ENH_GlobalRegime_SqueezeThr : (double)Slot1IndParam2".
                lines[i] =
                    $"{m.Groups[1].Value}strategy.Slot[1].IndicatorPointer.NumParam[{paramIndex}].Value = (ENH_GlobalRegime_Enable ? (double){regimeInputTokens[paramIndex]} : (double)Slot1IndParam{paramIndex});";
            }

            code = string.Join("\n", lines);
        }

        if (advanced?.GridPointsEnabled == true || advanced?.GridAtrEnabled == true)
        {
            // Each of the four replaces inserts directly after the first OnInit header, so they
            // run in reverse: ATR zero-step/SL checks, then ATR trail warn, then the pip-grid
            // pair. Both grids' lines are emitted whenever either grid is on; the runtime enables
            // gate them. If there is no OnInit, nothing is inserted.
            code = new Regex(@"int\s+OnInit\s*\(\s*\)\s*\{", RegexOptions.CultureInvariant)
                .Replace(
                    code,
                    m => m.Value +
                        "\n   if(ENH_GridPts_Enable && ENH_GridPts_TrailStepWarn) ENH_Grid_WarnTrailStepVsSpread(\"Pip grid\",ENH_GridPts_TrailArmCcy,ENH_GridPts_TrailStepCcy);",
                    1);

            code = new Regex(@"int\s+OnInit\s*\(\s*\)\s*\{", RegexOptions.CultureInvariant)
                .Replace(
                    code,
                    m => m.Value +
                        "\n   if(ENH_GridPts_Enable) { ENH_Grid_WarnZeroTrailStep(\"Pip grid\",ENH_GridPts_TrailArmCcy,ENH_GridPts_TrailStepCcy); ENH_Grid_WarnLegSLTPNoBasketSL(\"Pip grid\",(int)ENH_GridPts_LegSLTPMode,ENH_GridPts_StopLossCcy,ENH_GridPts_SLPctEquity); }",
                    1);

            code = new Regex(@"int\s+OnInit\s*\(\s*\)\s*\{", RegexOptions.CultureInvariant)
                .Replace(
                    code,
                    m => m.Value +
                        "\n   if(ENH_GridATR_Enable && ENH_GridATR_TrailStepWarn) ENH_Grid_WarnTrailStepVsSpread(\"ATR grid\",ENH_GridATR_TrailArmCcy,ENH_GridATR_TrailStepCcy);",
                    1);

            code = new Regex(@"int\s+OnInit\s*\(\s*\)\s*\{", RegexOptions.CultureInvariant)
                .Replace(
                    code,
                    m => m.Value +
                        "\n   if(ENH_GridATR_Enable) { ENH_Grid_WarnZeroTrailStep(\"ATR grid\",ENH_GridATR_TrailArmCcy,ENH_GridATR_TrailStepCcy); ENH_Grid_WarnLegSLTPNoBasketSL(\"ATR grid\",(int)ENH_GridATR_LegSLTPMode,ENH_GridATR_StopLossCcy,ENH_GridATR_SLPctEquity); }",
                    1);
        }

        if (hCL)
        {
            var rxFirstOnInit = new Regex(@"int\s+OnInit\s*\(\s*\)\s*\{", RegexOptions.CultureInvariant);
            // This runs after the grid inserts, so logger initialisation becomes the first
            // statement of OnInit.
            code = rxFirstOnInit.Replace(code, m => m.Value + "\n   GARRADEX_CSVLogger_Init();", 1);
        }

        // Tick pipeline post-pass.
        {
            // GARRADEX_TickCache is always inserted at the top of the first OnTick, even when no
            // enhancement is enabled.
            var tick = new System.Text.StringBuilder();
            // TickCache runs first, and the test gate comes next, so a failed gate also skips
            // every hook listed after it on that tick.
            tick.AppendLine("   GARRADEX_TickCache();");
            if (hOpenPricesOpt) tick.AppendLine("   if(!GARRADEX_TestGate()) return;");
            if (hNA)  tick.AppendLine("   GARRADEX_News_ClosePositions();");
            if (hST)  tick.AppendLine("   GARRADEX_ATRBE_ManagePositions();");
            if (hGN)  tick.AppendLine("   GARRADEX_NBars_Check();");
            if (hCL)  tick.AppendLine("   GARRADEX_CSVLogger_Tick();");
            if (advanced?.GridPointsEnabled == true ||
                advanced?.GridAtrEnabled == true)
            {
                // The grid line calls GARRADEX_TickCache again to capture its new-bar result. It
                // then runs the grid tick once per non-null trader, setting g_activeStrategyIndex
                // before each call.
                tick.AppendLine("   ENH_TickCache_newBar=GARRADEX_TickCache(); for(int enh_i=0;enh_i<PORTFOLIO_SIZE;enh_i++) if(g_traders[enh_i]!=NULL){g_activeStrategyIndex=enh_i;ENH_Grid_OnTick();}");
            }

            // Only the first OnTick header is used. The tick snippet already ends with a newline
            // from AppendLine.
            var rxOnTick = new Regex(@"void\s+OnTick\s*\(\s*\)\s*\{", RegexOptions.CultureInvariant);
            code = rxOnTick.Replace(code, m => m.Value + "\n" + tick, 1);
        }

        // OnTrade pipeline for MM wins / losses plus consecutive-loss halt.
        if (hWL || hLL || hCH)
        {
            // The cooldown and daily-limit block below also inserts right after this header, so at
            // run time its calls execute before these.
            var rxOnTrade = new Regex(@"void\s+OnTrade\s*\(\s*\)\s*\{", RegexOptions.CultureInvariant);
            string _calls = (hWL || hLL ? "\n   GARRADEX_MM_OnTradeUpdate();" : "") + (hCH ? "\n   GARRADEX_ConsecHalt_TradeUpdate();" : "");
            code = rxOnTrade.Replace(code, m => m.Value + _calls, 1);
        }

        // hCL adds no call of its own here. With only hCL set, the appended text is empty and
        // OnTrade is unchanged.
        if (hCD || hTL || hCL)
        {
            var rxOnTradeAfter = new Regex(@"void\s+OnTrade\s*\(\s*\)\s*\{", RegexOptions.CultureInvariant);
            string after = (hCD ? "\n   GARRADEX_Cooldown_Trigger();" : "")
                         + (hTL ? "\n   GARRADEX_DailyTradeLimit_TradeUpdate();" : "");
            code = rxOnTradeAfter.Replace(code, m => m.Value + after, 1);
        }

        // The match is the exact ordinal text, so a different spacing of the signature gets no
        // logger deinit.
        if (hCL && code.Contains("void OnDeinit(const int reason) {", StringComparison.Ordinal))
        {
            code = code.Replace(
                "void OnDeinit(const int reason) {",
                "void OnDeinit(const int reason) {\n   GARRADEX_CSVLogger_Deinit();",
                StringComparison.Ordinal);
        }

        // This insert goes directly after the header too, so with both flags set ATRSL deinit runs
        // before the CSV logger deinit.
        if (hATRSL && code.Contains("void OnDeinit(const int reason) {", StringComparison.Ordinal))
        {
            code = code.Replace(
                "void OnDeinit(const int reason) {",
                "void OnDeinit(const int reason) {\n   GARRADEX_ATRSL_Deinit();",
                StringComparison.Ordinal);
        }

        if (hEC)
        {
            string repl = "request.comment = GARRADEX_EnrichComment(IntegerToString(m_magic));";
            // The exact column-aligned form is tried first. Otherwise the regex rewrites every
            // IntegerToString comment assignment, whatever its argument, to the m_magic-based
            // call.
            if (code.Contains("request.comment      = IntegerToString(m_magic);", StringComparison.Ordinal))
                code = code.Replace("request.comment      = IntegerToString(m_magic);", repl, StringComparison.Ordinal);
            else
                code = Regex.Replace(
                    code,
                    @"request\.comment\s*=\s*IntegerToString\([^;]+\);",
                    repl,
                    RegexOptions.CultureInvariant);
        }

        return code;
    }

    /// <summary>
    /// Puts <paramref name="gate"/> before the first <c>bool response = actionTrade.ManageOrderSend(…)</c>,
    /// or else the first bare <c>actionTrade.ManageOrderSend(…)</c>: where the entry gates sit.
    /// </summary>
    internal static string InsertBeforeFirstOrderSend(string code, string gate)
    {
        // The indent group can take preceding newlines as well as spaces. The gate goes after that
        // whitespace and the trimmed statement follows it, so the call keeps its position relative
        // to surrounding code. Arguments cannot contain ';'.
        var rxResp = new Regex(
            @"(?<indent>\s*)bool\s+response\s*=\s*actionTrade\.ManageOrderSend\((?<args>[^;]+)\);",
            RegexOptions.CultureInvariant);

        string before = code;
        code = rxResp.Replace(code, m => m.Groups["indent"].Value + gate + m.Value.TrimStart(), 1);

        // An unchanged string means no "bool response =" form exists. If the bare form is also
        // absent, the code is returned without the gate.
        if (before == code)
        {
            var rxManage = new Regex(
                @"(?<indent>\s*)actionTrade\.ManageOrderSend\((?<args>[^;]+)\);",
                RegexOptions.CultureInvariant);
            code = rxManage.Replace(
                code,
                m => m.Groups["indent"].Value + gate + m.Value.TrimStart(),
                1);
        }
        return code;
    }
}
} // namespace AlraRen.Engine.EaEnhancement

/*
 * Rewrites generated trading-strategy source text using regex and plain string substitutions.
 * ApplySingleRuntimeHooks reads boolean options and inserts calls and guard lines into OnInit,
 * OnTick, OnTrade, OnDeinit and before the ManageOrderSend line, and turns some input declarations
 * into consts. RemoveExistingMmInjection removes a marked enhancement block and reverses many of
 * those call-site rewrites. PatchMartingaleEntryDirection adds a direction record to DoEntryTrade,
 * and FixIndicatorMethodNameCollisions qualifies calls whose name matches both an Indicator method
 * and a class derived from Indicator. Every rewrite depends on exact anchor text; when an anchor
 * is missing, that step leaves the text as it was.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace AlraRen.Engine.EaEnhancement;

public sealed partial class MoneyManagementInjector
{
    /// <summary>
    /// Returns the rewritten source. No step checks for hooks already present, so each call inserts
    /// its lines again into text it has already processed.
    /// </summary>
    private string ApplySingleRuntimeHooks(string code, IReadOnlyDictionary<string, object> options)
    {

        // The value read for "enabled" is passed as the default for "mm_Enable", so it applies
        // only when "mm_Enable" is absent.
        bool mm = B(options, "mm_Enable", B(options, "enabled", false));
        bool enhSpread = B(options, "enh_Spread", false);
        bool enhExecRetry = B(options, "enh_ExecRetry", false);
        // The news, win, loss and four ATR flags are ANDed with mm. For example, enh_ATRSL=true
        // with mm off gives enhATRSL=false, so no ATR stop line, init call or deinit call is
        // written.
        bool enhNews = mm && B(options, "enh_News", false);
        bool enhWin = mm && B(options, "enh_Win", false);
        bool enhLoss = mm && B(options, "enh_Loss", false);
        bool enhSession = B(options, "enh_Session", false);
        bool enhLotCap = B(options, "enh_LotCap", false);
        bool enhSessionLotCap = B(options, "enh_SessionLotCap", false);
        bool enhATRSL = mm && B(options, "enh_ATRSL", false);
        bool enhATRTP = mm && B(options, "enh_ATRTP", false);
        bool enhATRBE = mm && B(options, "enh_ATRBE", false);
        bool enhATRTSL = mm && B(options, "enh_ATRTSL", false);
        bool enhDailyPL = B(options, "enh_DailyPL", false);
        bool enhConsecHalt = B(options, "enh_ConsecHalt", false);
        bool enhGlobalNBars = B(options, "enh_GlobalNBars", false);
        bool enhDailyTradeLimit = B(options, "enh_DailyTradeLimit", false);
        bool enhCooldown = B(options, "enh_Cooldown", false);
        bool enhNewsNamed = B(options, "enh_NewsNamed", false);
        bool enhCSVLogger = B(options, "enh_CSVLogger", false);
        bool enhEnrichComment = B(options, "enh_EnrichComment", false);

        // Any one of these flags turns on the entry gate. enh_DD and enh_PerStratCap are read only
        // here and add no other hook.
        bool needsGate = B(options, "enh_DD", false)
            || enhSpread || enhNews || enhWin || enhLoss || enhSession
            || enhLotCap || enhDailyPL || enhConsecHalt || enhGlobalNBars
            || enhDailyTradeLimit || enhCooldown || enhNewsNamed
            || enhSessionLotCap || B(options, "enh_PerStratCap", false);

        if (mm)
        {
            // Whitespace around '=' may vary. Every match is replaced, not only the first.
            code = Regex.Replace(
                code,
                @"actionTrade\.EntryAmount\s*=\s*Entry_Amount\s*;",
                "actionTrade.EntryAmount = NHS_MM_ComputeLot(Stop_Loss); // NHS MM HTML parity",
                RegexOptions.CultureInvariant);

            code = Regex.Replace(
                code,
                @"actionTrade\.MaximumAmount\s*=\s*Maximum_Amount\s*;",
                "actionTrade.MaximumAmount = NHS_MM_MaxLots; // NHS MM HTML parity",
                RegexOptions.CultureInvariant);

            // This is an exact ordinal match, so a differently spaced assignment is left as it is.
            code = code.Replace("strategy.UseAccountPercentEntry = true;",
                "strategy.UseAccountPercentEntry = false; // NHS MM: prevent double-scaling",
                StringComparison.Ordinal);
        }

        // ATR break-even is not in this set because it acts from OnTick rather than at order send.
        bool needsBreakerHook = needsGate || enhATRSL || enhATRTP || enhATRTSL;
        if (needsBreakerHook)
        {
            var preNB = new StringBuilder();
            if (needsGate)
            {
                // The gate receives a copy of size, and that copy is written back to size only
                // when the gate returns true.
                preNB.AppendLine("        double nhs_size = size;");
                // When the gate returns false, the method prints and returns before any order is
                // sent.
                preNB.AppendLine("        if(!NHS_EnhancementAllowNewEntry(nhs_size, type)) { Print(\"[NHS] Entry blocked by enhancement gate.\"); return; }");
                preNB.AppendLine("        size = nhs_size;");
            }
            if (enhATRSL) preNB.AppendLine("        stopLoss = NHS_ATRSL_DynamicPoints(stopLoss);");
            if (enhATRTP) preNB.AppendLine("        takeProfit = NHS_ATRTP_DynamicPoints(takeProfit);");
            if (enhATRTSL)
            {
                // Turning on ATR trailing also forces the trailing mode to tick mode.
                preNB.AppendLine("        trlStop = NHS_ATRTSL_DynamicPoints(trlStop); trlMode = TrailingStopMode_Tick;");
            }

            // The anchor must match exactly, with no spaces. If it is absent, the built lines are
            // dropped without notice.
            const string nb = "bool response=actionTrade.ManageOrderSend(type,size,stopLoss,takeProfit,trlMode,trlStop,breakEven);";
            if (preNB.Length > 0 && code.Contains(nb, StringComparison.Ordinal))
                code = code.Replace(nb, preNB + "        " + nb, StringComparison.Ordinal);
        }

        if (enhExecRetry)
        {
            // Only the loop header up to the bound is rewritten, so the rest of the loop stays as
            // it was.
            code = Regex.Replace(
                code,
                @"for\s*\(\s*int\s+attempt\s*=\s*0\s*;\s*attempt\s*<\s*TRADE_RETRY_COUNT\s*;",
                "for(int attempt=0; attempt<ENH_TradeRetryCount;",
                RegexOptions.CultureInvariant);
            code = code.Replace("Sleep(TRADE_RETRY_WAIT);", "Sleep(ENH_TradeRetryWaitMs);", StringComparison.Ordinal);
        }
        StringBuilder init = new();
        // Both the underscored and the non-underscored spelling of each grid key are accepted.
        if (B(options, "enh_GridPoints", false) || B(options, "enhGridPoints", false) || B(options, "enh_GridATR", false) || B(options, "enhGridATR", false))
        {
            init.AppendLine("   if(ENH_GridPts_Enable && ENH_GridPts_TrailStepWarn) ENH_Grid_WarnTrailStepVsSpread(\"Pip grid\",ENH_GridPts_TrailArmCcy,ENH_GridPts_TrailStepCcy);");
            init.AppendLine("   if(ENH_GridPts_Enable) { ENH_Grid_WarnZeroTrailStep(\"Pip grid\",ENH_GridPts_TrailArmCcy,ENH_GridPts_TrailStepCcy); ENH_Grid_WarnLegSLTPNoBasketSL(\"Pip grid\",(int)ENH_GridPts_LegSLTPMode,ENH_GridPts_StopLossCcy,ENH_GridPts_SLPctEquity); }");
            init.AppendLine("   if(ENH_GridATR_Enable && ENH_GridATR_TrailStepWarn) ENH_Grid_WarnTrailStepVsSpread(\"ATR grid\",ENH_GridATR_TrailArmCcy,ENH_GridATR_TrailStepCcy);");
            init.AppendLine("   if(ENH_GridATR_Enable) { ENH_Grid_WarnZeroTrailStep(\"ATR grid\",ENH_GridATR_TrailArmCcy,ENH_GridATR_TrailStepCcy); ENH_Grid_WarnLegSLTPNoBasketSL(\"ATR grid\",(int)ENH_GridATR_LegSLTPMode,ENH_GridATR_StopLossCcy,ENH_GridATR_SLPctEquity); }");
        }
        if (enhATRSL) init.AppendLine("   NHS_ATRSL_Init();");
        if (enhDailyPL) init.AppendLine("   NHS_DailyPL_Init();");
        if (enhCSVLogger) init.AppendLine("   NHS_CSVLogger_Init();");

        // The block is inserted just after the opening brace of the first OnInit() match only.
        // Without that signature, nothing is inserted.
        if (init.Length > 0) code = new Regex(@"int\s+OnInit\s*\(\s*\)\s*\{", RegexOptions.CultureInvariant).Replace(code, m => m.Value + Environment.NewLine + init, 1);

        // The tick block is always built, and its order matters. For example, with spread checking
        // on and the spread check failing, the news close and ATR break-even calls have already
        // run, while the NBars and CSV tick calls are skipped.
        StringBuilder tick = new();
        tick.AppendLine("   NHS_TickCache();");
        tick.AppendLine("   if(!NHS_TestGate()) return;");
        if (enhNews) tick.AppendLine("   NHS_News_ClosePositions();");
        if (enhATRBE) tick.AppendLine("   NHS_ATRBE_ManagePositions();");
        if (enhSpread) tick.AppendLine("   if(!NHS_Spread_OK()) return;");
        if (enhSession) tick.AppendLine("   if(!NHS_Session_IsAllowed()) return;");
        if (enhConsecHalt) tick.AppendLine("   if(!NHS_ConsecHalt_OK()) return;");
        if (enhDailyTradeLimit) tick.AppendLine("   if(!NHS_DailyTradeLimit_OK()) return;");
        if (enhCooldown) tick.AppendLine("   if(!NHS_Cooldown_OK()) return;");
        if (enhNewsNamed) tick.AppendLine("   if(!NHS_NewsNamed_OK()) return;");
        if (enhGlobalNBars) tick.AppendLine("   NHS_NBars_Check();");
        if (enhCSVLogger) tick.AppendLine("   NHS_CSVLogger_Tick();");
        // Unlike the other entry points, OnTick always receives its block.
        code = new Regex(@"void\s+OnTick\s*\(\s*\)\s*\{", RegexOptions.CultureInvariant).Replace(code, m => m.Value + Environment.NewLine + tick, 1);

        StringBuilder trade = new();
        // Win and loss tracking share one OnTrade call.
        if (enhWin || enhLoss) trade.AppendLine("   NHS_MM_OnTradeUpdate();");
        if (enhConsecHalt) trade.AppendLine("   NHS_ConsecHalt_TradeUpdate();");
        if (enhCooldown) trade.AppendLine("   NHS_Cooldown_Trigger();");
        if (enhDailyTradeLimit) trade.AppendLine("   NHS_DailyTradeLimit_TradeUpdate();");
        if (trade.Length > 0) code = new Regex(@"void\s+OnTrade\s*\(\s*\)\s*\{", RegexOptions.CultureInvariant).Replace(code, m => m.Value + Environment.NewLine + trade, 1);

        StringBuilder deinit = new();
        if (enhATRSL) deinit.AppendLine("   NHS_ATRSL_Deinit();");
        if (enhCSVLogger) deinit.AppendLine("   NHS_CSVLogger_Deinit();");
        // The signature must declare exactly "const int reason" for the block to be inserted.
        if (deinit.Length > 0) code = new Regex(@"void\s+OnDeinit\s*\(\s*const\s+int\s+reason\s*\)\s*\{", RegexOptions.CultureInvariant).Replace(code, m => m.Value + Environment.NewLine + deinit, 1);

        if (enhEnrichComment)
        {
            // Only the plain magic-number comment assignment is wrapped. Any other comment
            // expression stays unchanged.
            code = Regex.Replace(
                code,
                @"request\.comment\s*=\s*IntegerToString\(Magic_Number\);",
                "request.comment = NHS_EnrichComment(IntegerToString(Magic_Number));",
                RegexOptions.CultureInvariant);
        }

        if (mm)
        {
            // For the first matching input line of each field, the original line is kept as a
            // comment and a const with the same type and default follows. For example, "input
            // double Entry_Amount = 0.01; // lots" becomes that line behind "// [NHS-MM owns lot
            // sizing] ", then "const double Entry_Amount = 0.01; // MM owns size".
            foreach (var field in new[] { "Entry_Amount", "Maximum_Amount", "Martingale_Multiplier" })
            {
                // Group 1 holds the whole line including any trailing comment, group 2 the type
                // and group 3 the default value. The line must begin with input, optionally
                // preceded by static.
                var rx = new Regex(
                    @"^([ \t]*(?:static )?input[ \t]+(\w+)[ \t]+" + Regex.Escape(field) + @"[ \t]*=[ \t]*([^;\n]+);[^\n]*)$",
                    RegexOptions.Multiline | RegexOptions.CultureInvariant);
                code = rx.Replace(code, m => "// [NHS-MM owns lot sizing] " + m.Groups[1].Value + Environment.NewLine + "const " + m.Groups[2].Value + " " + field + " = " + m.Groups[3].Value.Trim() + "; // MM owns size", 1);
            }
        }

        if (B(options, "enh_HideSELNOTO", false))
        {
            // Once the MM pass has turned Entry_Amount and Maximum_Amount into a commented line
            // plus a const, their lines no longer begin with input. This pass then skips them, and
            // they keep the MM form.
            foreach (var field in new[] { "Entry_Amount", "Maximum_Amount", "Adding_Amount", "Reducing_Amount", "Protection_Min_Account", "Bar_Close_Advance", "Write_Log_File" })
            {
                var rx = new Regex(
                    @"^([ \t]*(?:static )?input[ \t]+(\w+)[ \t]+" + Regex.Escape(field) + @"[ \t]*=[ \t]*([^;\n]+);[^\n]*)$",
                    RegexOptions.Multiline | RegexOptions.CultureInvariant);
                code = rx.Replace(code, m => "// [NHS-HideSELNOTO] " + m.Groups[1].Value + Environment.NewLine + "const " + m.Groups[2].Value + " " + field + " = " + m.Groups[3].Value.Trim() + "; // [NHS-HideSELNOTO] compiled-in", 1);
            }
        }

        if (B(options, "enh_HideStrat", false))
        {
            // All IndicatorName<n> and Slot<n>IndParam<n> inputs are converted, not only the first
            // of each.
            var rxStrategy = new Regex(
                @"^([ \t]*(?:static )?input[ \t]+(\w+)[ \t]+((?:IndicatorName\d+|Slot\d+IndParam\d+))[ \t]*=[ \t]*([^;\n]+);[^\n]*)$",
                RegexOptions.Multiline | RegexOptions.CultureInvariant);
            code = rxStrategy.Replace(code, m => "// [NHS-HideStrat] " + m.Groups[1].Value + Environment.NewLine + "const " + m.Groups[2].Value + " " + m.Groups[3].Value + " = " + m.Groups[4].Value.Trim() + "; // [NHS-HideStrat] compiled-in");
        }
        return code;
    }

    /// <summary>
    /// The earliest of the three begin markers fixes where the removal starts. Without any of them
    /// the text comes back unchanged, and the call-site cleanup below does not run.
    /// </summary>
    private static string RemoveExistingMmInjection(string code, bool singleTarget)
    {
        int[] markers = new[]
        {
            code.IndexOf("// NHS_ENHANCEMENT_BLOCK_BEGIN", StringComparison.Ordinal),
            code.IndexOf("// NHS_MM_SUITE_INJECTED", StringComparison.Ordinal),
            code.IndexOf("//| BEGIN NHS ENHANCEMENT RUNTIME", StringComparison.Ordinal),
        }.Where(x => x >= 0).ToArray();
        int primary = markers.Length == 0 ? -1 : markers.Min();
        if (primary < 0)
            return code;

        // When the BLOCK_BEGIN marker exists, removal starts at primary. Otherwise it backs up to
        // the last "\n//+" header line before the marker.
        bool hadV12Begin = code.Contains("// NHS_ENHANCEMENT_BLOCK_BEGIN", StringComparison.Ordinal);
        int markerStart = hadV12Begin
            ? primary
            : code.LastIndexOf("\n//+", primary - 1, StringComparison.Ordinal);
        // Skipping the '\n' keeps the line break that precedes the header.
        if (markerStart >= 0 && !hadV12Begin && !code.AsSpan(markerStart, Math.Min("// NHS_ENHANCEMENT_BLOCK_BEGIN".Length, code.Length - markerStart)).StartsWith("// NHS_ENHANCEMENT_BLOCK_BEGIN".AsSpan(), StringComparison.Ordinal))
            markerStart++;
        // Here the CR/LF before the marker line is removed too, so no empty line is left behind.
        if (hadV12Begin && markerStart > 0 && code[markerStart - 1] is '\n')
        {
            markerStart--;
            if (markerStart > 0 && code[markerStart - 1] is '\r')
                markerStart--;
        }
        if (markerStart < 0)
            markerStart = primary;
        // BLOCK_END is preferred. Otherwise the earlier of the two legacy end markers is used:
        // legacyEnd 500 and nextLegacyEnd 800 give 500, while legacyEnd -1 and nextLegacyEnd 800
        // give 800.
        int end = code.IndexOf("// NHS_ENHANCEMENT_BLOCK_END", primary, StringComparison.Ordinal);
        int legacyEnd = code.IndexOf("//| END NHS MM SUITE", primary, StringComparison.Ordinal);
        int nextLegacyEnd = code.IndexOf("//| END NHS ENHANCEMENT SUITE", primary, StringComparison.Ordinal);
        int finalEnd = end >= 0 ? end : (legacyEnd >= 0 && (nextLegacyEnd < 0 || legacyEnd < nextLegacyEnd) ? legacyEnd : nextLegacyEnd);
        if (finalEnd >= 0)
        {
            // Removal runs through the newline that ends the end-marker line, or to the end of the
            // text.
            int lineEnd = code.IndexOf('\n', finalEnd);
            if (lineEnd < 0) lineEnd = code.Length; else lineEnd++;
            code = code.Remove(markerStart, lineEnd - markerStart);
        }
        else
        {
            // Without an end marker, only the text from the start through the end of the marker
            // line is removed.
            int lineEnd = code.IndexOf('\n', primary);
            if (lineEnd < 0) lineEnd = code.Length; else lineEnd++;
            code = code.Remove(markerStart, lineEnd - markerStart);
        }

        // These calls restore the plain Entry_Amount and Maximum_Amount assignments in both the
        // single and the g_traders[n] forms, dropping any trailing comment.
        code = Regex.Replace(code, @"actionTrade\.EntryAmount\s*=\s*NHS_MM_ComputeLot\(Stop_Loss\)\s*;[^\r\n]*", "actionTrade.EntryAmount = Entry_Amount;", RegexOptions.CultureInvariant);
        code = Regex.Replace(code, @"g_traders\[(\d+)\]\.EntryAmount\s*=\s*NHS_MM_ComputeLot\(\)\s*;[^\r\n]*", "g_traders[$1].EntryAmount = Entry_Amount;", RegexOptions.CultureInvariant);
        code = Regex.Replace(code, @"actionTrade\.MaximumAmount\s*=\s*NHS_MM_MaxLots\s*;[^\r\n]*", "actionTrade.MaximumAmount = Maximum_Amount;", RegexOptions.CultureInvariant);
        code = Regex.Replace(code, @"g_traders\[(\d+)\]\.MaximumAmount\s*=\s*NHS_MM_MaxLots\s*;[^\r\n]*", "g_traders[$1].MaximumAmount = Maximum_Amount;", RegexOptions.CultureInvariant);
        code = code.Replace("strategy.UseAccountPercentEntry = false; // NHS MM: prevent double-scaling", "strategy.UseAccountPercentEntry = true;", StringComparison.Ordinal);
        // The g_traders[n] percent-entry lines are deleted whole rather than set back to true.
        code = Regex.Replace(code, @"[ \t]*g_traders\[(\d+)\]\.UseAccountPercentEntry\s*=\s*false;[^\r\n]*\r?\n", string.Empty, RegexOptions.CultureInvariant);

        // This list also holds names that ApplySingleRuntimeHooks never writes, such as
        // NHS_DailyPL_Check and NHS_OrdersPerBar_OK.
        string[] helperCalls = new[]
        {
            "NHS_TickCache","NHS_TestGate","NHS_News_ClosePositions","NHS_ATRBE_ManagePositions",
            "NHS_ATRSL_Init","NHS_DailyPL_Init","NHS_CSVLogger_Init",
            "NHS_Spread_OK","NHS_Session_IsAllowed","NHS_DailyPL_Check",
            "NHS_ConsecHalt_OK","NHS_DailyTradeLimit_OK","NHS_OrdersPerBar_OK",
            "NHS_Cooldown_OK","NHS_NewsNamed_OK","NHS_NBars_Check","NHS_CSVLogger_Tick",
            "NHS_MM_OnTradeUpdate","NHS_ConsecHalt_TradeUpdate","NHS_Cooldown_Trigger",
            "NHS_DailyTradeLimit_TradeUpdate","NHS_DailyTradeLimit_Count",
            "NHS_ATRSL_Deinit","NHS_CSVLogger_Deinit"
        };

        foreach (string fn in helperCalls)
        {
            // The pattern deletes a whole line that is either an "if(" line containing the call or
            // a statement starting with the call, for example "   if(!NHS_Spread_OK()) return;".
            // It applies anywhere in the text, and "if (" with a space does not match.
            var rx = new Regex(
                @"^[ \t]*(?:if\([^\r\n]*" + Regex.Escape(fn) + @"\([^\r\n]*\)[^\r\n]*|" + Regex.Escape(fn) + @"\([^\r\n]*\);)[^\r\n]*\r?\n",
                RegexOptions.Multiline | RegexOptions.CultureInvariant);
            code = rx.Replace(code, string.Empty);
        }

        // This collapses the blank line left directly after the OnTick brace and after the
        // test-gate line.
        code = Regex.Replace(code, @"(void\s+OnTick\s*\(\s*\)\s*\{\r?\n)\r?\n", "$1", RegexOptions.CultureInvariant);
        code = Regex.Replace(code, @"(if\(!NHS_TestGate\(\)\)\s*return;\r?\n)\r?\n", "$1", RegexOptions.CultureInvariant);
        // The three-line gate block is removed, whether its temporary is named nhs_size or
        // nhs_enh_size.
        code = Regex.Replace(code, @"[ \t]*double (?:nhs_size|nhs_enh_size)\s*=\s*size;\r?\n[ \t]*if\(!NHS_EnhancementAllowNewEntry\([^\r\n]*\)\)\s*\{[^\r\n]*\}\s*\r?\n[ \t]*size\s*=\s*nhs_(?:size|enh_size);\r?\n", string.Empty, RegexOptions.Multiline | RegexOptions.CultureInvariant);
        // The ATR lines are removed, including the trailing-mode assignment on the trlStop line.
        code = Regex.Replace(code, @"[ \t]*(?:stopLoss\s*=\s*NHS_ATRSL_DynamicPoints\([^\r\n]*\);|takeProfit\s*=\s*NHS_ATRTP_DynamicPoints\([^\r\n]*\);|trlStop\s*=\s*NHS_ATRTSL_DynamicPoints\([^\r\n]*\);[^\r\n]*)\r?\n", string.Empty, RegexOptions.Multiline | RegexOptions.CultureInvariant);

        if (singleTarget)
        {
            // Only the ternary ENH_EnrichComment_Enable form is reverted, and only when
            // singleTarget is set. The NHS_EnrichComment(...) wrap is not touched.
            code = Regex.Replace(
                code,
                @"request\.comment\s*=\s*ENH_EnrichComment_Enable\s*\?\s*\(ENH_Comment_Prefix\s*\+\s*""_""\s*\+\s*IntegerToString\(Magic_Number\)\)\s*:\s*IntegerToString\(Magic_Number\)\s*;",
                "request.comment      = IntegerToString(Magic_Number);",
                RegexOptions.CultureInvariant);
        }

        // Restore consts that [NHS-HideSELNOTO]/[NHS-HideStrat] marked "compiled-in"
        // back into plain input lines on detach.
        code = Regex.Replace(code,
            @"^// \[NHS-HideSELNOTO\] ([^\r\n]*)\r?\nconst \w+ \w+ = [^\r\n]*; // \[NHS-HideSELNOTO\] compiled-in\r?\n?",
            "$1\n",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);
        // Restored lines end with "\n" even where the text used "\r\n".
        code = Regex.Replace(code,
            @"^// \[NHS-HideStrat\] ([^\r\n]*)\r?\nconst \w+ \w+ = [^\r\n]*; // \[NHS-HideStrat\] compiled-in\r?\n?",
            "$1\n",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);
        return code;
    }


    private static string PatchMartingaleEntryDirection(string code, IReadOnlyDictionary<string, object> options)
    {
        // Record the direction of each entry attempt in DoEntryTrade
        // (g_garradex_mm_mart_last_dir: 1=Long, -1=Short, 0=none) so the
        // per-direction martingale can scale long and short lots separately.
        if (!B(options, "mm_AllowMartingale", false)) return code;
        // Per-direction tracking defaults to on when the option is absent. The hook text below
        // also serves as a marker, so a second call changes nothing.
        if (!B(options, "mm_MartSeparateByDir", true)) return code;
        if (code.Contains("g_garradex_mm_mart_direction_hook", StringComparison.Ordinal)) return code;

        // Anchor only on the DoEntryTrade definition line itself. The matching
        // call site StrategyTrader::DoEntryTrade(tradeDir) appears alone on its
        // own line in OnTick (no preceding `void` keyword, trailing `;`), so
        // this regex cannot collide with it.
        var re = new Regex(
            @"(?<sig>void\s+StrategyTrader::DoEntryTrade\s*\(\s*TradeDirection\s+tradeDir\s*\)\s*\{)",
            RegexOptions.CultureInvariant);
        // The named group sig is the only group, so "$1" refers to it. Only the first definition
        // is patched, the inserted lines end with "\n", and text without that definition comes
        // back unchanged.
        return re.Replace(
            code,
            "$1\n" +
            "      // g_garradex_mm_mart_direction_hook: HTML mmMartSeparateByDir parity\n" +
            "      g_garradex_mm_mart_last_dir = (tradeDir == TradeDirection_Long) ? 1 : ((tradeDir == TradeDirection_Short) ? -1 : 0);",
            1);
    }

    /// <summary>
    /// Qualify calls to Indicator methods that share a name with a derived class,
    /// inside that derived class's Calculate() body.
    /// </summary>
    public static string FixIndicatorMethodNameCollisions(string code)
    {
        // Null or empty input is returned as it is.
        if (string.IsNullOrEmpty(code))
            return code;

        // Out-of-class definitions are collected only when they return void.
        var baseMethods = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match m in Regex.Matches(
            code,
            @"void\s+Indicator\s*::\s*([A-Za-z_]\w*)\s*\(",
            RegexOptions.CultureInvariant))
            baseMethods.Add(m.Groups[1].Value);

        // The class body is taken to end at the first line beginning with "};". Inside it,
        // declarations returning void, bool, int, double or string are collected.
        var classMatch = Regex.Match(
            code,
            @"class\s+Indicator\b[\s\S]*?\n\};",
            RegexOptions.CultureInvariant);
        if (classMatch.Success)
        {
            foreach (Match m in Regex.Matches(
                classMatch.Value,
                @"\b(?:void|bool|int|double|string)\s+([A-Za-z_]\w*)\s*\(",
                RegexOptions.CultureInvariant))
                baseMethods.Add(m.Groups[1].Value);
        }

        if (baseMethods.Count == 0)
            return code;

        // Only classes declared as "X : public Indicator" are considered derived.
        var derivedClasses = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match m in Regex.Matches(
            code,
            @"class\s+([A-Za-z_]\w*)\s*:\s*public\s+Indicator\b",
            RegexOptions.CultureInvariant))
            derivedClasses.Add(m.Groups[1].Value);

        // A collision is a derived class name that is also a base method name. For example, class
        // MovingAverage together with Indicator's double MovingAverage(...) qualifies.
        var collisions = derivedClasses.Where(baseMethods.Contains).ToList();
        if (collisions.Count == 0)
            return code;

        var patched = code;
        foreach (string name in collisions)
            patched = QualifyHelperCallsInsideCalculate(patched, name);
        return patched;
    }

    /// <summary>
    /// Qualifies Indicator method calls that share a name with a derived class
    /// (for example MovingAverage) inside that class's Calculate() body.
    /// </summary>
    public static string FixMovingAverageNameCollision(string code)
        => FixIndicatorMethodNameCollisions(code);

    /// <summary>
    /// Only the first Calculate definition of className is patched. Its region runs from the
    /// signature to the next line starting "void Name::", or to the end of the source.
    /// </summary>
    private static string QualifyHelperCallsInsideCalculate(string source, string className)
    {
        var defRe = new Regex(
            @"void\s+" + Regex.Escape(className) + @"\s*::\s*Calculate\s*\(",
            RegexOptions.CultureInvariant);

        var m = defRe.Match(source);
        if (!m.Success)
            return source;

        var nextDefRe = new Regex(@"\nvoid\s+[A-Za-z_]\w*\s*::", RegexOptions.CultureInvariant);
        var next = nextDefRe.Match(source, m.Index + m.Length);
        int end = next.Success ? next.Index : source.Length;

        string region = source.Substring(m.Index, end - m.Index);
        // The lookbehind skips names preceded by a word character or a colon, so names that are
        // part of a longer identifier and calls that are already qualified are not touched.
        var callRe = new Regex(
            @"(?<![\w:])" + Regex.Escape(className) + @"\s*\(",
            RegexOptions.CultureInvariant);

        string patchedRegion = callRe.Replace(region, match =>
        {
            int idx = match.Index;
            // Constructions written as "new X(" keep their text.
            if (idx >= 4 && string.Equals(region.Substring(idx - 4, 4), "new ", StringComparison.Ordinal))
                return match.Value;
            if (idx >= 2 && region.Substring(idx - 2, 2) == "::")
                return match.Value;
            // For example, "MovingAverage(period)" becomes "Indicator::MovingAverage(period)".
            return "Indicator::" + className + "(";
        });

        // When nothing matched, the original string is returned without rebuilding it.
        if (patchedRegion == region)
            return source;

        return source.Substring(0, m.Index) + patchedRegion + source.Substring(end);
    }
}

/*
 * Rewrites an MQL5 expert advisor source so one chart runs several independent copies of its
 * trading logic, one per configured timeframe, all on the chart symbol. Apply normalizes line
 * endings and returns early, or hands off to the combined multi-symbol emitter, when markers show
 * a runtime is already there. It then rewrites symbol, period, magic and comment references into
 * calls that read a per-slot context, and lifts the original lifecycle bodies into engine
 * functions. It inserts a generated core block and a dispatcher that sets the context, calls the
 * engines for each slot and clears it again. Text patches and a validator run last, and validator
 * errors abort with an exception.
 */
using System.Text.RegularExpressions;

namespace AlraRen.Engine.EaEnhancement;

public static class MultiTimeframeEmitter
{
    /// <summary>
    /// Apply treats text between these two comment lines as the injected core; finding the begin
    /// line makes a second run return the source unchanged.
    /// </summary>
    public const string BeginMarker = "// NHS_MTF_CORE_BEGIN";
    public const string EndMarker = "// NHS_MTF_CORE_END";
    /// <summary>
    /// One of these two defines is written right after BeginMarker, so generated code records which
    /// target shape was emitted.
    /// </summary>
    public const string SingleMarker = "#define NHS_MTF_SINGLE_ACTIVE";
    public const string PortfolioMarker = "#define NHS_MTF_PORTFOLIO_ACTIVE";

    /// <summary>
    /// portfolioSize is checked only for the Portfolio target, where it must be at least 1; the
    /// generated code sizes its arrays from the EA's own PORTFOLIO_SIZE define instead.
    /// </summary>
    public static MultiTimeframeEmissionResult Apply(
        string source,
        MultiTimeframeSettings settings,
        MultiSymbolTarget target,
        int portfolioSize = 1)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(settings);
        // With the feature off, the source comes back untouched, without even line-ending
        // normalization, and Changed is false.
        if (!settings.Enabled)
            return new MultiTimeframeEmissionResult(source, target, false, Array.Empty<string>());

        // Every later regex, IndexOf anchor and literal Replace is written against LF-only text,
        // so CRLF and lone CR are turned into LF first.
        source = source.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\r", "\n", StringComparison.Ordinal);
        // The combined marker is checked before the plain multi-symbol and multi-timeframe
        // markers, so an already combined EA is never passed to the combined emitter again.
        if (source.Contains("// NHS_MTF_MSF_COMBINED_CORE_BEGIN", StringComparison.Ordinal))
            return new MultiTimeframeEmissionResult(source, target, false, new[] { "Combined Multi-Symbol + Multi-Timeframe runtime already present; no duplicate injection." });
        // The second test is case-insensitive and matches the prefix anywhere, so any multi-symbol
        // input or identifier sends the source down the combined path.
        if (source.Contains("// NHSMS_MULTI_SYMBOL_CORE_BEGIN", StringComparison.Ordinal)
            || source.Contains("NHSMS_MULTI_SYMBOL", StringComparison.OrdinalIgnoreCase))
        {
            // The combined emitter needs multi-symbol settings, so they are rebuilt from the input
            // declarations already in the source, with defaults for any that are absent.
            var existingSettings = ReadExistingMultiSymbolSettings(source);
            var combined = MultiSymbolMultiTimeframeEmitter.Apply(source, existingSettings, settings, target, portfolioSize);
            return new MultiTimeframeEmissionResult(combined.Code, target, combined.Changed, combined.Diagnostics);
        }
        if (source.Contains(BeginMarker, StringComparison.Ordinal))
            return new MultiTimeframeEmissionResult(source, target, false, new[] { "Multi-Timeframe Core already present; no duplicate injection." });
        // Comes after the marker checks; an empty or whitespace-only source contains no marker, so
        // it always reaches this throw.
        if (string.IsNullOrWhiteSpace(source))
            throw new ArgumentException("EA source is empty.", nameof(source));
        if (target == MultiSymbolTarget.Portfolio && portfolioSize < 1)
            throw new ArgumentOutOfRangeException(nameof(portfolioSize));
        if (target == MultiSymbolTarget.Portfolio && !LooksLikePortfolioSource(source))
            throw new InvalidOperationException("Portfolio Multi-Timeframe target requires PORTFOLIO_SIZE, Base_Magic_Number, g_activeStrategyIndex, and a portfolio strategy manager.");

        // The normalized settings feed BuildCore and BuildWrapper; the raw settings object is used
        // only for the Enabled flag above.
        var normalized = MultiTimeframeSettingsNormalizer.Normalize(settings);
        // References are rewritten across the whole source first, so the lifecycle bodies
        // extracted next already call the context helpers.
        var transformed = TransformReferences(source, target);
        var init = ExtractFunction(transformed, "int", "OnInit", string.Empty);
        var tick = ExtractFunction(transformed, "void", "OnTick", string.Empty);
        var trade = ExtractFunction(transformed, "void", "OnTrade", string.Empty);
        var timer = ExtractFunction(transformed, "void", "OnTimer", string.Empty);
        // OnDeinit is matched only with the exact parameter text "const int reason"; any other
        // spelling yields null and triggers the exception below.
        var deinit = ExtractFunction(transformed, "void", "OnDeinit", "const int reason");
        // OnTimer is optional: when it is absent its engine body is empty and the dispatcher's
        // OnTimer skips the preserved call.
        if (init is null || tick is null || trade is null || deinit is null)
            throw new InvalidOperationException("Standard SELNOTO Pro lifecycle functions were not found for Multi-Timeframe injection.");
        var initBodyRaw = TransformLifecycle(init.Body, target, false);
        var tickBodyRaw = TransformLifecycle(tick.Body, target, false);
        var tradeBodyRaw = TransformLifecycle(trade.Body, target, false);
        var timerBodyRaw = timer is null ? string.Empty : TransformLifecycle(timer.Body, target, false);
        // Only the deinit body passes true, which strips deletes and EventKillTimer; the other
        // bodies lose their EventSet*Timer calls instead, because the dispatcher owns the timer.
        var deinitBodyRaw = TransformLifecycle(deinit.Body, target, true);
        var engineFunctions = BuildEngineFunctions(initBodyRaw, tickBodyRaw, tradeBodyRaw, timerBodyRaw, deinitBodyRaw, target);

        // Slices are removed from the highest start offset down, so deleting a later function
        // never shifts the stored offsets of an earlier one. The offsets are all from the same
        // text.
        foreach (var slice in new[] { init, tick, trade, timer, deinit }.Where(x => x is not null).Cast<FunctionSlice>().OrderByDescending(x => x.Start).ToArray())
            transformed = transformed.Remove(slice.Start, slice.End - slice.Start);
        transformed = RemoveStandaloneGlobal(transformed, target);

        // The core is generated after TransformReferences, so its own uses of _Symbol, _Period and
        // Magic_Number stay raw. That keeps NHS_MTF_CurrentSymbol and NHS_MTF_CurrentPeriod from
        // calling themselves.
        var core = BuildCore(normalized, target, portfolioSize);
        transformed = InsertBeforeActionTrade(transformed, core);
        // Both inserts go just before the same anchor, which moves down after the first insert, so
        // the engine functions end up above the dispatcher. Without an anchor both are appended,
        // in the same order.
        transformed = InsertAtStrategyAnchor(transformed, engineFunctions);
        transformed = InsertAtStrategyAnchor(transformed, BuildWrapper(normalized, target, portfolioSize, timer is not null));
        // Each order's size passes through NHS_MTF_FinalTradeLots; a result of zero or less makes
        // the order routine return false without sending anything.
        transformed = Regex.Replace(transformed, @"double\s+orderLots\s*=\s*NormalizeEntrySize\(lots\)\s*;", "double orderLots=NHS_MTF_FinalTradeLots(NormalizeEntrySize(lots)); if(orderLots<=0.0) return(false);", RegexOptions.CultureInvariant);
        // Exact-text patch: it applies only when the line has this indentation and spacing. It
        // rejects acting on a position whose magic differs from the current engine's magic and
        // logs the conflict.
        transformed = transformed.Replace("            ulong  posType = PositionGetInteger(POSITION_TYPE);", "            long ownerMagic = PositionGetInteger(POSITION_MAGIC);\n            if(ownerMagic != NHS_MTF_CurrentMagic()) { PrintFormat(\"[NHS-MTF] position ownership conflict: symbol=%s owner=%I64d current=%I64d\",NHS_MTF_CurrentSymbol(),ownerMagic,NHS_MTF_CurrentMagic()); return(false); }\n            ulong  posType = PositionGetInteger(POSITION_TYPE);", StringComparison.Ordinal);
        // When the open volume is smaller than the new order, the order is cut to that volume and
        // tied to the ticket, so the reverse only closes what exists.
        transformed = transformed.Replace("                  else if(volume<orderLots)\n                     request.position=ticket; // Reverse", "                  else if(volume<orderLots)\n                    { orderLots=volume; request.volume=orderLots; request.position=ticket; } // Reverse safely: close only the owned position volume", StringComparison.Ordinal);
        // SL/TP modification requests skip the rest of CheckOrder, which is injected as the first
        // statement of its body.
        transformed = transformed.Replace("bool ActionTrade::CheckOrder(MqlTradeRequest &request)\n{", "bool ActionTrade::CheckOrder(MqlTradeRequest &request)\n{\n   if(request.action==TRADE_ACTION_SLTP) return true;", StringComparison.Ordinal);
        transformed = Mql5TradeSafetyPatcher.Patch(transformed);
        var diagnostics = MultiTimeframeSourceValidator.Validate(transformed, target).ToArray();
        // Only diagnostics with the exact "ERROR:" prefix abort; any others are returned to the
        // caller with the changed code.
        if (diagnostics.Any(x => x.StartsWith("ERROR:", StringComparison.Ordinal)))
            throw new InvalidOperationException("Generated Multi-Timeframe source failed structural validation: " + string.Join(" | ", diagnostics));
        return new MultiTimeframeEmissionResult(transformed, target, true, diagnostics);
    }

    /// <summary>
    /// Each fallback is the value used when the source has no matching input line; only simple
    /// "input &lt;type&gt; name = value;" forms are recognized.
    /// </summary>
    private static MultiSymbolSettings ReadExistingMultiSymbolSettings(string source) => new()
    {
        Enabled = ReadBool(source, "NHSMS_EnableMultiSymbol", true), SymbolList = ReadString(source, "NHSMS_SymbolList", "EURUSD,GBPUSD,USDJPY,XAUUSD"), EnableResolution = ReadBool(source, "NHSMS_EnableResolution", true), Deduplicate = ReadBool(source, "NHSMS_Deduplicate", true), SkipUnresolved = ReadBool(source, "NHSMS_SkipUnresolved", true), AutoAddChartSymbol = ReadBool(source, "NHSMS_AutoAddChartSymbol", false), UseDerivedMagic = ReadBool(source, "NHSMS_UseDerivedMagic", true), DashboardAware = ReadBool(source, "NHSMS_DashboardAware", true), HedgingAware = ReadBool(source, "NHSMS_HedgingAware", true), LogSizing = ReadBool(source, "NHSMS_LogSizing", false), EnableTimer = ReadBool(source, "NHSMS_EnableTimer", true), TimerMilliseconds = ReadInt(source, "NHSMS_TimerMilliseconds", 1000), HistoryRetrySeconds = ReadInt(source, "NHSMS_HistoryRetrySeconds", 300), PendingHistoryLogSeconds = ReadInt(source, "NHSMS_PendingHistoryLogSeconds", 3600)
    };

    /// <summary>
    /// bool.Parse accepts any letter case, matching the IgnoreCase regex, so "TRUE" reads as true.
    /// </summary>
    private static bool ReadBool(string source, string name, bool fallback) { var m = Regex.Match(source, @"(?m)^\s*input\s+bool\s+" + Regex.Escape(name) + @"\s*=\s*(true|false)\s*;", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant); return m.Success ? bool.Parse(m.Groups[1].Value) : fallback; }
    /// <summary>
    /// A missing match leaves an empty group value, and a value outside the int range also fails
    /// TryParse; both give the fallback.
    /// </summary>
    private static int ReadInt(string source, string name, int fallback) { var m = Regex.Match(source, @"(?m)^\s*input\s+int\s+" + Regex.Escape(name) + @"\s*=\s*(-?\d+)\s*;", RegexOptions.CultureInvariant).Groups[1].Value; return int.TryParse(m, out var v) ? v : fallback; }
    /// <summary>
    /// The value group allows backslash escapes inside the quotes; only escaped quotes and escaped
    /// backslashes are unescaped afterwards.
    /// </summary>
    private static string ReadString(string source, string name, string fallback) { var m = Regex.Match(source, @"(?m)^\s*input\s+string\s+" + Regex.Escape(name) + @"\s*=\s*""(?<value>(?:\\.|[^""])*)""\s*;", RegexOptions.CultureInvariant); return m.Success ? m.Groups["value"].Value.Replace("\\\"", "\"", StringComparison.Ordinal).Replace("\\\\", "\\", StringComparison.Ordinal) : fallback; }

    /// <summary>
    /// All four checks must pass: a numeric PORTFOLIO_SIZE define on its own line, both portfolio
    /// identifiers, and a strategy getter call in either form.
    /// </summary>
    internal static bool LooksLikePortfolioSource(string source)
        => Regex.IsMatch(source, @"(?m)^\s*#define\s+PORTFOLIO_SIZE\s+\d+\s*$", RegexOptions.CultureInvariant)
           && source.Contains("Base_Magic_Number", StringComparison.Ordinal)
           && source.Contains("g_activeStrategyIndex", StringComparison.Ordinal)
           && Regex.IsMatch(source, @"(?:StrategyManager::GetStrategy\s*\(|GetStrategy_\d+\s*\()", RegexOptions.CultureInvariant);

    private static string TransformReferences(string source, MultiSymbolTarget target)
    {
        // Magic input declarations are swapped for numbered placeholders, so the renames below
        // cannot turn a declaration into a function call; they are restored after all rewrites.
        var magicDecls = new List<string>();
        source = Regex.Replace(source, @"(?m)^(\s*(?:static\s+)?input\s+(?:int|long)\s+(?:Magic_Number|Base_Magic_Number)\b[^\r\n]*)$", m => { magicDecls.Add(m.Value); return "__NHS_MTF_MAGIC_DECL_" + (magicDecls.Count - 1) + "__"; }, RegexOptions.CultureInvariant);
        // Word-boundary matches make identifiers that merely contain these names, such as
        // Base_Magic_Number, stay as they are.
        source = Regex.Replace(source, @"\bMagic_Number\b", "NHS_MTF_CurrentMagic()", RegexOptions.CultureInvariant);
        source = Regex.Replace(source, @"\b_Symbol\b", "NHS_MTF_CurrentSymbol()", RegexOptions.CultureInvariant);
        source = Regex.Replace(source, @"\b_Digits\b", "NHS_MTF_Digits()", RegexOptions.CultureInvariant);
        source = Regex.Replace(source, @"\b_Point\b", "NHS_MTF_Point()", RegexOptions.CultureInvariant);
        source = Regex.Replace(source, @"\b_Period\b", "NHS_MTF_CurrentPeriod()", RegexOptions.CultureInvariant);
        source = Regex.Replace(source, @"\bMagicNumber\b", "NHS_MTF_CurrentMagic()", RegexOptions.CultureInvariant);
        source = MultiEngineIndicatorContextRewriter.ForMultiTimeframe(source);
        source = MultiEngineIndicatorContextRewriter.RewriteFridayCloseHelper(source, "NHS_MTF_CurrentSymbol()");
        // Portfolio magic expressions become per-strategy calls. The literal-offset regex runs
        // first, so "Base_Magic_Number + 3" becomes "(int)NHS_MTF_StrategyMagic(3)"; a bare
        // "Base_Magic_Number);" is mapped to the active strategy index.
        if (target == MultiSymbolTarget.Portfolio)
        {
            source = Regex.Replace(source, @"Base_Magic_Number\s*\+\s*(\d+)", "(int)NHS_MTF_StrategyMagic($1)", RegexOptions.CultureInvariant);
            source = source.Replace("Base_Magic_Number + g_activeStrategyIndex", "(int)NHS_MTF_StrategyMagic(g_activeStrategyIndex)", StringComparison.Ordinal);
            source = source.Replace("Base_Magic_Number + i", "(int)NHS_MTF_StrategyMagic(i)", StringComparison.Ordinal);
            source = source.Replace("Base_Magic_Number);", "(int)NHS_MTF_StrategyMagic(g_activeStrategyIndex));", StringComparison.Ordinal);
        }
        for (var i = 0; i < magicDecls.Count; i++)
            source = source.Replace("__NHS_MTF_MAGIC_DECL_" + i + "__", magicDecls[i], StringComparison.Ordinal);
        // Covers static input declarations the placeholder pattern did not capture, putting the
        // original name back in place of the rewritten call.
        source = source.Replace("static input int NHS_MTF_CurrentMagic() =", "static input int Magic_Number =", StringComparison.Ordinal).Replace("static input long NHS_MTF_CurrentMagic() =", "static input long Magic_Number =", StringComparison.Ordinal);
        // The EA's own trader array declaration is disabled, because storage comes from
        // NHS_MTF_Trades in the core.
        source = source.Replace("ActionTrade *g_traders[PORTFOLIO_SIZE];", "// NHS MTF portfolio trader storage is owned by the MTF registry.",StringComparison.Ordinal);
        // Each g_traders[x] becomes a macro that indexes the flat array at slot*PORTFOLIO_SIZE+x,
        // so every timeframe slot has its own traders.
        if (target == MultiSymbolTarget.Portfolio)
            source = Regex.Replace(source, @"\bg_traders\s*\[\s*([^\]]+)\s*\]", "NHS_MTF_TRADER($1)", RegexOptions.CultureInvariant);
        // A multi-timeframe engine must never terminate the whole EA.
        source = Regex.Replace(source, @"Sleep\s*\(\s*20\s*\*\s*1000\s*\)\s*;\s*(?:ExpertRemove|CloseExpert)\s*\(\s*\)\s*;", "NHS_MTF_RequestEngineStop();", RegexOptions.CultureInvariant);
        // Any remaining ExpertRemove call only stops the current slot, leaving the other timeframe
        // engines running.
        source = Regex.Replace(source, @"\bExpertRemove\s*\(\s*\)\s*;", "NHS_MTF_RequestEngineStop();", RegexOptions.CultureInvariant);
        // Plain substring replace, so each call whose text ends in "Comment(" is routed through
        // NHS_MTF_Comment, which shows text only for the slot matching the chart period.
        source = source.Replace("Comment(", "NHS_MTF_Comment(", StringComparison.Ordinal);
        return source;
    }

    /// <summary>
    /// Strips from one lifecycle body the resource handling the dispatcher takes over: trader
    /// allocation and deletion for Single, and timer setup and teardown.
    /// </summary>
    private static string TransformLifecycle(string body, MultiSymbolTarget target, bool isDeinit)
    {
        var result = body;
        if (target == MultiSymbolTarget.Single)
        {
            // The dispatcher assigns actionTrade to the slot's trader before each engine call, so
            // the body must not create its own.
            result = Regex.Replace(result, @"\bactionTrade\s*=\s*new\s+ActionTrade\s*\(\s*\)\s*;", "// NHS MTF: ActionTrade instance is supplied by the active timeframe registry.", RegexOptions.CultureInvariant);
            result = Regex.Replace(result, @"\s*if\s*\(\s*CheckPointer\s*\(\s*actionTrade\s*\)\s*==\s*POINTER_DYNAMIC\s*\)\s*delete\s+actionTrade\s*;?", string.Empty, RegexOptions.CultureInvariant);
            // The lazy match runs from the if to the first reassignment of both fields, removing
            // the whole change-detection block.
            result = Regex.Replace(result, @"if\s*\(\s*__symbol\s*!=\s*_Symbol\s*\|\|\s*__period\s*!=\s*_Period\s*\)\s*\{[\s\S]*?__symbol\s*=\s*_Symbol;\s*__period\s*=\s*_Period;\s*\}", string.Empty, RegexOptions.CultureInvariant);
        }
        else
        {
            result = Regex.Replace(result, @"if\s*\(\s*__symbol\s*!=\s*_Symbol\s*\|\|\s*__period\s*!=\s*_Period\s*\)\s*\{[\s\S]*?__symbol\s*=\s*_Symbol;\s*__period\s*=\s*_Period;\s*\}", string.Empty, RegexOptions.CultureInvariant);
        }
        if (isDeinit)
        {
            result = Regex.Replace(result, @"\s*delete\s+actionTrade\s*;", string.Empty, RegexOptions.CultureInvariant);
            // Any CheckPointer-guarded delete is removed from deinit, since the dispatcher deletes
            // the slot's traders itself after calling the engine.
            result = Regex.Replace(result, @"\s*if\s*\(\s*CheckPointer\s*\([^)]*\)\s*==\s*POINTER_DYNAMIC\s*\)\s*delete\s+[^;]+;", string.Empty, RegexOptions.CultureInvariant);
            result = Regex.Replace(result, @"\bEventKillTimer\s*\(\s*\)\s*;", string.Empty, RegexOptions.CultureInvariant);
        }
        else
        {
            result = Regex.Replace(result, @"\bEventSet(?:Millisecond)?Timer\s*\([^;]+\)\s*;", string.Empty, RegexOptions.CultureInvariant);
        }
        return result;
    }
    /// <summary>
    /// Doubled braces emit literal MQL braces; each engine function keeps the original body
    /// unchanged, so its return statements still apply.
    /// </summary>
    private static string BuildEngineFunctions(string init, string tick, string trade, string timer, string deinit, MultiSymbolTarget target)
        => $"int NHS_MTF_EngineOnInit() {{ {init} }}\nvoid NHS_MTF_EngineOnTick() {{ {tick} }}\nvoid NHS_MTF_EngineOnTrade() {{ {trade} }}\nvoid NHS_MTF_EngineOnTimer() {{ {timer} }}\nvoid NHS_MTF_EngineOnDeinit(const int reason) {{ {deinit} }}\n";

    private static string BuildCore(NormalizedMultiTimeframeSettings settings, MultiSymbolTarget target, int portfolioSize)
    {
        // Nine input slots are indexed below, so the normalized list must hold at least nine
        // entries, or an IndexOutOfRangeException is thrown; unknown names become the OFF option.
        var tfCode = settings.Timeframes.Select(ToMqlTimeframe).ToArray();
        bool portfolio=target==MultiSymbolTarget.Portfolio;
        string magic=portfolio?"Base_Magic_Number":"Magic_Number";
        string marker=portfolio?PortfolioMarker:SingleMarker;
        string tradesVar = portfolio ? "" : "ActionTrade *NHS_MTF_Trades[];";
        // For portfolio the trader array is declared together with the macro that indexes it,
        // slot-major: slot 2 with PORTFOLIO_SIZE 4 and strategy 1 uses entry 9.
        string portfolioArray=portfolio?"ActionTrade *NHS_MTF_Trades[];\n#define NHS_MTF_TRADER(i) NHS_MTF_Trades[(NHS_MTF_CurrentIndex*PORTFOLIO_SIZE)+(i)]\n":"";
        // Derived magic hashes a key, XOR-then-multiply per character with ulong wraparound, then
        // adds (hash%900000)+1 to the base, an offset from 1 to 900000. Portfolio keys combine
        // strategy index and timeframe, single keys only the timeframe. With derivation off,
        // portfolio returns base+index and single returns base. A base below 1 is raised to 1.
        string magicHelper=portfolio
            ?"long NHS_MTF_StrategyMagic(const int strategyIndex) { long base=(long)"+magic+"; if(base<1) base=1; if(!NHS_MTF_UseDerivedMagic) return base+strategyIndex; string key=IntegerToString(strategyIndex)+\"|\"+EnumToString(NHS_MTF_CurrentPeriod()); ulong hash=1469598103934665603; for(int i=0;i<StringLen(key);i++) { hash^=(ulong)StringGetCharacter(key,i); hash*=1099511628211; } return base+(long)((hash%900000)+1); }"
            :"long NHS_MTF_StrategyMagic(const int strategyIndex) { long base=(long)"+magic+"; if(base<1) base=1; if(!NHS_MTF_UseDerivedMagic) return base; string key=EnumToString(NHS_MTF_CurrentPeriod()); ulong hash=1469598103934665603; for(int i=0;i<StringLen(key);i++) { hash^=(ulong)StringGetCharacter(key,i); hash*=1099511628211; } return base+(long)((hash%900000)+1); }";
        // Generated MQL. Key rules in it: outside a slot context the symbol, period and magic
        // helpers fall back to chart values and the raw input magic. History is retried at most
        // once per retry interval, at least 1 second, and a slot counts as ready with 12 or more
        // copied rates and bars. Lots are clamped to the symbol's volume limits and floored onto
        // the step grid from the minimum, e.g. min 0.01, step 0.01, request 0.037 gives 0.03. OFF
        // or duplicate timeframes add no slot.
        return $@"{BeginMarker}
{marker}
#ifndef ENH_OpenPricesOpt
   #define ENH_OpenPricesOpt false
#endif
#ifndef NHS_OpenPricesOpt
   #define NHS_OpenPricesOpt false
#endif
enum NHS_MTF_TimeframeOption {{ NHS_MTF_OFF=0, NHS_MTF_M1=PERIOD_M1, NHS_MTF_M5=PERIOD_M5, NHS_MTF_M15=PERIOD_M15, NHS_MTF_M30=PERIOD_M30, NHS_MTF_H1=PERIOD_H1, NHS_MTF_H4=PERIOD_H4, NHS_MTF_D1=PERIOD_D1, NHS_MTF_W1=PERIOD_W1, NHS_MTF_MN1=PERIOD_MN1 }};
input group ""══════ NHS Multi-Timeframe Parallel Trading ══════""
input bool NHS_MTF_Enable = {Bool(settings.DefaultOn)};
input bool NHS_MTF_UseDerivedMagic = {Bool(settings.UseDerivedMagic)};
input NHS_MTF_TimeframeOption NHS_MTF_Timeframe1 = {tfCode[0]};
input NHS_MTF_TimeframeOption NHS_MTF_Timeframe2 = {tfCode[1]};
input NHS_MTF_TimeframeOption NHS_MTF_Timeframe3 = {tfCode[2]};
input NHS_MTF_TimeframeOption NHS_MTF_Timeframe4 = {tfCode[3]};
input NHS_MTF_TimeframeOption NHS_MTF_Timeframe5 = {tfCode[4]};
input NHS_MTF_TimeframeOption NHS_MTF_Timeframe6 = {tfCode[5]};
input NHS_MTF_TimeframeOption NHS_MTF_Timeframe7 = {tfCode[6]};
input NHS_MTF_TimeframeOption NHS_MTF_Timeframe8 = {tfCode[7]};
input NHS_MTF_TimeframeOption NHS_MTF_Timeframe9 = {tfCode[8]};
input bool NHS_MTF_Deduplicate = {Bool(settings.Deduplicate)};
input bool NHS_MTF_DashboardAware = {Bool(settings.DashboardAware)};
input bool NHS_MTF_HedgingAware = {Bool(settings.HedgingAware)};
input bool NHS_MTF_LogSizing = {Bool(settings.LogSizing)};
input int NHS_MTF_HistoryRetrySeconds = {settings.HistoryRetrySeconds};
input int NHS_MTF_PendingHistoryLogSeconds = {settings.PendingHistoryLogSeconds};
input bool NHS_MTF_EnableTimer = {Bool(settings.EnableTimer)};
input int NHS_MTF_TimerMilliseconds = {settings.TimerMilliseconds};

struct NHS_MTF_State {{ ENUM_TIMEFRAMES TF; bool Active; bool InitPending; bool InitFailed; bool StopRequested; datetime LastRetry; datetime LastPendingLog; }};
class ActionTrade;
NHS_MTF_State NHS_MTF_States[];
{tradesVar}
int NHS_MTF_Count=0; int NHS_MTF_CurrentIndex=-1; int NHS_MTF_CurrentStrategy=-1; bool NHS_MTF_Initialized=false;

ENUM_TIMEFRAMES NHS_MTF_SlotTF(const int slot) {{ switch(slot) {{ case 0:return (ENUM_TIMEFRAMES)NHS_MTF_Timeframe1; case 1:return (ENUM_TIMEFRAMES)NHS_MTF_Timeframe2; case 2:return (ENUM_TIMEFRAMES)NHS_MTF_Timeframe3; case 3:return (ENUM_TIMEFRAMES)NHS_MTF_Timeframe4; case 4:return (ENUM_TIMEFRAMES)NHS_MTF_Timeframe5; case 5:return (ENUM_TIMEFRAMES)NHS_MTF_Timeframe6; case 6:return (ENUM_TIMEFRAMES)NHS_MTF_Timeframe7; case 7:return (ENUM_TIMEFRAMES)NHS_MTF_Timeframe8; case 8:return (ENUM_TIMEFRAMES)NHS_MTF_Timeframe9; }} return (ENUM_TIMEFRAMES)NHS_MTF_OFF; }}
ENUM_TIMEFRAMES NHS_MTF_CurrentPeriod() {{ if(NHS_MTF_CurrentIndex>=0 && NHS_MTF_CurrentIndex<NHS_MTF_Count) return NHS_MTF_States[NHS_MTF_CurrentIndex].TF; return (ENUM_TIMEFRAMES)_Period; }}
string NHS_MTF_CurrentSymbol() {{ return _Symbol; }}
int NHS_MTF_Digits() {{ return (int)SymbolInfoInteger(_Symbol,SYMBOL_DIGITS); }}
double NHS_MTF_Point() {{ return SymbolInfoDouble(_Symbol,SYMBOL_POINT); }}
long NHS_MTF_StrategyMagic(const int strategyIndex);
long NHS_MTF_CurrentMagic() {{ if(NHS_MTF_CurrentIndex<0) return (long){magic}; return NHS_MTF_StrategyMagic(NHS_MTF_CurrentStrategy<0?0:NHS_MTF_CurrentStrategy); }}
{magicHelper}
bool NHS_MTF_IsOwnMagic(const long magic) {{ return magic==NHS_MTF_CurrentMagic(); }}
bool NHS_MTF_IsDashboardEngine() {{ return NHS_MTF_DashboardAware && NHS_MTF_CurrentIndex>=0 && NHS_MTF_CurrentIndex<NHS_MTF_Count && NHS_MTF_States[NHS_MTF_CurrentIndex].TF==(ENUM_TIMEFRAMES)_Period; }}
void NHS_MTF_Comment(const string msg) {{ if(NHS_MTF_IsDashboardEngine()) Comment(msg); }}
void NHS_MTF_RequestEngineStop() {{ if(NHS_MTF_CurrentIndex>=0 && NHS_MTF_CurrentIndex<NHS_MTF_Count) {{ NHS_MTF_States[NHS_MTF_CurrentIndex].StopRequested=true; NHS_MTF_States[NHS_MTF_CurrentIndex].Active=false; }} }}
void NHS_MTF_SetContext(const int index,const int strategy) {{ NHS_MTF_CurrentIndex=index; NHS_MTF_CurrentStrategy=strategy; }}
void NHS_MTF_ClearContext() {{ NHS_MTF_CurrentIndex=-1; NHS_MTF_CurrentStrategy=-1; }}
bool NHS_MTF_HistoryReady(const int index) {{ if(index<0 || index>=NHS_MTF_Count) return false; string symbol=NHS_MTF_CurrentSymbol(); datetime now=TimeCurrent(); int retry=MathMax(1,NHS_MTF_HistoryRetrySeconds); if(NHS_MTF_States[index].LastRetry>0 && now-NHS_MTF_States[index].LastRetry<retry) return false; NHS_MTF_States[index].LastRetry=now; MqlRates rates[]; ResetLastError(); int copied=CopyRates(symbol,NHS_MTF_States[index].TF,0,200,rates); int err=GetLastError(); long sync=0; SeriesInfoInteger(symbol,NHS_MTF_States[index].TF,SERIES_SYNCHRONIZED,sync); int bars=Bars(symbol,NHS_MTF_States[index].TF); if(copied>=12 && bars>=12) return true; int interval=MathMax(0,NHS_MTF_PendingHistoryLogSeconds); if(NHS_MTF_States[index].LastPendingLog==0 || interval==0 || now-NHS_MTF_States[index].LastPendingLog>=interval) {{ PrintFormat(""[NHS-MTF] HISTORY PENDING: %s,%s | CopyRates=%d Bars=%d Sync=%I64d Error=%d"",symbol,EnumToString(NHS_MTF_States[index].TF),copied,bars,sync,err); NHS_MTF_States[index].LastPendingLog=now; }} return false; }}
double NHS_MTF_FinalTradeLots(const double requestedLots) {{ if(!MathIsValidNumber(requestedLots) || requestedLots<=0.0) return 0.0; double minLot=SymbolInfoDouble(_Symbol,SYMBOL_VOLUME_MIN); double maxLot=SymbolInfoDouble(_Symbol,SYMBOL_VOLUME_MAX); double step=SymbolInfoDouble(_Symbol,SYMBOL_VOLUME_STEP); if(!MathIsValidNumber(minLot)||!MathIsValidNumber(maxLot)||!MathIsValidNumber(step)||minLot<=0.0||maxLot<=0.0) return 0.0; double lots=MathMax(minLot,MathMin(maxLot,requestedLots)); if(step<=0.0) step=minLot; double count=MathFloor((lots-minLot)/step+1e-9); if(count<0.0) count=0.0; lots=minLot+count*step; lots=MathMax(minLot,MathMin(maxLot,lots)); if(NHS_MTF_LogSizing) PrintFormat(""[NHS-MTF SIZE] %s | requested=%.8f | final=%.8f | magic=%I64d"",_Symbol,requestedLots,lots,NHS_MTF_CurrentMagic()); return NormalizeDouble(lots,8); }}
void NHS_MTF_AddTF(const ENUM_TIMEFRAMES tf) {{ if(tf==PERIOD_CURRENT || tf==0) return; if(NHS_MTF_Deduplicate) for(int i=0;i<NHS_MTF_Count;i++) if(NHS_MTF_States[i].TF==tf) return; int n=NHS_MTF_Count; ArrayResize(NHS_MTF_States,n+1); NHS_MTF_States[n].TF=tf; NHS_MTF_States[n].Active=true; NHS_MTF_States[n].InitPending=true; NHS_MTF_States[n].InitFailed=false; NHS_MTF_States[n].StopRequested=false; NHS_MTF_States[n].LastRetry=0; NHS_MTF_States[n].LastPendingLog=0; NHS_MTF_Count=n+1; }}
void NHS_MTF_BuildStates() {{ ArrayFree(NHS_MTF_States); NHS_MTF_Count=0; if(!NHS_MTF_Enable) return; for(int i=0;i<9;i++) NHS_MTF_AddTF((ENUM_TIMEFRAMES)NHS_MTF_SlotTF(i)); }}
int NHS_MTF_EngineOnInit(); void NHS_MTF_EngineOnTick(); void NHS_MTF_EngineOnTrade(); void NHS_MTF_EngineOnDeinit(const int reason);
{portfolioArray}
{(portfolio?"#define NHS_MTF_STRATEGY_COUNT PORTFOLIO_SIZE":"#define NHS_MTF_STRATEGY_COUNT 1")}
{(portfolio?"int NHS_MTF_FlatIndex(const int symbolIndex,const int strategyIndex){ return symbolIndex*PORTFOLIO_SIZE+strategyIndex; }":"")}
{EndMarker}
";
    }

    /// <summary>
    /// Builds the replacement lifecycle handlers; each handler loops over the timeframe slots built
    /// by NHS_MTF_BuildStates and calls the engine function for each one.
    /// </summary>
    private static string BuildWrapper(NormalizedMultiTimeframeSettings settings, MultiSymbolTarget target, int portfolioSize, bool hasPreservedTimer)
    {
        bool portfolio=target==MultiSymbolTarget.Portfolio;
        string initArray=portfolio?"ArrayResize(NHS_MTF_Trades,NHS_MTF_Count*PORTFOLIO_SIZE);":"ArrayResize(NHS_MTF_Trades,NHS_MTF_Count);";
        // Only slots that finished init and are not stopped run; for Single, the slot's trader
        // also becomes the global actionTrade before the call.
        string tickBody=portfolio?"for(int t=0;t<NHS_MTF_Count;t++) if(!NHS_MTF_States[t].InitPending && NHS_MTF_States[t].Active) { NHS_MTF_SetContext(t,0); NHS_MTF_EngineOnTick(); NHS_MTF_ClearContext(); }":"for(int i=0;i<NHS_MTF_Count;i++) if(!NHS_MTF_States[i].InitPending && NHS_MTF_States[i].Active && NHS_MTF_Trades[i]!=NULL) { NHS_MTF_SetContext(i,0); actionTrade=NHS_MTF_Trades[i]; NHS_MTF_EngineOnTick(); NHS_MTF_ClearContext(); }";
        string tradeBody=portfolio?"for(int t=0;t<NHS_MTF_Count;t++) if(!NHS_MTF_States[t].InitPending && NHS_MTF_States[t].Active) { NHS_MTF_SetContext(t,0); NHS_MTF_EngineOnTrade(); NHS_MTF_ClearContext(); }":"for(int i=0;i<NHS_MTF_Count;i++) if(!NHS_MTF_States[i].InitPending && NHS_MTF_States[i].Active && NHS_MTF_Trades[i]!=NULL) { NHS_MTF_SetContext(i,0); actionTrade=NHS_MTF_Trades[i]; NHS_MTF_EngineOnTrade(); NHS_MTF_ClearContext(); }";
        // Slots are torn down in reverse order. Single tears down any slot with a trader;
        // portfolio tears down slots whose init succeeded and deletes all PORTFOLIO_SIZE traders
        // of each.
        string deinitBody=portfolio?"for(int t=NHS_MTF_Count-1;t>=0;t--) if(!NHS_MTF_States[t].InitPending) { NHS_MTF_SetContext(t,0); NHS_MTF_EngineOnDeinit(reason); for(int st=0;st<PORTFOLIO_SIZE;st++) { int flat=NHS_MTF_FlatIndex(t,st); if(CheckPointer(NHS_MTF_Trades[flat])==POINTER_DYNAMIC) delete NHS_MTF_Trades[flat]; NHS_MTF_Trades[flat]=NULL; } NHS_MTF_ClearContext(); }":"for(int i=NHS_MTF_Count-1;i>=0;i--) if(NHS_MTF_Trades[i]!=NULL) { NHS_MTF_SetContext(i,0); actionTrade=NHS_MTF_Trades[i]; NHS_MTF_EngineOnDeinit(reason); if(CheckPointer(NHS_MTF_Trades[i])==POINTER_DYNAMIC) delete NHS_MTF_Trades[i]; NHS_MTF_Trades[i]=NULL; NHS_MTF_ClearContext(); }";
        // Slots stay pending until history is ready and the engine init returns INIT_SUCCEEDED.
        // Since this pass also runs on each tick and timer event, a failed or delayed slot is
        // retried later rather than failing the EA.
        string initBody=portfolio?"for(int t=0;t<NHS_MTF_Count;t++) if(NHS_MTF_States[t].InitPending && NHS_MTF_HistoryReady(t)) { NHS_MTF_SetContext(t,0); NHS_MTF_States[t].InitPending=NHS_MTF_EngineOnInit()!=INIT_SUCCEEDED; NHS_MTF_ClearContext(); }":"for(int i=0;i<NHS_MTF_Count;i++) if(NHS_MTF_States[i].InitPending && NHS_MTF_HistoryReady(i)) { NHS_MTF_SetContext(i,0); NHS_MTF_Trades[i]=new ActionTrade(); actionTrade=NHS_MTF_Trades[i]; NHS_MTF_States[i].InitPending=NHS_MTF_EngineOnInit()!=INIT_SUCCEEDED; NHS_MTF_ClearContext(); }";
        // The preserved timer body runs once per event with the context cleared, so it sees chart
        // symbol, period and the input magic, not any slot.
        string timerBody=hasPreservedTimer?"NHS_MTF_ClearContext(); NHS_MTF_EngineOnTimer();":string.Empty;
        // OnInit fails only when no slot is configured; the timer interval is at least 100 ms, so
        // timer events keep pending slots initializing and ticking without chart ticks.
        return $@"// NHS MTF dispatcher — same symbol, independent timeframe engines.
int OnInit() {{ NHS_MTF_BuildStates(); if(NHS_MTF_Count<=0) return INIT_FAILED; {initArray} NHS_MTF_Initialized=true; {initBody}; if(NHS_MTF_EnableTimer) EventSetMillisecondTimer(MathMax(100,NHS_MTF_TimerMilliseconds)); return INIT_SUCCEEDED; }}
void OnTick() {{ if(!NHS_MTF_Initialized) return; {initBody}; {tickBody}; NHS_MTF_ClearContext(); }}
void OnTimer() {{ if(!NHS_MTF_Initialized) return; {timerBody} if(!NHS_MTF_EnableTimer) return; {initBody}; {tickBody}; NHS_MTF_ClearContext(); }}
void OnTrade() {{ if(!NHS_MTF_Initialized) return; {tradeBody}; NHS_MTF_ClearContext(); }}
void OnDeinit(const int reason) {{ if(NHS_MTF_EnableTimer) EventKillTimer(); {deinitBody}; NHS_MTF_ClearContext(); NHS_MTF_Initialized=false; }}
";
    }

    /// <summary>
    /// Puts the target's define line right before the begin marker; source without the marker is
    /// returned unchanged.
    /// </summary>
    private static string InsertMarker(string source, MultiSymbolTarget target)
    {
        var marker = target == MultiSymbolTarget.Portfolio ? PortfolioMarker : SingleMarker;
        var begin = source.IndexOf(BeginMarker, StringComparison.Ordinal);
        return begin < 0 ? source : source.Insert(begin, marker + "\n");
    }

    internal static string InsertBeforeActionTrade(string source, string text)
    {
        // The forward declaration is preferred so the core lands above the first mention of the
        // class; if neither form exists, the core is prepended.
        var anchor = source.IndexOf("class ActionTrade;", StringComparison.Ordinal);
        if (anchor < 0) anchor = source.IndexOf("class ActionTrade", StringComparison.Ordinal);
        return anchor < 0 ? text + "\n" + source : source.Insert(anchor, text + "\n");
    }

    internal static string InsertAtStrategyAnchor(string source, string text)
    {
        // Falls back to the strategy manager banner, then to the end of the text, so insertion
        // always succeeds.
        var anchor = source.IndexOf("/*STRATEGY CODE", StringComparison.Ordinal);
        if (anchor < 0) anchor = source.IndexOf("//=== STRATEGY MANAGER", StringComparison.Ordinal);
        if (anchor < 0) anchor = source.Length;
        return source.Insert(anchor, "\n" + text + "\n");
    }

    /// <summary>
    /// For Single, the global pointer declaration is kept but rewritten to one canonical unindented
    /// line; the dispatcher reassigns it to each slot's trader. Portfolio sources pass through
    /// unchanged.
    /// </summary>
    private static string RemoveStandaloneGlobal(string source, MultiSymbolTarget target)
    {
        if (target == MultiSymbolTarget.Single)
            source = Regex.Replace(source, @"(?m)^\s*ActionTrade\s*\*\s*actionTrade\s*;\s*\r?\n", "ActionTrade *actionTrade;\n", RegexOptions.CultureInvariant);
        return source;
    }

    internal static FunctionSlice? ExtractFunction(string source, string returnType, string name, string parameters)
    {
        // The header must start a line and be followed directly by "{"; parameter text is escaped,
        // so it must match exactly, e.g. "void OnTick()" followed by "{" matches.
        var pattern = @"(?m)(?<prefix>^\s*" + Regex.Escape(returnType) + @"\s+" + Regex.Escape(name) + @"\s*\(\s*" + Regex.Escape(parameters) + @"\s*\)\s*)\{";
        var m = Regex.Match(source, pattern, RegexOptions.CultureInvariant);
        if (!m.Success) return null;
        // The match ends on the opening brace, so searching from its last character returns that
        // brace's index.
        var open = source.IndexOf('{', m.Index + m.Length - 1);
        var close = FindMatchingBrace(source, open);
        // Start is the header's first character and End is one past the closing brace; Body holds
        // the text between the braces, without them.
        return close < 0 ? null : new FunctionSlice(source[m.Index..open], m.Index, open, close + 1, source[(open + 1)..close]);
    }

    /// <summary>
    /// Returns the index of the brace that closes the one at open, or -1 if the text ends first.
    /// Braces inside comments, string literals and char literals are ignored.
    /// </summary>
    private static int FindMatchingBrace(string source, int open)
    {
        var depth = 0; var inString = false; var inChar = false; var inLine = false; var inBlock = false;
        // Scanning starts on the opening brace itself, so depth becomes 1 at once; in "{ a{} }"
        // the final brace brings it back to 0 and is returned.
        for (var i = open; i < source.Length; i++)
        {
            var ch = source[i]; var next = i + 1 < source.Length ? source[i + 1] : '\0';
            if (inLine) { if (ch == '\n') inLine = false; continue; }
            if (inBlock) { if (ch == '*' && next == '/') { inBlock = false; i++; } continue; }
            // A backslash skips the next character, so an escaped quote does not end the literal.
            if (inString) { if (ch == '\\') i++; else if (ch == '"') inString = false; continue; }
            if (inChar) { if (ch == '\\') i++; else if (ch == '\'') inChar = false; continue; }
            if (ch == '/' && next == '/') { inLine = true; i++; continue; }
            if (ch == '/' && next == '*') { inBlock = true; i++; continue; }
            if (ch == '"') { inString = true; continue; }
            if (ch == '\'') { inChar = true; continue; }
            if (ch == '{') depth++; else if (ch == '}') { depth--; if (depth == 0) return i; }
        }
        return -1;
    }

    /// <summary>
    /// Offsets refer to the text passed to ExtractFunction; Apply removes the range from Start to
    /// End.
    /// </summary>
    internal sealed record FunctionSlice(string Name, int Start, int OpenBrace, int End, string Body)
    {
        /// <summary>
        /// Header plus inner body only; the braces are not included.
        /// </summary>
        public string FullText => Name + Body;
    }
    /// <summary>
    /// Matching is exact and case-sensitive; any other value maps to OFF, which adds no slot.
    /// </summary>
    private static string ToMqlTimeframe(string value) => value switch { "M1" => "NHS_MTF_M1", "M5" => "NHS_MTF_M5", "M15" => "NHS_MTF_M15", "M30" => "NHS_MTF_M30", "H1" => "NHS_MTF_H1", "H4" => "NHS_MTF_H4", "D1" => "NHS_MTF_D1", "W1" => "NHS_MTF_W1", "MN1" => "NHS_MTF_MN1", _ => "NHS_MTF_OFF" };
    /// <summary>
    /// Emits lowercase literals as MQL expects, instead of the "True"/"False" that bool.ToString
    /// gives.
    /// </summary>
    internal static string Bool(bool value) => value ? "true" : "false";
}

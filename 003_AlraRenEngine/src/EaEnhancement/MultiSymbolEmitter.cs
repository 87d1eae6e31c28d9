/*
 * Rewrites an MQL5 EA source so that one chart runs a separate engine for each traded symbol.
 * Apply first rewrites symbol, digit, point and magic references into calls that read the current
 * engine's context. It then cuts the lifecycle handlers out and re-emits their bodies as
 * NHSMS_Engine* functions. Next it inserts a generated core (inputs, symbol registry, resolution,
 * sizing, magic) and a dispatcher that owns the real OnInit/OnTick/OnTrade/OnTimer/OnDeinit. The
 * dispatcher sets NHSMS_CurrentIndex before each engine call and clears it afterwards, and every
 * rewritten reference reads that one shared index. The output is then patched for trade safety and
 * validated, and any ERROR diagnostic aborts the emission.
 */
using System.Text.RegularExpressions;
using static AlraRen.Engine.EaEnhancement.MultiTimeframeEmitter;

namespace AlraRen.Engine.EaEnhancement;

/// <summary>
/// Code is the emitted source, or the input returned as it came when Changed is false (feature
/// disabled or core already injected). Diagnostics carries the validator's messages, or the single
/// "already present" note.
/// </summary>
public sealed record MultiSymbolEmissionResult(
    string Code,
    MultiSymbolTarget Target,
    bool Changed,
    IReadOnlyList<string> Diagnostics);

/// <summary>
/// NHS Multi-Symbol Runtime: one chart runs an independent engine set per traded symbol. The
/// sibling of <see cref="MultiTimeframeEmitter"/>; the literal texts of the core are patched by
/// <see cref="MultiSymbolMultiTimeframeEmitter"/> and checked by <see cref="MultiSymbolSourceValidator"/>.
/// </summary>
public static class MultiSymbolEmitter
{
    /// <summary>
    /// The begin marker is also the idempotency test in Apply: a source that contains it is never
    /// injected twice.
    /// </summary>
    public const string BeginMarker = "// NHSMS_MULTI_SYMBOL_CORE_BEGIN";
    public const string EndMarker = "// NHSMS_MULTI_SYMBOL_CORE_END";

    /// <summary>
    /// Order matters here: the disabled check runs before line-ending normalization, so a disabled
    /// run returns the source byte-for-byte. Every other path works on LF-only text.
    /// </summary>
    public static MultiSymbolEmissionResult Apply(
        string source,
        MultiSymbolSettings settings,
        MultiSymbolTarget target,
        int portfolioSize = 1)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(settings);
        if (!settings.Enabled)
            return new MultiSymbolEmissionResult(source, target, false, Array.Empty<string>());

        // CRLF is turned into LF first and lone CR afterwards; reversing the order would turn each
        // CRLF into two line breaks.
        source = source.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\r", "\n", StringComparison.Ordinal);
        // This check runs before the emptiness check, so a source that holds only the marker
        // returns unchanged instead of throwing.
        if (source.Contains(BeginMarker, StringComparison.Ordinal))
            return new MultiSymbolEmissionResult(source, target, false, new[] { "Multi-Symbol Core already present; no duplicate injection." });
        if (string.IsNullOrWhiteSpace(source))
            throw new ArgumentException("EA source is empty.", nameof(source));
        if (target == MultiSymbolTarget.Portfolio && portfolioSize < 1)
            throw new ArgumentOutOfRangeException(nameof(portfolioSize));
        // A portfolio rewrite depends on PORTFOLIO_SIZE, Base_Magic_Number and
        // g_activeStrategyIndex, so a source without them is refused before any text is changed.
        if (target == MultiSymbolTarget.Portfolio && !LooksLikePortfolioSource(source))
            throw new InvalidOperationException("Portfolio Multi-Symbol target requires PORTFOLIO_SIZE, Base_Magic_Number, g_activeStrategyIndex, and a portfolio strategy manager.");

        // Only BuildCore reads the normalized settings; the reference and lifecycle rewrites
        // depend on the target alone.
        var normalized = MultiSymbolSettingsNormalizer.Normalize(settings);
        // References are rewritten before the handlers are extracted, so the engine bodies built
        // from them already call NHSMS_CurrentSymbol(), NHSMS_CurrentMagic() and the other context
        // functions.
        var transformed = TransformReferences(source, target);
        // A null slice means the handler was not found. OnTimer is optional, while the other four
        // are required and checked just below.
        var init = ExtractFunction(transformed, "int", "OnInit", string.Empty);
        var tick = ExtractFunction(transformed, "void", "OnTick", string.Empty);
        var trade = ExtractFunction(transformed, "void", "OnTrade", string.Empty);
        var timer = ExtractFunction(transformed, "void", "OnTimer", string.Empty);
        var deinit = ExtractFunction(transformed, "void", "OnDeinit", "const int reason");
        if (init is null || tick is null || trade is null || deinit is null)
            throw new InvalidOperationException("Standard SELNOTO Pro lifecycle functions were not found for Multi-Symbol injection.");
        // Each engine function wraps one original body. NHSMS_EngineOnTimer is always emitted,
        // with an empty body when the EA had no OnTimer, so the dispatcher can call it
        // unconditionally. Only the deinit body is transformed with isDeinit set, which strips
        // EventKillTimer instead of EventSet*Timer.
        var engineFunctions = $"int NHSMS_EngineOnInit() {{ {TransformLifecycle(init.Body, target, false)} }}\nvoid NHSMS_EngineOnTick() {{ {TransformLifecycle(tick.Body, target, false)} }}\nvoid NHSMS_EngineOnTrade() {{ {TransformLifecycle(trade.Body, target, false)} }}\nvoid NHSMS_EngineOnTimer() {{ {(timer is null ? string.Empty : TransformLifecycle(timer.Body, target, false))} }}\nvoid NHSMS_EngineOnDeinit(const int reason) {{ {TransformLifecycle(deinit.Body, target, true)} }}\n";

        // Cut from the highest Start down so earlier offsets stay valid.
        foreach (var slice in new[] { init, tick, trade, timer, deinit }.Where(x => x is not null).Cast<FunctionSlice>().OrderByDescending(x => x.Start).ToArray())
            transformed = transformed.Remove(slice.Start, slice.End - slice.Start);

        // The core is inserted before the engines and wrapper are placed, so the definitions those
        // functions call are already in the text.
        transformed = InsertBeforeActionTrade(transformed, BuildCore(normalized, target));
        transformed = InsertAtStrategyAnchor(transformed, engineFunctions);
        // The wrapper supplies the new OnInit/OnTick/OnTrade/OnTimer/OnDeinit; the originals were
        // removed above, so each handler is defined once.
        transformed = InsertAtStrategyAnchor(transformed, BuildWrapper(target, timer is not null));
        // A size of 0 means the symbol's volume limits could not be read: the order is abandoned.
        transformed = Regex.Replace(transformed, @"double\s+orderLots\s*=\s*NormalizeEntrySize\(lots\)\s*;", "double orderLots=NHSMS_FinalTradeLots(NormalizeEntrySize(lots)); if(orderLots<=0.0) return(false);", RegexOptions.CultureInvariant);
        // An engine never modifies a position of another symbol or another engine's magic.
        transformed = transformed.Replace("            ulong  posType = PositionGetInteger(POSITION_TYPE);", "            if(NHSMS_HedgingAware && !NHSMS_PositionBelongsToCurrentSymbol()) { PrintFormat(\"[NHS-MS] position ownership conflict: symbol=%s owner=%I64d current=%I64d\",NHSMS_CurrentSymbol(),PositionGetInteger(POSITION_MAGIC),NHSMS_CurrentMagic()); return(false); }\n            ulong  posType = PositionGetInteger(POSITION_TYPE);", StringComparison.Ordinal);
        // Validation runs on the fully patched text, so its diagnostics describe exactly the code
        // that is returned.
        transformed = Mql5TradeSafetyPatcher.Patch(transformed);
        var diagnostics = MultiSymbolSourceValidator.Validate(transformed, target).ToArray();
        // Warnings pass through in the result, while any "ERROR:" line rejects the whole emission.
        if (diagnostics.Any(x => x.StartsWith("ERROR:", StringComparison.Ordinal)))
            throw new InvalidOperationException("Generated Multi-Symbol source failed structural validation: " + string.Join(" | ", diagnostics));
        return new MultiSymbolEmissionResult(transformed, target, true, diagnostics);
    }

    /// <summary>
    /// Rewrites global references so that every use reads the current engine's context. The magic
    /// input declarations are put back only after all replacements have run.
    /// </summary>
    private static string TransformReferences(string source, MultiSymbolTarget target)
    {
        var magicDecls = new List<string>();
        // Magic input declarations are parked so the rewrites below do not turn them into calls.
        source = Regex.Replace(source, @"(?m)^(\s*(?:static\s+)?input\s+(?:int|long)\s+(?:Magic_Number|Base_Magic_Number)\b[^\r\n]*)$", m => { magicDecls.Add(m.Value); return "__NHSMS_MAGIC_DECL_" + (magicDecls.Count - 1) + "__"; }, RegexOptions.CultureInvariant);
        // Because "_" is a word character, \bMagic_Number\b does not match inside
        // Base_Magic_Number, so the base input survives this step.
        source = Regex.Replace(source, @"\bMagic_Number\b", "NHSMS_CurrentMagic()", RegexOptions.CultureInvariant);
        // _Symbol, _Digits and _Point all become functions of NHSMS_CurrentIndex; with no engine
        // selected they fall back to the chart's values.
        source = Regex.Replace(source, @"\b_Symbol\b", "NHSMS_CurrentSymbol()", RegexOptions.CultureInvariant);
        source = Regex.Replace(source, @"\b_Digits\b", "NHSMS_Digits()", RegexOptions.CultureInvariant);
        source = Regex.Replace(source, @"\b_Point\b", "NHSMS_Point()", RegexOptions.CultureInvariant);
        source = MultiEngineIndicatorContextRewriter.ForMultiSymbol(source);
        source = MultiEngineIndicatorContextRewriter.RewriteFridayCloseHelper(source, "NHSMS_CurrentSymbol()");
        if (target == MultiSymbolTarget.Portfolio)
        {
            // Numeric offsets are rewritten first, for example "Base_Magic_Number + 3" becomes
            // "(int)NHSMS_StrategyMagic(3)". The literal forms below then catch the index-variable
            // uses.
            source = Regex.Replace(source, @"Base_Magic_Number\s*\+\s*(\d+)", "(int)NHSMS_StrategyMagic($1)", RegexOptions.CultureInvariant);
            source = source.Replace("Base_Magic_Number + g_activeStrategyIndex", "(int)NHSMS_StrategyMagic(g_activeStrategyIndex)", StringComparison.Ordinal);
            source = source.Replace("Base_Magic_Number + i", "(int)NHSMS_StrategyMagic(i)", StringComparison.Ordinal);
            // This catches a bare Base_Magic_Number passed as a last argument and maps it to the
            // active strategy's magic.
            source = source.Replace("Base_Magic_Number);", "(int)NHSMS_StrategyMagic(g_activeStrategyIndex));", StringComparison.Ordinal);
            // Each symbol engine owns PORTFOLIO_SIZE traders in the flat symbol×strategy registry.
            source = source.Replace("ActionTrade *g_traders[PORTFOLIO_SIZE];", "// NHS Multi-Symbol portfolio trader storage is owned by the symbol registry.", StringComparison.Ordinal);
            // Every g_traders[expr] becomes a lookup into the flat registry, for example
            // g_traders[2] becomes NHSMS_ActionTrades[NHSMS_FlatIndex(NHSMS_CurrentIndex,2)].
            source = Regex.Replace(source, @"\bg_traders\s*\[\s*([^\]]+?)\s*\]", "NHSMS_ActionTrades[NHSMS_FlatIndex(NHSMS_CurrentIndex,$1)]", RegexOptions.CultureInvariant);
        }
        // The parked declarations are restored unchanged, so the inputs keep their original names
        // while every other use has been turned into a call.
        for (var i = 0; i < magicDecls.Count; i++)
            source = source.Replace("__NHSMS_MAGIC_DECL_" + i + "__", magicDecls[i], StringComparison.Ordinal);
        // A symbol engine must never terminate the whole EA.
        source = Regex.Replace(source, @"Sleep\s*\(\s*20\s*\*\s*1000\s*\)\s*;\s*(?:ExpertRemove|CloseExpert)\s*\(\s*\)\s*;", "NHSMS_RequestEngineStop();", RegexOptions.CultureInvariant);
        // This second pass catches ExpertRemove() calls that were not preceded by the
        // Sleep(20*1000) pattern handled on the line above.
        source = Regex.Replace(source, @"\bExpertRemove\s*\(\s*\)\s*;", "NHSMS_RequestEngineStop();", RegexOptions.CultureInvariant);
        // Chart comments are routed through NHSMS_Comment, which prints only for the dashboard
        // engine so that engines do not overwrite each other's chart text.
        return source.Replace("Comment(", "NHSMS_Comment(", StringComparison.Ordinal);
    }

    /// <summary>
    /// Strips the per-chart setup that the dispatcher now owns from one lifecycle body: the
    /// symbol/period change block, the ActionTrade creation and deletion in single mode, and the
    /// chart timer calls.
    /// </summary>
    private static string TransformLifecycle(string body, MultiSymbolTarget target, bool isDeinit)
    {
        // The chart symbol/period change block goes: each engine's symbol comes from the registry.
        var result = Regex.Replace(body, @"if\s*\(\s*__symbol\s*!=[\s\S]*?__symbol\s*=[^;]*;\s*__period\s*=[^;]*;\s*\}", string.Empty, RegexOptions.CultureInvariant);
        // In single mode the dispatcher creates and deletes each engine's ActionTrade; portfolio
        // engines create and delete their own traders.
        if (target == MultiSymbolTarget.Single)
        {
            // The dispatcher assigns actionTrade from NHSMS_ActionTrades[i] before each call, so a
            // body-level new here would replace the registry's instance.
            result = Regex.Replace(result, @"\bactionTrade\s*=\s*new\s+ActionTrade\s*\(\s*\)\s*;", "// NHS Multi-Symbol: ActionTrade instance is supplied by the symbol registry.", RegexOptions.CultureInvariant);
            // This matches both a guarded "if(CheckPointer(actionTrade)==POINTER_DYNAMIC) delete
            // actionTrade;" and a bare delete, so the dispatcher's release is the only one.
            result = Regex.Replace(result, @"\s*(?:if\s*\(\s*CheckPointer\s*\(\s*actionTrade\s*\)\s*==\s*POINTER_DYNAMIC\s*\)\s*)?delete\s+actionTrade\s*;", string.Empty, RegexOptions.CultureInvariant);
        }
        // The dispatcher alone owns the single chart timer.
        return isDeinit
            ? Regex.Replace(result, @"\bEventKillTimer\s*\(\s*\)\s*;", string.Empty, RegexOptions.CultureInvariant)
            : Regex.Replace(result, @"\bEventSet(?:Millisecond)?Timer\s*\([^;]+\)\s*;", string.Empty, RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Builds the MQL5 core between the two markers. It holds the inputs seeded from the normalized
    /// settings, the per-symbol state table, context accessors, magic derivation, lot sizing,
    /// symbol resolution and history readiness. In portfolio mode the magic depends on both the
    /// symbol key and the strategy index, and NHSMS_FlatIndex lays out PORTFOLIO_SIZE slots per
    /// symbol. Without derived magic, or with no engine selected, the magic is the base (at least
    /// 1) plus the strategy index.
    /// </summary>
    private static string BuildCore(NormalizedMultiSymbolSettings s, MultiSymbolTarget target)
    {
        bool portfolio = target == MultiSymbolTarget.Portfolio;
        // Derived magic: FNV-1a hash of the normalized symbol key (and, for portfolios, the
        // strategy index) reduced to 1..900000 and added to the base.
        string magic = portfolio
            ? "long NHSMS_StrategyMagic(const int strategyIndex) { long baseMagic=(long)Base_Magic_Number; if(baseMagic<1) baseMagic=1; if(!NHSMS_UseDerivedMagic || NHSMS_CurrentIndex<0) return baseMagic+strategyIndex; string logical=NHSMS_Symbols[NHSMS_CurrentIndex].Logical; string key=NHSMS_Normalize(logical)+\"#\"+IntegerToString(strategyIndex); return baseMagic+NHSMS_Hash(key); }\n"
              + "long NHSMS_CurrentMagic() { return NHSMS_StrategyMagic(g_activeStrategyIndex); }\n"
              + "int NHSMS_FlatIndex(const int symbolIndex,const int strategyIndex){ return symbolIndex*PORTFOLIO_SIZE+strategyIndex; }"
            : "long NHSMS_StrategyMagic(const int strategyIndex) { long baseMagic=(long)Magic_Number; if(baseMagic<1) baseMagic=1; if(!NHSMS_UseDerivedMagic || NHSMS_CurrentIndex<0) return baseMagic+strategyIndex; string logical=NHSMS_Symbols[NHSMS_CurrentIndex].Logical; string key=NHSMS_Normalize(logical); return baseMagic+NHSMS_Hash(key); }\n"
              + "long NHSMS_CurrentMagic() { return NHSMS_StrategyMagic(0); }";
        // Backslashes are escaped before quotes so that the backslashes added for quotes are not
        // doubled, which keeps the list a valid MQL5 string literal.
        string symbols = string.Join(",", s.LogicalSymbols).Replace("\\", "\\\\").Replace("\"", "\\\"");
        // NHSMS_FinalTradeLots clamps to the volume limits and rounds down to the step. For
        // example, min 0.01, step 0.01 and a request of 0.037 give count 2 and 0.03 lots. In
        // NHSMS_Resolve the lowest score wins: fewer extra characters first, then suffix (-1)
        // before prefix (+1), and both (-5) first of all. For key EURUSD, "mEURUSD" scores 109 and
        // beats "EURUSDm" at 111. Equal scores go to the case-insensitively smaller name.
        return $$"""
{{BeginMarker}}
{{(portfolio ? "#define NHSMS_PORTFOLIO_ACTIVE" : "#define NHSMS_SINGLE_ACTIVE")}}
#ifndef ENH_OpenPricesOpt
   #define ENH_OpenPricesOpt false
#endif
#ifndef NHS_OpenPricesOpt
   #define NHS_OpenPricesOpt false
#endif
input group "══════ NHS Multi-Symbol Runtime ══════"
input bool NHSMS_EnableMultiSymbol = {{Bool(s.DefaultOn)}};
input string NHSMS_SymbolList = "{{symbols}}";
input bool NHSMS_EnableResolution = {{Bool(s.EnableResolution)}};
input bool NHSMS_Deduplicate = {{Bool(s.Deduplicate)}};
input bool NHSMS_SkipUnresolved = {{Bool(s.SkipUnresolved)}};
input bool NHSMS_AutoAddChartSymbol = {{Bool(s.AutoAddChartSymbol)}};
input bool NHSMS_UseDerivedMagic = {{Bool(s.UseDerivedMagic)}};
input bool NHSMS_DashboardAware = {{Bool(s.DashboardAware)}};
input bool NHSMS_HedgingAware = {{Bool(s.HedgingAware)}};
input bool NHSMS_LogResolution = {{Bool(s.LogResolution)}};
input int NHSMS_MaxBrokerExtraChars = {{s.MaxBrokerExtraChars}};
input bool NHSMS_LogSizing = {{Bool(s.LogSizing)}};
input bool NHSMS_EnableTimer = {{Bool(s.EnableTimer)}};
input int NHSMS_TimerMilliseconds = {{s.TimerMilliseconds}};
input int NHSMS_HistoryRetrySeconds = {{s.HistoryRetrySeconds}};
input int NHSMS_PendingHistoryLogSeconds = {{s.PendingHistoryLogSeconds}};

// State: 0 Unresolved, 1 Resolved, 2 PendingHistory, 3 Initializing, 4 Ready, 5 Failed, 6 Stopped.
struct NHSMS_SymbolState { string Logical; string Resolved; bool Active; bool StopRequested; int State; long LastTickMsc; datetime LastHistoryRetry; datetime LastPendingHistoryLog; };
class ActionTrade;
NHSMS_SymbolState NHSMS_Symbols[];
ActionTrade *NHSMS_ActionTrades[];
int NHSMS_SymbolCount=0; int NHSMS_CurrentIndex=-1; int NHSMS_DashboardIndex=0; bool NHSMS_HasFatalResolutionError=false; bool NHSMS_Initialized=false;

ENUM_TIMEFRAMES NHSMS_CurrentPeriod() { return (ENUM_TIMEFRAMES)_Period; }
string NHSMS_CurrentSymbol() { if(NHSMS_CurrentIndex>=0 && NHSMS_CurrentIndex<NHSMS_SymbolCount) return NHSMS_Symbols[NHSMS_CurrentIndex].Resolved; return _Symbol; }
int NHSMS_Digits() { return (int)SymbolInfoInteger(NHSMS_CurrentSymbol(),SYMBOL_DIGITS); }
double NHSMS_Point() { return SymbolInfoDouble(NHSMS_CurrentSymbol(),SYMBOL_POINT); }
string NHSMS_Normalize(const string value) { string key=""; for(int k=0;k<StringLen(value);k++) { ushort c=StringGetCharacter(value,k); if(c>='a' && c<='z') c=(ushort)(c-32); if((c>='A' && c<='Z') || (c>='0' && c<='9')) key+=ShortToString(c); } return key; }
long NHSMS_Hash(const string key) { ulong hash=1469598103934665603; for(int k=0;k<StringLen(key);k++) { hash^=(ulong)StringGetCharacter(key,k); hash*=1099511628211; } return (long)((hash%900000)+1); }
{{magic}}
bool NHSMS_IsOwnMagic(const long magic) { return magic==NHSMS_CurrentMagic(); }
bool NHSMS_PositionBelongsToCurrentSymbol() { return PositionGetString(POSITION_SYMBOL)==NHSMS_CurrentSymbol() && NHSMS_IsOwnMagic(PositionGetInteger(POSITION_MAGIC)); }
bool NHSMS_IsCurrentEngineActive() { return NHSMS_CurrentIndex>=0 && NHSMS_CurrentIndex<NHSMS_SymbolCount && NHSMS_Symbols[NHSMS_CurrentIndex].Active && !NHSMS_Symbols[NHSMS_CurrentIndex].StopRequested; }
bool NHSMS_IsDashboardEngine() { return !NHSMS_DashboardAware || NHSMS_CurrentIndex<0 || NHSMS_CurrentIndex==NHSMS_DashboardIndex; }
void NHSMS_Comment(const string msg) { if(NHSMS_IsDashboardEngine()) Comment(msg); }
void NHSMS_RequestEngineStop() { if(!NHSMS_IsCurrentEngineActive()) return; NHSMS_Symbols[NHSMS_CurrentIndex].StopRequested=true; PrintFormat("[NHS-MS] engine stop requested: %s",NHSMS_Symbols[NHSMS_CurrentIndex].Resolved); }
void NHSMS_ClearContext() { NHSMS_CurrentIndex=-1; }
bool NHSMS_OpenPricesFastMode() { return ENH_OpenPricesOpt || NHS_OpenPricesOpt; }
double NHSMS_FinalTradeLots(const double requestedLots) { string symbol=NHSMS_CurrentSymbol(); if(!MathIsValidNumber(requestedLots) || requestedLots<=0.0) return 0.0; double minLot=SymbolInfoDouble(symbol,SYMBOL_VOLUME_MIN); double maxLot=SymbolInfoDouble(symbol,SYMBOL_VOLUME_MAX); double step=SymbolInfoDouble(symbol,SYMBOL_VOLUME_STEP); if(!MathIsValidNumber(minLot) || !MathIsValidNumber(maxLot) || !MathIsValidNumber(step) || minLot<=0.0 || maxLot<=0.0) return 0.0; double lots=MathMax(minLot,MathMin(maxLot,requestedLots)); if(step<=0.0) step=minLot; double count=MathFloor((lots-minLot)/step+1e-9); if(count<0.0) count=0.0; lots=MathMax(minLot,MathMin(maxLot,minLot+count*step)); if(NHSMS_LogSizing) PrintFormat("[NHS-MS SIZE] %s | requested=%.8f | final=%.8f | magic=%I64d",symbol,requestedLots,lots,NHSMS_CurrentMagic()); return NormalizeDouble(lots,8); }
bool NHSMS_IsConversionSymbol(const string key) { string head=StringSubstr(key,0,6); return StringLen(key)>=6 && (head=="USDUSC" || head=="EURUSC" || head=="GBPUSC" || head=="JPYUSC"); }
// Same rules as MultiSymbolResolver.ResolveOne: exact, then normalized, then the best anchored
// broker prefix/suffix variant within NHSMS_MaxBrokerExtraChars.
string NHSMS_Resolve(const string logical) { string key=NHSMS_Normalize(logical); if(StringLen(logical)==0 || NHSMS_IsConversionSymbol(key)) return ""; if(!NHSMS_EnableResolution) return logical; int total=SymbolsTotal(false); for(int k=0;k<total;k++) if(SymbolName(k,false)==logical) return logical; for(int k=0;k<total;k++) if(NHSMS_Normalize(SymbolName(k,false))==key) return SymbolName(k,false); string best=""; int bestScore=0; for(int k=0;k<total;k++) { string name=SymbolName(k,false); string candidate=NHSMS_Normalize(name); int extra=StringLen(candidate)-StringLen(key); if(StringLen(key)==0 || extra<=0 || extra>NHSMS_MaxBrokerExtraChars) continue; bool prefix=StringSubstr(candidate,0,StringLen(key))==key; bool suffix=StringSubstr(candidate,extra)==key; if(!prefix && !suffix) continue; int score=100+extra*10+(prefix?1:0)-(suffix?1:0)-(prefix && suffix?5:0); if(best=="" || score<bestScore || (score==bestScore && StringCompare(name,best,false)<0)) { best=name; bestScore=score; } } return best; }
void NHSMS_AddSymbol(const string logical,const string resolved) { if(NHSMS_Deduplicate) for(int k=0;k<NHSMS_SymbolCount;k++) if(NHSMS_Symbols[k].Resolved==resolved) return; int n=NHSMS_SymbolCount; ArrayResize(NHSMS_Symbols,n+1); NHSMS_Symbols[n].Logical=logical; NHSMS_Symbols[n].Resolved=resolved; NHSMS_Symbols[n].Active=true; NHSMS_Symbols[n].StopRequested=false; NHSMS_Symbols[n].State=1; NHSMS_SymbolCount=n+1; }
void NHSMS_BuildSymbolTable() { ArrayFree(NHSMS_Symbols); NHSMS_SymbolCount=0; NHSMS_HasFatalResolutionError=false; if(!NHSMS_EnableMultiSymbol) { NHSMS_AddSymbol(_Symbol,_Symbol); return; } string parts[]; int count=StringSplit(NHSMS_SymbolList,',',parts); if(NHSMS_AutoAddChartSymbol) { bool listed=false; for(int k=0;k<count;k++) { string part=parts[k]; StringTrimLeft(part); StringTrimRight(part); if(StringCompare(part,_Symbol,false)==0) listed=true; } if(!listed) { ArrayResize(parts,count+1); parts[count]=_Symbol; count++; } } for(int k=0;k<count;k++) { string logical=parts[k]; StringTrimLeft(logical); StringTrimRight(logical); if(StringLen(logical)==0) continue; string resolved=NHSMS_Resolve(logical); if(resolved=="") { if(NHSMS_LogResolution) PrintFormat("[NHS-MS] UNRESOLVED: %s",logical); if(!NHSMS_SkipUnresolved) NHSMS_HasFatalResolutionError=true; continue; } if(NHSMS_LogResolution) PrintFormat("[NHS-MS] RESOLVED: %s -> %s",logical,resolved); SymbolSelect(resolved,true); NHSMS_AddSymbol(logical,resolved); } if(NHSMS_SymbolCount<=0) NHSMS_HasFatalResolutionError=true; }
void NHSMS_EnsureChartContext() { NHSMS_DashboardIndex=0; for(int k=0;k<NHSMS_SymbolCount;k++) if(NHSMS_Symbols[k].Resolved==_Symbol) { NHSMS_DashboardIndex=k; break; } }
// Non-blocking: one attempt per NHSMS_HistoryRetrySeconds, the pending state logged at most once per NHSMS_PendingHistoryLogSeconds.
bool NHSMS_PrepareSymbolHistory(const int index,const ENUM_TIMEFRAMES tf) { string symbol=NHSMS_Symbols[index].Resolved; datetime now=TimeCurrent(); int retry=MathMax(1,NHSMS_HistoryRetrySeconds); if(NHSMS_Symbols[index].LastHistoryRetry>0 && now-NHSMS_Symbols[index].LastHistoryRetry<retry) return false; NHSMS_Symbols[index].LastHistoryRetry=now; MqlRates rates[]; ResetLastError(); int copied=CopyRates(symbol,tf,0,200,rates); int err=GetLastError(); int bars=Bars(symbol,tf); if(copied>=12 && bars>=12) return true; int interval=MathMax(0,NHSMS_PendingHistoryLogSeconds); if(NHSMS_Symbols[index].LastPendingHistoryLog==0 || interval==0 || now-NHSMS_Symbols[index].LastPendingHistoryLog>=interval) { PrintFormat("[NHS-MS] HISTORY PENDING: %s,%s | CopyRates=%d Bars=%d Error=%d",symbol,EnumToString(tf),copied,bars,err); NHSMS_Symbols[index].LastPendingHistoryLog=now; } return false; }
bool NHSMS_HistoryReady(const int index,const ENUM_TIMEFRAMES tf) { if(index<0 || index>=NHSMS_SymbolCount) return false; return NHSMS_PrepareSymbolHistory(index,tf); }
{{EndMarker}}
""";
    }

    /// <summary>
    /// Builds the dispatcher. OnInit puts every symbol into state 2, then InitEngine moves it to 3
    /// and on to 4 or 5 once twelve bars of history exist. Engines still waiting are retried on
    /// each Pump. ProcessEngine skips a tick whose stamp equals the last one processed, and
    /// OnDeinit releases initialized engines in reverse order.
    /// </summary>
    private static string BuildWrapper(MultiSymbolTarget target, bool hasPreservedTimer)
    {
        bool portfolio = target == MultiSymbolTarget.Portfolio;
        // Single mode points the shared actionTrade global at the engine's own trader.
        string bind = portfolio ? string.Empty : " actionTrade=NHSMS_ActionTrades[i];";
        // In single mode the trader is created inside InitEngine, right before the engine's own
        // init body runs with actionTrade bound to it.
        string create = portfolio ? string.Empty : " NHSMS_ActionTrades[i]=new ActionTrade();";
        // Portfolio mode needs PORTFOLIO_SIZE slots per symbol, matching NHSMS_FlatIndex. For
        // example, 3 symbols with PORTFOLIO_SIZE 4 give 12 slots.
        string registrySize = portfolio ? "NHSMS_SymbolCount*PORTFOLIO_SIZE" : "NHSMS_SymbolCount";
        // Portfolio engines delete their own traders in their deinit body.
        string release = portfolio ? string.Empty : " if(CheckPointer(NHSMS_ActionTrades[i])==POINTER_DYNAMIC) delete NHSMS_ActionTrades[i]; NHSMS_ActionTrades[i]=NULL;";
        // The preserved timer body runs with the context cleared (index -1), so its references
        // resolve to the chart symbol and the base magic rather than to one engine.
        string timer = hasPreservedTimer ? " NHSMS_ClearContext(); NHSMS_EngineOnTimer();" : string.Empty;
        // OnInit succeeds when at least one engine did not reach state 5, so engines still pending
        // history count as successes and initialize later from OnTick or OnTimer. OnTrade reaches
        // only Ready engines, and each call rebinds the context through NHSMS_SetContext.
        return $$"""
// NHS Multi-Symbol dispatcher — one chart, independent symbol engines.
void NHSMS_SetContext(const int i) { NHSMS_CurrentIndex=i;{{bind}} }
bool NHSMS_IsReady(const int i) { return NHSMS_Symbols[i].State==4; }
void NHSMS_InitEngine(const int i) { if(!NHSMS_Symbols[i].Active || NHSMS_Symbols[i].StopRequested || NHSMS_Symbols[i].State!=2) return; if(!NHSMS_HistoryReady(i,(ENUM_TIMEFRAMES)_Period)) return; NHSMS_Symbols[i].State=3; NHSMS_SetContext(i);{{create}}{{bind}} int rc=NHSMS_EngineOnInit(); NHSMS_ClearContext(); NHSMS_Symbols[i].State=rc==INIT_SUCCEEDED?4:5; if(rc!=INIT_SUCCEEDED) PrintFormat("[NHS-MS] engine init failed: %s",NHSMS_Symbols[i].Resolved); }
void NHSMS_ProcessEngine(const int symbolIndex) { if(symbolIndex<0 || symbolIndex>=NHSMS_SymbolCount || !NHSMS_Symbols[symbolIndex].Active || NHSMS_Symbols[symbolIndex].StopRequested || !NHSMS_IsReady(symbolIndex)) return; string symbol=NHSMS_Symbols[symbolIndex].Resolved; MqlTick last; if(!SymbolInfoTick(symbol,last)) return; long stamp=NHSMS_OpenPricesFastMode()?(long)iTime(symbol,NHSMS_CurrentPeriod(),0)*1000:last.time_msc; if(stamp==NHSMS_Symbols[symbolIndex].LastTickMsc) return; NHSMS_Symbols[symbolIndex].LastTickMsc=stamp; NHSMS_SetContext(symbolIndex); NHSMS_EngineOnTick(); NHSMS_ClearContext(); }
void NHSMS_Pump() { for(int si=0;si<NHSMS_SymbolCount;si++) { NHSMS_InitEngine(si); NHSMS_ProcessEngine(si); } NHSMS_ClearContext(); }
int OnInit() { NHSMS_BuildSymbolTable(); if(NHSMS_HasFatalResolutionError || NHSMS_SymbolCount<=0) return INIT_FAILED; ArrayResize(NHSMS_ActionTrades,{{registrySize}}); NHSMS_EnsureChartContext(); NHSMS_Initialized=true; if(NHSMS_EnableTimer) EventSetMillisecondTimer(MathMax(100,NHSMS_TimerMilliseconds)); int success=0; for(int si=0;si<NHSMS_SymbolCount;si++) { NHSMS_Symbols[si].State=2; NHSMS_Symbols[si].LastTickMsc=0; NHSMS_Symbols[si].LastHistoryRetry=0; NHSMS_Symbols[si].LastPendingHistoryLog=0; NHSMS_InitEngine(si); if(NHSMS_Symbols[si].State!=5) success++; } return success>0?INIT_SUCCEEDED:INIT_FAILED; }
void OnTick() { if(!NHSMS_Initialized) return; NHSMS_Pump(); }
void OnTimer() { if(!NHSMS_Initialized) return;{{timer}} if(!NHSMS_EnableTimer) return; NHSMS_Pump(); }
void OnTrade() { if(!NHSMS_Initialized) return; for(int si=0;si<NHSMS_SymbolCount;si++) if(NHSMS_Symbols[si].State==4) { NHSMS_SetContext(si); NHSMS_EngineOnTrade(); } NHSMS_ClearContext(); }
void OnDeinit(const int reason) { if(NHSMS_EnableTimer) EventKillTimer(); for(int i=NHSMS_SymbolCount-1;i>=0;i--) if(NHSMS_Symbols[i].State>=3) { NHSMS_SetContext(i); NHSMS_EngineOnDeinit(reason);{{release}} } NHSMS_ClearContext(); NHSMS_Initialized=false; }
""";
    }
}

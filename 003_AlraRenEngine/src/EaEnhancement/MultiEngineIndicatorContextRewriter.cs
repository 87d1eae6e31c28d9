/*
 * Turns chart-bound MQL5 source text into code that targets caller-supplied symbol and period
 * expressions. It does this with an ordered chain of regex substitutions. Rewrite runs the chain
 * over a scope. ForMultiSymbol and ForMultiTimeframe only choose which expressions to splice in.
 * RewriteFridayCloseHelper works separately: it finds one helper's text and swaps every _Symbol in
 * it. Inside Rewrite, the passes with more arguments must run before the shorter ones, or some
 * arguments would stay bound to the chart.
 */
using System;
using System.Text.RegularExpressions;

namespace AlraRen.Engine.EaEnhancement;

/// <summary>
/// Rewrites MQL5 expressions that bind to the compiled chart symbol/period (<c>_Symbol</c>,
/// <c>_Period</c>, implicit <c>NULL</c> data arguments) to explicit identifiers inside per-symbol or
/// per-timeframe orchestration scopes.
/// </summary>
/// <remarks>
/// Indicator handles and OnCalculate series copies are only meaningful on the chart symbol unless the
/// caller passes explicit instrument and timeframe arguments. Narrow regex passes keep unrelated
/// code untouched while making multi-engine dispatch truthful.
/// </remarks>
public static class MultiEngineIndicatorContextRewriter
{
    /// <summary>
    /// Group 1 captures the function name, so each replacement can write it back as $1. The
    /// trailing \s*\( in every pattern means a longer name such as CopyTicksRange does not match
    /// CopyTicks.
    /// </summary>
    private const string SeriesCopyNames =
        @"\b(CopyTime|CopyOpen|CopyHigh|CopyLow|CopyClose|CopyTickVolume|CopyRealVolume|CopySpread|CopyRates|CopyBuffer|CopyTicks)";

    /// <summary>
    /// The alternation order is harmless: iAD fails before iADX( because the pattern requires \s*\(
    /// next, so the regex backtracks to the longer name.
    /// </summary>
    private const string IndicatorNames =
        @"\b(iAC|iAD|iADX|iADXWilder|iAlligator|iAMA|iAO|iATR|iBearsPower|iBands|iBullsPower|iCCI|iChaikin|iCustom|iDEMA|iDeMarker|iEnvelopes|iForce|iFractals|iFrAMA|iGator|iIchimoku|iBWMFI|iMomentum|iMFI|iMA|iOsMA|iMACD|iOBV|iSAR|iRSI|iRVI|iStdDev|iStochastic|iTEMA|iTriX|iWPR|iVIDyA|iVolumes|iWMA|IndicatorCreate)";

    /// <summary>
    /// Rewrites indicator handles and data retrieval in a non-chart scope (e.g. CheckEntry).
    /// </summary>
    public static string Rewrite(string scope, string symbolExpr, string periodExpr)
    {
        // A null or empty scope is returned unchanged.
        if (string.IsNullOrEmpty(scope))
        {
            return scope;
        }

        // Runs before the _Symbol-only pass at 45. Otherwise CopyClose(_Symbol,_Period, would
        // become CopyClose(S,_Period, and keep the chart period. Example: "CopyClose( _Symbol ,
        // _Period , 0,10,buf)" becomes "CopyClose(S,P, 0,10,buf)". Whitespace inside the matched
        // part is dropped.
        scope = Regex.Replace(
            scope,
            SeriesCopyNames + @"\s*\(\s*_Symbol\s*,\s*_Period\s*,",
            "$1(" + symbolExpr + "," + periodExpr + ",",
            RegexOptions.CultureInvariant);
        // 0 and PERIOD_CURRENT both mean the chart timeframe, so they are replaced by periodExpr
        // like _Period is.
        scope = Regex.Replace(
            scope,
            SeriesCopyNames + @"\s*\(\s*_Symbol\s*,\s*(?:0|PERIOD_CURRENT)\s*,",
            "$1(" + symbolExpr + "," + periodExpr + ",",
            RegexOptions.CultureInvariant);
        // Any other second argument, such as an explicit timeframe, is left as written; only the
        // symbol changes.
        scope = Regex.Replace(
            scope,
            SeriesCopyNames + @"\s*\(\s*_Symbol\s*,",
            "$1(" + symbolExpr + ",",
            RegexOptions.CultureInvariant);
        // NULL as the symbol is treated like _Symbol, with the same longer-first ordering as
        // above.
        scope = Regex.Replace(
            scope,
            SeriesCopyNames + @"\s*\(\s*NULL\s*,\s*(?:0|PERIOD_CURRENT)\s*,",
            "$1(" + symbolExpr + "," + periodExpr + ",",
            RegexOptions.CultureInvariant);
        scope = Regex.Replace(
            scope,
            SeriesCopyNames + @"\s*\(\s*NULL\s*,",
            "$1(" + symbolExpr + ",",
            RegexOptions.CultureInvariant);
        scope = Regex.Replace(
            scope,
            @"\bBars\s*\(\s*_Symbol\s*,\s*_Period\s*\)",
            "Bars(" + symbolExpr + "," + periodExpr + ")",
            RegexOptions.CultureInvariant);
        // The one-argument Bars(_Symbol) still gets periodExpr as a second argument.
        scope = Regex.Replace(
            scope,
            @"\bBars\s*\(\s*_Symbol\s*\)",
            "Bars(" + symbolExpr + "," + periodExpr + ")",
            RegexOptions.CultureInvariant);
        scope = Regex.Replace(
            scope,
            @"\bBars\s*\(\s*NULL\s*,\s*(?:0|PERIOD_CURRENT)\s*\)",
            "Bars(" + symbolExpr + "," + periodExpr + ")",
            RegexOptions.CultureInvariant);
        // The four SymbolInfo passes swap only the first argument and keep the property identifier
        // and anything after it.
        scope = Regex.Replace(
            scope,
            @"\bSymbolInfoInteger\s*\(\s*_Symbol\s*,",
            "SymbolInfoInteger(" + symbolExpr + ",",
            RegexOptions.CultureInvariant);
        scope = Regex.Replace(
            scope,
            @"\bSymbolInfoDouble\s*\(\s*_Symbol\s*,",
            "SymbolInfoDouble(" + symbolExpr + ",",
            RegexOptions.CultureInvariant);
        scope = Regex.Replace(
            scope,
            @"\bSymbolInfoString\s*\(\s*_Symbol\s*,",
            "SymbolInfoString(" + symbolExpr + ",",
            RegexOptions.CultureInvariant);
        scope = Regex.Replace(
            scope,
            @"\bSymbolInfoTick\s*\(\s*_Symbol\s*,",
            "SymbolInfoTick(" + symbolExpr + ",",
            RegexOptions.CultureInvariant);
        scope = Regex.Replace(
            scope,
            @"\bPositionSelect\s*\(\s*_Symbol\s*\)",
            "PositionSelect(" + symbolExpr + ")",
            RegexOptions.CultureInvariant);
        // [^,]+ keeps the first argument (everything before the first comma) and swaps the symbol
        // in second position.
        scope = Regex.Replace(
            scope,
            @"\bOrderCalcMargin\s*\(\s*([^,]+)\s*,\s*_Symbol\s*,",
            "OrderCalcMargin($1," + symbolExpr + ",",
            RegexOptions.CultureInvariant);
        scope = Regex.Replace(
            scope,
            @"\bPeriodSeconds\s*\(\s*_Period\s*\)",
            "PeriodSeconds(" + periodExpr + ")",
            RegexOptions.CultureInvariant);
        scope = Regex.Replace(
            scope,
            @"\.SetSymbol\s*\(\s*_Symbol\s*\)",
            ".SetSymbol(" + symbolExpr + ")",
            RegexOptions.CultureInvariant);
        // The cast form needs its own pass because the bare pattern below requires _Period
        // directly after the parenthesis.
        scope = Regex.Replace(
            scope,
            @"\.SetPeriod\s*\(\s*\(\s*DataPeriod\s*\)\s*_Period\s*\)",
            ".SetPeriod((DataPeriod)" + periodExpr + ")",
            RegexOptions.CultureInvariant);
        scope = Regex.Replace(
            scope,
            @"\.SetPeriod\s*\(\s*_Period\s*\)",
            ".SetPeriod(" + periodExpr + ")",
            RegexOptions.CultureInvariant);
        // Indicator constructors are rewritten only in their NULL-symbol forms, longer form first.
        scope = Regex.Replace(
            scope,
            IndicatorNames + @"\s*\(\s*NULL\s*,\s*(?:0|PERIOD_CURRENT)\s*,",
            "$1(" + symbolExpr + "," + periodExpr + ",",
            RegexOptions.CultureInvariant);
        scope = Regex.Replace(
            scope,
            IndicatorNames + @"\s*\(\s*NULL\s*,",
            "$1(" + symbolExpr + ",",
            RegexOptions.CultureInvariant);
        // [^;]* runs up to the last ")" before the statement's semicolon. The whole call becomes a
        // comment, and the ";" is kept as an empty statement.
        scope = Regex.Replace(
            scope,
            @"ChartIndicatorAdd\s*\([^;]*\)\s*;",
            "/* ChartIndicatorAdd skipped in multi-engine context */;",
            RegexOptions.CultureInvariant);
        return scope;
    }

    /// <summary>
    /// Rewrites <c>_Symbol</c> usage inside the GetFridayCloseHour helper.
    /// </summary>
    public static string RewriteFridayCloseHelper(string source, string symbolExpr)
    {
        if (string.IsNullOrEmpty(source))
        {
            return source;
        }

        const string marker = "int GetFridayCloseHour";
        var start = source.IndexOf(marker, StringComparison.Ordinal);
        if (start < 0)
        {
            return source;
        }

        // IndexOf returns -1 when not found, so end <= start means no separator line followed the
        // marker.
        var end = source.IndexOf("\n//+------------------------------------------------------------------+", start + 1, StringComparison.Ordinal);
        if (end <= start)
        {
            end = source.IndexOf("\n#define OP_BUY", start + 1, StringComparison.Ordinal);
        }

        // Last fallback takes 800 characters, capped at the end of the text. Example: start 1000
        // and length 1500 give end 1500.
        if (end <= start)
        {
            end = Math.Min(source.Length, start + 800);
        }

        // A plain substring replace: every occurrence of _Symbol in the region changes, including
        // inside comments and strings.
        var helper = source[start..end].Replace("_Symbol", symbolExpr, StringComparison.Ordinal);
        // The text before and after the helper is returned unchanged around the rewritten region.
        return source[..start] + helper + source[end..];
    }

    /// <summary>
    /// Rewrites a multi-symbol strategy scope using active instrument members.
    /// </summary>
    public static string ForMultiSymbol(string scope) =>
        Rewrite(scope, "NHSMS_CurrentSymbol()", "NHSMS_CurrentPeriod()");

    /// <summary>
    /// Rewrites a multi-timeframe strategy scope using explicit MTF member context.
    /// </summary>
    public static string ForMultiTimeframe(string scope) =>
        Rewrite(scope, "NHS_MTF_CurrentSymbol()", "NHS_MTF_CurrentPeriod()");
}

/*
 * Checks generated MQL5 source text for a multi-timeframe core and returns "ERROR:" findings, or
 * an empty list when every check passes. Most checks are ordinal substring searches; handler
 * counts come from Mql5FunctionScanner per return type and name. Every check runs whatever earlier
 * ones found, so one source can yield several findings.
 */
namespace AlraRen.Engine.EaEnhancement;

public static class MultiTimeframeSourceValidator
{
    public static IReadOnlyList<string> Validate(string source, MultiSymbolTarget target)
    {
        var findings = new List<string>();
        if (!source.Contains("// NHS_MTF_CORE_BEGIN", StringComparison.Ordinal)
            || !source.Contains("// NHS_MTF_CORE_END", StringComparison.Ordinal))
        {
            findings.Add("ERROR: MTF begin/end markers are not balanced.");
        }
        foreach (var (returnType, name) in new[] { ("int", "OnInit"), ("void", "OnTick"), ("void", "OnTrade"), ("void", "OnTimer"), ("void", "OnDeinit") })
        {
            var count = Mql5FunctionScanner.CountGlobalFunction(source, returnType, name);
            // OnTimer passes with 0 or 1 definitions; the other four handlers must each appear
            // exactly once, so two OnTick definitions report "found 2".
            if (name == "OnTimer" ? count > 1 : count != 1)
            {
                findings.Add(name == "OnTimer"
                    ? $"ERROR: global lifecycle count for optional void OnTimer must be 0 or 1 (found {count})."
                    : $"ERROR: global lifecycle count is not exactly one for {returnType} {name} (found {count}).");
            }
        }
        // Only these two literal spellings are matched.
        if (source.Contains("Sleep(20*1000)", StringComparison.Ordinal) || source.Contains("Sleep(20 * 1000)", StringComparison.Ordinal))
        {
            findings.Add("ERROR: blocking MTF wait detected.");
        }
        string[] requiredHelpers = ["NHS_MTF_CurrentPeriod", "NHS_MTF_CurrentMagic", "NHS_MTF_HistoryReady", "NHS_MTF_Trades", "NHS_MTF_Initialized", "NHS_MTF_RequestEngineStop"];
        foreach (var helper in requiredHelpers)
        {
            if (!source.Contains(helper, StringComparison.Ordinal))
            {
                findings.Add("ERROR: required MTF helper missing: " + helper + ".");
            }
        }
        const string flatHelper = "NHS_MTF_FlatIndex";
        // Only the portfolio target requires the flattening helper.
        if (target == MultiSymbolTarget.Portfolio && !source.Contains(flatHelper, StringComparison.Ordinal))
        {
            findings.Add("ERROR: portfolio MTF flattening helper is missing.");
        }
        // A count of zero also triggers this, alongside the marker finding above.
        if (Count(source, "// NHS_MTF_CORE_BEGIN") != 1)
        {
            findings.Add("ERROR: duplicate MTF core detected.");
        }
        return findings;
    }
    private static int Count(string source, string token)
    {
        var count = 0;
        var index = 0;
        while ((index = source.IndexOf(token, index, StringComparison.Ordinal)) >= 0)
        {
            count++;
            // Advancing past the whole match counts non-overlapping occurrences.
            index += token.Length;
        }
        return count;
    }
}

/*
 * Checks generated Multi-Symbol MQL5 source structurally and returns diagnostics. Each failed
 * check appends one ERROR line. A single OK line is returned only when no check failed, so the
 * list is never empty.
 */
using System.Text.RegularExpressions;

namespace AlraRen.Engine.EaEnhancement;

public static class MultiSymbolSourceValidator
{
    public static IReadOnlyList<string> Validate(
        string source,
        MultiSymbolTarget target)
    {
        List<string> diagnostics = [];

        // Only checks that both markers are present, not their order; duplicates are caught
        // further down.
        if (!source.Contains(
                "// NHSMS_MULTI_SYMBOL_CORE_BEGIN",
                StringComparison.Ordinal) ||
            !source.Contains(
                "// NHSMS_MULTI_SYMBOL_CORE_END",
                StringComparison.Ordinal))
        {
            diagnostics.Add(
                "ERROR: Multi-Symbol begin/end markers are not balanced.");
        }

        // Mql5FunctionScanner counts global definitions; zero or two of any handler both fail.
        if (CountGlobalFunction(source, "int", "OnInit") != 1 ||
            CountGlobalFunction(source, "void", "OnTick") != 1 ||
            CountGlobalFunction(source, "void", "OnTrade") != 1 ||
            CountGlobalFunction(source, "void", "OnDeinit") != 1)
        {
            diagnostics.Add(
                "ERROR: global lifecycle function count is not exactly one " +
                "for OnInit/OnTick/OnTrade/OnDeinit.");
        }

        if (CountGlobalFunction(
                source,
                "void",
                "OnTimer") != 1)
        {
            diagnostics.Add(
                "ERROR: global OnTimer function count is not exactly one.");
        }

        // Flags a literal Sleep of 20*1000 in any spacing, and any text "while(NHSMS_" written
        // without a space before the parenthesis.
        if (Regex.IsMatch(
                source,
                @"Sleep\s*\(\s*20\s*\*\s*1000\s*\)",
                RegexOptions.CultureInvariant) ||
            Regex.IsMatch(
                source,
                @"Sleep\s*\(\s*20\s*\*\s*1000\s*\)\s*;\s*ExpertRemove",
                RegexOptions.CultureInvariant) ||
            source.Contains(
                "while(NHSMS_",
                StringComparison.Ordinal))
        {
            diagnostics.Add(
                "ERROR: blocking history/engine-stop wait detected.");
        }

        // Portfolio output must keep the PORTFOLIO_SIZE define, which the combined emitter's
        // portfolio index expressions also use.
        if (target == MultiSymbolTarget.Portfolio &&
            !source.Contains(
                "#define PORTFOLIO_SIZE",
                StringComparison.Ordinal))
        {
            diagnostics.Add(
                "ERROR: portfolio target lost PORTFOLIO_SIZE.");
        }

        // Each token is checked by plain substring presence, so a match inside a comment or a
        // longer name also passes.
        string[] requiredThreadContext =
        [
            "NHSMS_CurrentSymbol()",
            "NHSMS_CurrentMagic()",
            "NHSMS_IsCurrentEngineActive()",
            "NHSMS_IsDashboardEngine()",
            "NHSMS_IsOwnMagic",
            "NHSMS_PositionBelongsToCurrentSymbol",
            "NHSMS_FinalTradeLots",
            "NHSMS_PrepareSymbolHistory",
            "NHSMS_ProcessEngine",
            "NHSMS_EnsureChartContext",
            "NHSMS_RequestEngineStop",
            "LastTickMsc",
            "NHSMS_Initialized"
        ];

        foreach (string requiredToken in requiredThreadContext)
        {
            if (!source.Contains(
                    requiredToken,
                    StringComparison.Ordinal))
            {
                diagnostics.Add(
                    $"ERROR: required V10 core contract missing: " +
                    $"{requiredToken}.");
            }
        }

        // Portfolio builds also need the flat strategy-by-symbol index helper.
        if (!source.Contains(
                "NHSMS_FlatIndex",
                StringComparison.Ordinal) &&
            target == MultiSymbolTarget.Portfolio)
        {
            diagnostics.Add(
                "ERROR: portfolio flat strategy×symbol registry index is missing.");
        }

        // Counts the marker text without the comment prefix, so any occurrence, including one
        // outside a comment, adds to the count.
        if (source.Contains(
                "NHSMS_MULTI_SYMBOL_CORE_BEGIN",
                StringComparison.Ordinal) &&
            Count(
                source,
                "NHSMS_MULTI_SYMBOL_CORE_BEGIN") != 1)
        {
            diagnostics.Add(
                "ERROR: duplicate Multi-Symbol begin marker detected.");
        }

        if (diagnostics.Count == 0)
        {
            diagnostics.Add(
                "OK: structural Multi-Symbol source validation passed.");
        }

        return diagnostics;
    }

    /// <summary>
    /// Escaping makes the value match literally; matches do not overlap.
    /// </summary>
    private static int Count(string text, string value)
    {
        return Regex.Matches(
            text,
            Regex.Escape(value),
            RegexOptions.CultureInvariant)
            .Count;
    }

    private static int CountGlobalFunction(
        string source,
        string returnType,
        string name)
    {
        return Mql5FunctionScanner.CountGlobalFunction(
            source,
            returnType,
            name);
    }
}

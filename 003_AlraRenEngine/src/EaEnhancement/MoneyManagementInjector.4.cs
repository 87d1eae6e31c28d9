/*
 * These helpers turn a loosely typed options dictionary into booleans, strings and numbers,
 * falling back to a default when a value is missing or unusable. MmDoInject uses such options to
 * rewrite an MQL5 expert advisor source. It normalizes line endings, makes sure the Trade include
 * exists and strips any earlier injection. It then inserts the generated money-management block at
 * an anchor chosen by target and runs a fixed chain of text patches, branding and optional
 * building blocks. Its last step is Mql5TradeSafetyPatcher.Patch, which rewrites fixed filling
 * modes and order volume handling, with marker comments keeping repeat runs from duplicating code;
 * Mql5FunctionScanner blanks comments and literals so definitions can be counted by brace depth.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace AlraRen.Engine.EaEnhancement;

public sealed partial class MoneyManagementInjector
{
    // ── GARRADEX Professional MM Suite option helpers ─

    internal static object? GetOptionValue(IReadOnlyDictionary<string, object?> d, string key)
        => d.TryGetValue(key, out var v) ? v : null;

    internal static bool GetOptionFlag(IReadOnlyDictionary<string, object?> d, string key)
        => B(d, key, false);

    /// <summary>
    /// A missing or null value yields the fallback, and a bool is used as is. Any other value is
    /// true only when its invariant text is exactly "true", case-sensitive, so the string "True" or
    /// "1" gives false rather than the fallback.
    /// </summary>
    internal static bool GetStrictTrueOption(IReadOnlyDictionary<string, object?> d, string key, bool fallback)
    {
        var v = GetOptionValue(d, key);
        return v is null ? fallback : v is bool b ? b : string.Equals(Convert.ToString(v, CultureInfo.InvariantCulture), "true", StringComparison.Ordinal);
    }

    internal static string GetOptionString(IReadOnlyDictionary<string, object?> d, string key, string fallback)
        => Convert.ToString(GetOptionValue(d, key), CultureInfo.InvariantCulture) ?? fallback;

    /// <summary>
    /// A missing key and an empty string both resolve to the fallback; whitespace-only text is kept
    /// as is.
    /// </summary>
    internal static string GetNonEmptyOptionString(IReadOnlyDictionary<string, object?> d, string key, string fallback)
    {
        var raw = GetOptionString(d, key, "");
        return string.IsNullOrEmpty(raw) ? fallback : raw;
    }

    /// <summary>
    /// Numeric boxes are converted directly. Anything else is read as invariant text and only its
    /// leading numeric prefix is parsed, for example "12.5lots" gives 12.5, "  -3e2x" gives -300
    /// and "abc" gives NaN. NaN is the "no value" signal that callers test for.
    /// </summary>
    internal static double ParseLeadingDouble(object? value)
    {
        if (value is null) return double.NaN;
        if (value is double d) return d;
        if (value is float f) return f;
        if (value is decimal dec) return (double)dec;
        if (value is int i) return i;
        if (value is long l) return l;

        var text = Convert.ToString(value, CultureInfo.InvariantCulture)?.TrimStart() ?? "";
        // The infinity spellings are checked before the regex because the numeric pattern below
        // cannot match them.
        if (text.StartsWith("Infinity", StringComparison.Ordinal)) return double.PositiveInfinity;
        if (text.StartsWith("+Infinity", StringComparison.Ordinal)) return double.PositiveInfinity;
        if (text.StartsWith("-Infinity", StringComparison.Ordinal)) return double.NegativeInfinity;

        // The prefix may be "5.", ".5" or "5", each with an optional exponent; a bare sign or "."
        // fails the match and yields NaN.
        var m = Regex.Match(text, @"^[+-]?(?:(?:\d+\.\d*|\.\d+|\d+)(?:[eE][+-]?\d+)?)");
        return m.Success && double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : double.NaN;
    }

    /// <summary>
    /// Null means no usable integer. "0x1F" gives 31, "-0x10" gives -16 and "42px" gives 42; text
    /// with no leading digits gives null.
    /// </summary>
    internal static long? ParseLeadingInt64(object? value)
    {
        if (value is null) return null;
        if (value is int iv) return iv;
        if (value is long lv) return lv;

        var text = Convert.ToString(value, CultureInfo.InvariantCulture)?.TrimStart() ?? "";
        // Hex is tried first because the decimal pattern would otherwise stop at the leading "0"
        // of "0x...". A "0x" with no hex digits falls through and parses as 0.
        var hex = Regex.Match(text, @"^([+-]?)0[xX]([0-9a-fA-F]+)");
        if (hex.Success)
        {
            // The sign is captured separately because NumberStyles.HexNumber does not accept a
            // leading sign, so the digits are parsed unsigned and then multiplied.
            var sign = hex.Groups[1].Value == "-" ? -1L : 1L;
            return long.TryParse(hex.Groups[2].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var parsedHex)
                ? sign * parsedHex
                : null;
        }

        var integer = Regex.Match(text, @"^[+-]?\d+");
        return integer.Success && long.TryParse(integer.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Zero and values outside the int range both map to the fallback. For example 3000000000 or
    /// "0" gives the fallback, while "15abc" gives 15.
    /// </summary>
    internal static int GetNonZeroIntOption(IReadOnlyDictionary<string, object?> d, string key, int fallback)
    {
        var v = ParseLeadingInt64(GetOptionValue(d, key));
        return v is >= int.MinValue and <= int.MaxValue and not 0 ? (int)v.Value : fallback;
    }

    internal static double GetNonZeroDoubleOption(IReadOnlyDictionary<string, object?> d, string key, double fallback)
    {
        var v = ParseLeadingDouble(GetOptionValue(d, key));
        // NaN (missing or unparsable), either infinity and exact zero all count as "not set" here.
        return double.IsNaN(v) || double.IsInfinity(v) || v == 0d ? fallback : v;
    }

    internal static double GetIntegerOptionAsDouble(IReadOnlyDictionary<string, object?> d, string key)
    {
        var raw = GetOptionValue(d, key);
        // Only the leading integer part counts, so "7.9" becomes 7.0, and a missing or non-numeric
        // value becomes NaN.
        return raw is null ? double.NaN : ParseLeadingInt64(raw) ?? double.NaN;
    }

    /// <summary>
    /// Strings are matched case-insensitively against "true" and "false" using the value's own
    /// ToString. Any other text, such as "yes" or "1", keeps the fallback instead of being read as
    /// false.
    /// </summary>
    internal static bool GetBoolOption(IReadOnlyDictionary<string, object?> d, string key, bool fallback)
    {
        if (!d.TryGetValue(key, out var v) || v is null) return fallback;
        if (v is bool b) return b;
        var s = v.ToString();
        if (string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(s, "false", StringComparison.OrdinalIgnoreCase)) return false;
        return fallback;
    }

    /// <summary>
    /// This is the same decision as GetBoolOption, except that non-bool values are turned into text
    /// with the invariant culture before the comparison.
    /// </summary>
    internal static bool GetInvariantBoolOption(IReadOnlyDictionary<string, object?> d, string key, bool fallback)
    {
        if (!d.TryGetValue(key, out var v) || v is null) return fallback;
        if (v is bool bl) return bl;
        var s = Convert.ToString(v, CultureInfo.InvariantCulture);
        if (string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(s, "false", StringComparison.OrdinalIgnoreCase)) return false;
        return fallback;
    }

    /// <summary>
    /// Injects the GARRADEX MM Suite into <paramref name="source"/>,
    /// placing the runtime after static input declarations and applying the runtime hooks.
    /// </summary>
    public EnhancementResult MmDoInject(
        string source,
        string target,
        IReadOnlyDictionary<string, object?> options)
    {
        var changes = new List<EnhancementChange>();
        // All later regexes and index arithmetic work on text with "\n" line endings only. The
        // final "unchanged" test compares against the same normalization of the input.
        var working = Normalize(source);

        // Ensure required MQL5 includes are present
        const string markerRaw = "// GARRADEX_MM_SUITE_INJECTED";
        // The include is added only when no line already includes Trade\Trade.mqh. It goes after
        // the last #include, else after the last #property, else at the very top.
        if (!Regex.IsMatch(working, @"^\s*#include\s*<Trade\\Trade\.mqh>", RegexOptions.Multiline | RegexOptions.CultureInvariant))
        {
            var tradeInclude = "#include <Trade\\Trade.mqh>" + Environment.NewLine;
            var includeMatches = Regex.Matches(working, @"^#include[^\r\n]*[\r]?\n", RegexOptions.Multiline | RegexOptions.CultureInvariant);
            if (includeMatches.Count > 0)
            {
                var lastInclude = includeMatches[^1];
                working = working.Insert(lastInclude.Index + lastInclude.Length, tradeInclude);
            }
            else
            {
                var propertyMatches = Regex.Matches(working, @"^#property[^\r\n]*[\r]?\n", RegexOptions.Multiline | RegexOptions.CultureInvariant);
                if (propertyMatches.Count > 0)
                {
                    var lastProperty = propertyMatches[^1];
                    working = working.Insert(lastProperty.Index + lastProperty.Length, tradeInclude);
                }
                else
                {
                    working = tradeInclude + working;
                }
            }

            changes.Add(new EnhancementChange("added", "#include <Trade\\Trade.mqh> added for CTrade-based GARRADEX helpers."));
        }

        // Either marker means an earlier run injected code. That code is removed first so
        // re-running the injector does not stack a second copy.
        if (working.Contains(markerRaw, StringComparison.Ordinal) || working.Contains("//| BEGIN GARRADEX ENHANCEMENT RUNTIME", StringComparison.Ordinal))
        {
            working = RemoveExistingMmInjection(working, string.Equals(target, "single", StringComparison.OrdinalIgnoreCase));
            // This also drops the two-line martingale direction hook, a comment line followed by
            // its assignment, wherever it was placed inline.
            working = Regex.Replace(working,
                @"^\s*// g_garradex_mm_mart_direction_hook:.*\r?\n\s*g_garradex_mm_mart_last_dir\s*=.*\r?\n?",
                string.Empty,
                RegexOptions.Multiline | RegexOptions.CultureInvariant);
            changes.Add(new EnhancementChange("patched", "Previous GARRADEX MM/enhancement injection and inline hooks were reverted before re-injection."));
        }

        // The block is built before placement because the anchor search below differs by target
        // while the block content depends only on the options and the portfolio flag.
        var block = MmBuildMql5Block(options, string.Equals(target, "portfolio", StringComparison.OrdinalIgnoreCase));

        // Inject after static input block (prefer before "A unique number of the expert's orders.")
        if (string.Equals(target, "portfolio", StringComparison.OrdinalIgnoreCase))
        {
            // For the portfolio target, the block goes right after the traders array declaration.
            // If that is absent it goes after the Base_Magic_Number input line, and failing both
            // it is prepended to the file.
            var classDecl = Regex.Match(working,
                @"^ActionTrade\s*\*\s*g_traders\s*\[[^\r\n]*\]\s*;\s*$",
                RegexOptions.Multiline | RegexOptions.CultureInvariant);
            if (!classDecl.Success)
            {
                classDecl = Regex.Match(working,
                    @"^static input int\s+Base_Magic_Number\s*=.*$",
                    RegexOptions.Multiline | RegexOptions.CultureInvariant);
            }
            if (classDecl.Success)
            {
                var insertAt = classDecl.Index + classDecl.Length;
                // The leading newline is needed because the matched line ends before its line
                // break.
                working = working.Insert(insertAt, "\n" + block);
            }
            else
            {
                working = block + "\n" + working;
            }
        }
        else
        {
            var marker = Regex.Match(working, @"^static input int\s+Magic_Number\s*=", RegexOptions.Multiline | RegexOptions.CultureInvariant);
            // For the single target, placement before the magic-number comment wins over the
            // Magic_Number input line, so the block sits above both the comment and the input it
            // describes.
            var magicCommentAt = working.IndexOf("// A unique number of the expert's orders.", StringComparison.Ordinal);
            if (magicCommentAt >= 0)
            {
                working = working.Insert(magicCommentAt, block + "\n");
            }
            else if (marker.Success)
            {
                working = working.Insert(marker.Index, block);
            }
            else
            {
                // Fallback: prepend above everything
                working = block + "\n" + working;
            }
        }

        const string includeTrade = "#include <Trade\\Trade.mqh>";
        // The inserted block is located again because earlier insertions shift positions. The
        // begin-runtime marker is a fallback when the exact block text cannot be found.
        var injectedAt = working.IndexOf(block, StringComparison.Ordinal);
        if (injectedAt < 0)
        {
            injectedAt = working.IndexOf("//| BEGIN GARRADEX ENHANCEMENT RUNTIME", StringComparison.Ordinal);
        }

        var includeAt = working.IndexOf(includeTrade, StringComparison.Ordinal);
        // When the Trade include ended up below the injected block, for example when the block was
        // prepended, the include is moved to the top so that CTrade is declared before the block's
        // code uses it.
        if (injectedAt >= 0 && includeAt > injectedAt)
        {
            int tradeLen = includeTrade.Length;
            // Up to one trailing "\r" and one "\n" are removed together with the include, so
            // moving it leaves no blank line behind.
            if (includeAt + tradeLen < working.Length && working[includeAt + tradeLen] == '\r')
            {
                tradeLen++;
            }
            if (includeAt + tradeLen < working.Length && working[includeAt + tradeLen] == '\n')
            {
                tradeLen++;
            }

            working = working.Remove(includeAt, tradeLen);
            working = includeTrade + "\n" + working;
            changes.Add(new EnhancementChange("patched", "#include <Trade\\Trade.mqh> lifted above the injected suite so CTrade is declared before use."));
        }

        changes.Add(new EnhancementChange("added", $"GARRADEX Professional MM Suite injected for target '{target}'."));

        // Apply human runtime hooks into the generated source
        if (string.Equals(target, "single", StringComparison.OrdinalIgnoreCase))
        {
            working = ApplySingleRuntimeHooks(working, options);
        }

        // Each of these patchers takes and returns the whole text, and they run in this order
        // after placement. The single-only hooks run first and the portfolio-only HUD patch runs
        // last.
        working = PatchMartingaleEntryDirection(working, options);
        working = FixIndicatorMethodNameCollisions(working);
        if (string.Equals(target, "portfolio", StringComparison.OrdinalIgnoreCase))
        {
            working = PatchHUDDisable(working);
        }

        // Inject EA branding copyright and version metadata into the generated MQL5 properties
        {
            var rawCopyright = options.TryGetValue("mm-eaCopyright", out var cp) && cp is not null
                ? Convert.ToString(cp, CultureInfo.InvariantCulture)?.Trim()
                : null;
            var copyright = string.IsNullOrEmpty(rawCopyright) ? "GARRADEX SELNOTO Pro MQL5 EA Enhancer and Portfolio Builder" : rawCopyright;
            var escapedCopyright = EscapeMqlString(copyright);
            var copyrightRegex = new Regex(@"#property\s+copyright\s+""[^""]*""", RegexOptions.CultureInvariant);
            working = copyrightRegex.IsMatch(working)
                ? copyrightRegex.Replace(working, $@"#property copyright ""{escapedCopyright}""", 1)
                : Regex.Replace(working, @"(#property\s+\w+[^\r\n]*\r?\n)", $"$1#property copyright \"{escapedCopyright}\"\n", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

            if (options.TryGetValue("mm-eaVersion", out var vr) && vr is not null)
            {
                var rawVersion = Convert.ToString(vr, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
                if (!string.IsNullOrEmpty(rawVersion))
                {
                    // The version keeps at most two minor digits, padded on the right. "1.5"
                    // becomes "1.50", "2" becomes "2.00", "3.07" stays "3.07", and anything that
                    // does not match, such as "v1.2", becomes "1.00".
                    var versionMatch = Regex.Match(rawVersion, @"^(\d+)(?:\.(\d{1,2}))?$", RegexOptions.CultureInvariant);
                    var majorVal = versionMatch.Success ? versionMatch.Groups[1].Value : "1";
                    var minorVal = versionMatch.Success
                        ? (versionMatch.Groups[2].Success ? versionMatch.Groups[2].Value.PadRight(2, '0').Substring(0, 2) : "00")
                        : "00";
                    var combinedVersion = $"{majorVal}.{minorVal}";

                    var versionRegex = new Regex(@"#property\s+version\s+""[^""]*""", RegexOptions.CultureInvariant);
                    working = versionRegex.IsMatch(working)
                        ? versionRegex.Replace(working, $@"#property version   ""{combinedVersion}""", 1)
                        : Regex.Replace(working, @"(#property\s+copyright\s+""[^""]*""\r?\n)", $"$1#property version   \"{combinedVersion}\"\n", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
                }
            }
        }

        // Patch MGE standalone building blocks
        if (B(options, "enh_GlobalNBars", false))
        {
            // A missing count defaults to 20, and a count of 0 is also treated as 20.
            var nbarsVal = options.TryGetValue("enh_GlobalNBars_Count", out var nb) ? Convert.ToInt32(nb, CultureInfo.InvariantCulture) : 20;
            if (nbarsVal == 0) nbarsVal = 20;
            working = PatchGlobalNBarsExit(working, nbarsVal);
        }

        if (B(options, "enh_GlobalRegime", false))
        {
            var emptyParams = new Dictionary<string, double>();
            working = PatchGlobalRegimeClassifier(working, emptyParams);
        }

        if (B(options, "enh_GlobalExits", false))
        {
            // Missing values default to an SL of 15000 and a TP and BE of 0.
            var slVal = options.TryGetValue("enh_GlobalExits_SL", out var sl) ? Convert.ToInt32(sl, CultureInfo.InvariantCulture) : 15000;
            var tpVal = options.TryGetValue("enh_GlobalExits_TP", out var tp) ? Convert.ToInt32(tp, CultureInfo.InvariantCulture) : 0;
            var beVal = options.TryGetValue("enh_GlobalExits_BE", out var be) ? Convert.ToInt32(be, CultureInfo.InvariantCulture) : 0;
            working = PatchGlobalExits(working, slVal, tpVal, beVal);
        }

        // ── GARRADEX Portfolio Dashboard ────────────────────────────────────────
        // Wired only for the single-EA target.
        if (string.Equals(target, "single", StringComparison.OrdinalIgnoreCase)
            && B(options, "enh_Dashboard", false))
        {
            var dashSettings = _dashboard.ReadDashSettings("mm", options);
            if (dashSettings.Enabled)
            {
                // Use the embedded EA `strategy.StrategyName = "..."` literal as the
                // dashboard's strategy label for the single-EA path.
                var m = Regex.Match(working, @"strategy\.StrategyName\s*=\s*""([^""]*)""", RegexOptions.CultureInvariant);
                // With no StrategyName literal, Groups[1].Value is empty. In that case the
                // dashboard's configured name is used, or "Strategy" when that is blank too.
                var stratLabel = m.Groups[1].Value;
                if (string.IsNullOrWhiteSpace(stratLabel))
                {
                    stratLabel = string.IsNullOrWhiteSpace(dashSettings.Name) ? "Strategy" : dashSettings.Name;
                }

                working = _dashboard.DashInject(
                    working,
                    dashSettings,
                    _dashboard.LoadEmbeddedMqhSource(),
                    "single",
                    new[] { stratLabel });
                changes.Add(new EnhancementChange("added", "GARRADEX Portfolio Dashboard injected into the single-EA path."));
            }
            else
            {
                changes.Add(new EnhancementChange("info", "GARRADEX Portfolio Dashboard disabled for the single-EA path."));
            }
        }

        // Post-process: enforce broker-safe MQL5 order filling modes and volume caps
        var patchedSource = Mql5TradeSafetyPatcher.Patch(working);
        // A change is reported only when the safety patch altered the text.
        if (!string.Equals(patchedSource, working, StringComparison.Ordinal))
        {
            working = patchedSource;
            changes.Add(new EnhancementChange("patched", "Broker-capability-aware MQL5 filling-mode and volume safety applied."));
        }

        // ChangedOverride is false when the result equals the normalized input and null otherwise,
        // leaving the change decision to EnhancementResult.
        var unchanged = string.Equals(working, Normalize(source), StringComparison.Ordinal);
        return new EnhancementResult(
            working,
            changes,
            ChangedOverride: unchanged ? false : null);
    }

    // ── Small utilities ──────────────────────────────────────────────────────

    private static string Normalize(string source) =>
        source.Replace("\r\n", "\n").Replace("\r", "\n");

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes are
    /// not doubled again. For example a"b\c becomes a\"b\\c. Line breaks become spaces to keep the
    /// literal on one line.
    /// </summary>
    internal static string EscapeMqlString(string value) =>
        (value ?? string.Empty)
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal);
}

internal static class Mql5FunctionScanner
{
    /// <summary>
    /// This counts definitions that start at brace depth zero, matching "returnType name(params) {"
    /// with the parameter list on a single line. Declarations ending in ";" are not counted, and
    /// neither are definitions nested inside a class or function body.
    /// </summary>
    public static int CountGlobalFunction(string source, string returnType, string name)
    {
        // Masking first keeps braces or look-alike signatures inside comments and strings from
        // affecting either the match or the depth count.
        var masked = MaskCommentsAndLiterals(source);
        var pattern = $@"(?m)^\s*{Regex.Escape(returnType)}\s+{Regex.Escape(name)}\s*\([^;\r\n{{]*\)\s*\{{";
        var matches = Regex.Matches(masked, pattern, RegexOptions.CultureInvariant);
        var count = 0;
        foreach (Match match in matches)
        {
            // Depth is recomputed by scanning from the start of the text for every match. This is
            // quadratic in the worst case but needs no shared state between matches.
            var depth = 0;
            for (var i = 0; i < match.Index; i++)
            {
                if (masked[i] == '{')
                {
                    depth++;
                }
                else if (masked[i] == '}')
                {
                    depth--;
                }
            }
            if (depth == 0)
            {
                count++;
            }
        }
        return count;
    }

    public static string MaskCommentsAndLiterals(string source)
    {
        var chars = source.ToCharArray();
        var inLine = false;
        var inBlock = false;
        var inString = false;
        var inChar = false;
        var escape = false;

        for (var i = 0; i < chars.Length; i++)
        {
            // A line comment ends at the newline, which is left in place so line-anchored regexes
            // still see the same line boundaries.
            if (inLine)
            {
                if (chars[i] == '\n')
                {
                    inLine = false;
                }
                else
                {
                    chars[i] = ' ';
                }
                continue;
            }

            if (inBlock)
            {
                if (chars[i] == '*' && i + 1 < chars.Length && chars[i + 1] == '/')
                {
                    chars[i] = chars[i + 1] = ' ';
                    i++;
                    inBlock = false;
                }
                else if (chars[i] != '\n')
                {
                    chars[i] = ' ';
                }
                continue;
            }

            if (inString)
            {
                // An escaped character, such as \" inside a string, is blanked and does not end
                // the literal.
                if (escape)
                {
                    escape = false;
                    chars[i] = ' ';
                }
                else if (chars[i] == '\\')
                {
                    escape = true;
                    chars[i] = ' ';
                }
                else if (chars[i] == '"')
                {
                    inString = false;
                }
                else
                {
                    chars[i] = ' ';
                }
                continue;
            }

            if (inChar)
            {
                if (escape)
                {
                    escape = false;
                    chars[i] = ' ';
                }
                else if (chars[i] == '\\')
                {
                    escape = true;
                    chars[i] = ' ';
                }
                else if (chars[i] == '\'')
                {
                    inChar = false;
                }
                else
                {
                    chars[i] = ' ';
                }
                continue;
            }

            // Comment openers are only recognized outside literals, because the literal states
            // above are handled first and skip this code.
            if (chars[i] == '/' && i + 1 < chars.Length && chars[i + 1] == '/')
            {
                chars[i] = chars[i + 1] = ' ';
                i++;
                inLine = true;
            }
            else if (chars[i] == '/' && i + 1 < chars.Length && chars[i + 1] == '*')
            {
                chars[i] = chars[i + 1] = ' ';
                i++;
                inBlock = true;
            }
            else if (chars[i] == '"')
            {
                inString = true;
            }
            else if (chars[i] == '\'')
            {
                inChar = true;
            }
        }

        return new string(chars);
    }
}

/// <summary>
/// The patch is idempotent through two markers: the volume guard is added only when its marker is
/// absent, and the selector function is emitted only when the file marker is absent.
/// </summary>
public static class Mql5TradeSafetyPatcher
{
    private const string Marker = "// GARRADEX_MQL5_TRADE_SAFETY_PATCH v1";
    private const string VolumeGuardMarker = "// GARRADEX_MQL5_TRADE_VOLUME_GUARD v1";

    /// <summary>
    /// Replaces fixed ORDER_FILLING_FOK/IOC assignments with a broker-capability-
    /// aware selector and inserts it once near the top of the file.
    /// </summary>
    public static string Patch(string source)
    {
        // Null or empty input is returned untouched without running any rewrite.
        if (string.IsNullOrEmpty(source))
        {
            return source;
        }

        // Fix method-vs-global name collisions emitted across the engine's
        // shared strategy libraries before the filling-mode/volume normalization.
        source = MoneyManagementInjector.FixIndicatorMethodNameCollisions(source);

        // Rewrites work on "\n"-only text, so the inserted snippets and the include regex below
        // assume single-character line breaks.
        var normalized = source.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\r", "\n", StringComparison.Ordinal);
        // The marker is checked before any rewrite so the decision to emit the selector reflects
        // the input, not the patched text.
        var hadMarker = normalized.Contains(Marker, StringComparison.Ordinal);
        var patched = normalized;

        // This is an exact string replacement, so only this precise spacing of the assignment is
        // rewritten.
        patched = patched.Replace(
            "orderFillingType = ORDER_FILLING_FOK;",
            "orderFillingType = GARRADEX_SelectFillingMode(_Symbol);",
            StringComparison.Ordinal);
        patched = Regex.Replace(
            patched,
            @"request\.type_filling\s*=\s*ORDER_FILLING_(?:IOC|FOK)\s*;",
            "request.type_filling = GARRADEX_SelectFillingMode(request.symbol);",
            RegexOptions.CultureInvariant);
        // Volume assignments are routed through the lots normalizer only when that name already
        // occurs in the text, so the new call refers to an identifier present in the source.
        if (patched.Contains("ENH_Grid_NormalizeLots", StringComparison.Ordinal))
        {
            patched = Regex.Replace(
                patched,
                @"request\.volume\s*=\s*lots\s*;",
                "request.volume = ENH_Grid_NormalizeLots(lots);",
                RegexOptions.CultureInvariant);
        }
        // The guard is inserted at most once, right after the opening brace of CheckOrder. SL/TP
        // modifications pass through, invalid or non-positive volumes are rejected, and an
        // opposite-side request against the selected position is capped to that position's volume.
        if (patched.Contains("bool ActionTrade::CheckOrder(MqlTradeRequest &request)", StringComparison.Ordinal)
            && !patched.Contains(VolumeGuardMarker, StringComparison.Ordinal))
        {
            var checkOrderStart = new Regex(
                @"(bool\s+ActionTrade::CheckOrder\s*\(MqlTradeRequest\s*&request\)\s*\{\s*)",
                RegexOptions.CultureInvariant);
            patched = checkOrderStart.Replace(
                patched,
                "$1// GARRADEX_MQL5_TRADE_VOLUME_GUARD v1\n" +
                "   // SL/TP requests have no market volume; do not validate them as deals.\n" +
                "   if(request.action==TRADE_ACTION_SLTP) return true;\n" +
                "   if(!MathIsValidNumber(request.volume) || request.volume<=0.0) return false;\n" +
                "   // On a reverse request, cap the close volume to the owned position.\n" +
                "   if(request.position>0 && PositionSelectByTicket(request.position))\n" +
                "     {\n" +
                "      long __garradex_position_type=PositionGetInteger(POSITION_TYPE);\n" +
                "      bool __garradex_opposite=((__garradex_position_type==POSITION_TYPE_BUY && request.type==ORDER_TYPE_SELL) || (__garradex_position_type==POSITION_TYPE_SELL && request.type==ORDER_TYPE_BUY));\n" +
                "      if(__garradex_opposite) request.volume=MathMin(request.volume,PositionGetDouble(POSITION_VOLUME));\n" +
                "     }\n" +
                "   if(!MathIsValidNumber(request.volume) || request.volume<=0.0) return false;\n",
                1);
        }
        // This flag is true for any of the rewrites above, including the lots and CheckOrder
        // changes, not only the filling-mode ones.
        var changedByFillingMode = !string.Equals(patched, normalized, StringComparison.Ordinal);
        // The selector function is emitted only when a rewrite happened and the marker is absent,
        // so running Patch twice never declares GARRADEX_SelectFillingMode twice.
        var needsNormalizeLots = !hadMarker && changedByFillingMode;
        if (needsNormalizeLots)
        {
            // The selector is placed after the last #include so it appears before any code that
            // calls it. With no include it is prepended to the whole file.
            var includes = Regex.Matches(
                patched,
                @"^#include[^\n]*\n",
                RegexOptions.Multiline | RegexOptions.CultureInvariant);
            if (includes.Count > 0)
            {
                var lastInclude = includes[^1];
                patched = patched.Insert(
                    lastInclude.Index + lastInclude.Length,
                    Marker + "\n" +
                    "// Select a filling mode supported by the active symbol. Market-execution\n" +
                    "// symbols cannot use ORDER_FILLING_RETURN; pending orders retain RETURN.\n" +
                    "ENUM_ORDER_TYPE_FILLING GARRADEX_SelectFillingMode(const string symbol)\n" +
                    "{\n" +
                    "   long allowed = (long)SymbolInfoInteger(symbol, SYMBOL_FILLING_MODE);\n" +
                    "   long execution = (long)SymbolInfoInteger(symbol, SYMBOL_TRADE_EXEMODE);\n" +
                    "   if((allowed & SYMBOL_FILLING_FOK) != 0) return ORDER_FILLING_FOK;\n" +
                    "   if((allowed & SYMBOL_FILLING_IOC) != 0) return ORDER_FILLING_IOC;\n" +
                    "   if(execution != SYMBOL_TRADE_EXECUTION_MARKET) return ORDER_FILLING_RETURN;\n" +
                    "   return ORDER_FILLING_FOK;\n" +
                    "}\n" +
                    "\n");
            }
            else
            {
                patched = Marker + "\n" +
                    "// Select a filling mode supported by the active symbol. Market-execution\n" +
                    "// symbols cannot use ORDER_FILLING_RETURN; pending orders retain RETURN.\n" +
                    "ENUM_ORDER_TYPE_FILLING GARRADEX_SelectFillingMode(const string symbol)\n" +
                    "{\n" +
                    "   long allowed = (long)SymbolInfoInteger(symbol, SYMBOL_FILLING_MODE);\n" +
                    "   long execution = (long)SymbolInfoInteger(symbol, SYMBOL_TRADE_EXEMODE);\n" +
                    "   if((allowed & SYMBOL_FILLING_FOK) != 0) return ORDER_FILLING_FOK;\n" +
                    "   if((allowed & SYMBOL_FILLING_IOC) != 0) return ORDER_FILLING_IOC;\n" +
                    "   if(execution != SYMBOL_TRADE_EXECUTION_MARKET) return ORDER_FILLING_RETURN;\n" +
                    "   return ORDER_FILLING_FOK;\n" +
                    "}\n" +
                    "\n" + patched;
            }
        }

        var changed = changedByFillingMode || needsNormalizeLots;
        // When nothing changed, the original line endings are kept. The returned text still
        // carries the name-collision fix applied at the start.
        return changed ? patched : source;
    }
}

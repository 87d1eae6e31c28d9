/*
 * Maps configured logical symbols onto names from a broker's available list. Resolve normalizes
 * the settings, cleans the available list, may append the chart symbol, then runs ResolveOne on
 * each logical symbol in order and drops or flags repeated resolved names. ResolveOne tries an
 * exact match, then a NormalizeKey match, then the best anchored prefix/suffix variant, and
 * otherwise returns an unresolved result with a reason.
 */
namespace AlraRen.Engine.EaEnhancement;

public static class MultiSymbolResolver
{
    public static IReadOnlyList<SymbolResolution> Resolve(
        MultiSymbolSettings settings,
        IEnumerable<string> availableSymbols,
        string? chartSymbol = null)
    {
        var normalized = MultiSymbolSettingsNormalizer.Normalize(settings);
        // Blank entries are dropped, and case-insensitive duplicates keep their first spelling, so
        // each broker name is matched once.
        var available = availableSymbols
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var logicalSymbols = normalized.LogicalSymbols.ToList();
        // The chart symbol is appended only when it is missing under a case-insensitive compare,
        // so it goes last and never doubles a configured entry.
        if (normalized.AutoAddChartSymbol &&
            !string.IsNullOrWhiteSpace(chartSymbol) &&
            !logicalSymbols.Contains(chartSymbol.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            logicalSymbols.Add(chartSymbol.Trim());
        }

        var results = new List<SymbolResolution>(logicalSymbols.Count);
        var seenResolved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var logical in logicalSymbols)
        {
            var resolution = ResolveOne(logical, normalized, available);

            // Duplicates are judged on the resolved name, case-insensitively; with resolution off
            // that is the logical name. Unresolved results skip this check and are always kept.
            if (resolution.IsResolved && !seenResolved.Add(resolution.ResolvedSymbol!))
            {
                if (!normalized.Deduplicate)
                {
                    results.Add(resolution with
                    {
                        Reason = "Resolved symbol is duplicated; retained because dedupe is disabled."
                    });
                }

                continue;
            }

            results.Add(resolution);
        }

        return results;
    }

    public static SymbolResolution ResolveOne(
        string logicalSymbol,
        NormalizedMultiSymbolSettings settings,
        IReadOnlyList<string> availableSymbols)
    {
        var logical = (logicalSymbol ?? string.Empty).Trim();
        if (logical.Length == 0)
            return new SymbolResolution(logical, null, false, "Logical symbol is empty.");

        // This runs before the EnableResolution check, so conversion symbols are refused even in
        // pass-through mode.
        if (IsAccountConversionSymbol(logical))
            return new SymbolResolution(logical, null, false, "Account-currency conversion symbol is not a trading registry symbol.");

        // With resolution off, the trimmed logical name counts as resolved without checking that
        // it exists in the available list.
        if (!settings.EnableResolution)
            return new SymbolResolution(logical, logical, true, null);

        var exact = availableSymbols.FirstOrDefault(x => string.Equals(x, logical, StringComparison.Ordinal));
        if (exact is not null)
            return new SymbolResolution(logical, exact, true, null);

        var normalizedLogical = NormalizeKey(logical);
        var normalizedMatch = availableSymbols.FirstOrDefault(x => NormalizeKey(x) == normalizedLogical);
        if (normalizedMatch is not null)
            return new SymbolResolution(logical, normalizedMatch, true, null);

        // The lowest score wins, and ties go by case-insensitive name. Example: for "EURUSD",
        // "EURUSDM" scores 111 and "MEURUSD" scores 109, so "MEURUSD" is picked.
        var brokerVariant = availableSymbols
            .Where(x => IsAnchoredBrokerVariant(normalizedLogical, NormalizeKey(x), settings.MaxBrokerExtraChars))
            .OrderBy(x => BrokerVariantScore(normalizedLogical, NormalizeKey(x)))
            .ThenBy(x => x, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

        if (brokerVariant is not null)
            return new SymbolResolution(logical, brokerVariant, true, null);

        return new SymbolResolution(
            logical,
            null,
            false,
            "No exact, normalized, or bounded broker prefix/suffix match was found.");
    }

    public static bool IsAccountConversionSymbol(string symbol)
    {
        var key = NormalizeKey(symbol);
        if (key.Length < 6)
            return false;

        return key.StartsWith("USDUSC", StringComparison.Ordinal) ||
               key.StartsWith("EURUSC", StringComparison.Ordinal) ||
               key.StartsWith("GBPUSC", StringComparison.Ordinal) ||
               key.StartsWith("JPYUSC", StringComparison.Ordinal);
    }

    public static string NormalizeKey(string value)
    {
        // Keeps only letters and digits, upper-cased invariantly, and null gives an empty key:
        // "eur/usd.pro" becomes "EURUSDPRO".
        return new string((value ?? string.Empty)
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
    }

    private static int BrokerVariantScore(string logical, string candidate)
    {
        // Ten points per extra character outweigh the -5 to +1 anchor adjustments, so fewer extra
        // characters always win. At equal length, a suffix-anchored candidate beats a
        // prefix-anchored one.
        var extra = Math.Max(0, candidate.Length - logical.Length);
        var suffix = candidate.EndsWith(logical, StringComparison.Ordinal);
        var prefix = candidate.StartsWith(logical, StringComparison.Ordinal);
        var score = 100 + extra * 10;
        if (prefix) score += 1;
        if (suffix) score -= 1;
        if (prefix && suffix) score -= 5;
        return score;
    }

    private static bool IsAnchoredBrokerVariant(string logical, string candidate, int maxExtra)
    {
        // A candidate must be strictly longer than the logical key and within maxExtra extra
        // characters, so a MaxBrokerExtraChars of 0 turns this tier off.
        if (logical.Length == 0 || candidate.Length <= logical.Length)
            return false;

        var extra = candidate.Length - logical.Length;
        if (extra > maxExtra)
            return false;

        return candidate.StartsWith(logical, StringComparison.Ordinal) ||
               candidate.EndsWith(logical, StringComparison.Ordinal);
    }
}

/*
 * Prepares MQL5 source files for conversion by a HedgingConversionEngine and runs that conversion
 * in batches. Single files or ZIP archives become normalized HedgeBatchItem records that are
 * flagged when already hedged. HbRenderList then sets output names and magic numbers, and Step
 * converts each item with options built by HbCollectOpts. Records are never mutated: each stage
 * returns copies made with `with`. Callers are expected to ingest, render and then step through
 * the items.
 */
using System.Buffers;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace AlraRen.Engine.EaEnhancement;

/// <summary>
/// Status takes the values "pending", "skipped", "ok" and "err" in this class. AssignedMagic stays
/// 0 unless HbRenderList assigns a base-plus-index value.
/// </summary>
public sealed record HedgeBatchItem(
    int Id,
    string Name,
    string RawContent,
    string Status,
    string OutputName,
    string OutputContent,
    IReadOnlyList<EnhancementChange> Changes,
    string? Error,
    bool AlreadyHedged,
    int AssignedMagic = 0);

public sealed class HedgeBasketService
{
    private readonly HedgingConversionEngine _hedging;

    /// <summary>
    /// When no engine is supplied, a default HedgingConversionEngine is created.
    /// </summary>
    public HedgeBasketService(HedgingConversionEngine? hedging = null)
    {
        _hedging = hedging ?? new HedgingConversionEngine();
    }

    public (string Name, string Content, bool AlreadyHedged)? HHandleFile(string name, string content)
    {
        // Only names ending in ".mq5", in any letter case, are accepted; any other name yields
        // null rather than an exception.
        if (!Regex.IsMatch(name, @"\.mq5$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return null;

        var normalized = _hedging.NormalizeSourceText(content);
        var alreadyHedged = _hedging.IsAlreadyHedged(normalized);
        return (name, normalized, alreadyHedged);
    }

    public IReadOnlyList<(string Level, string Msg, string Description)> HAnalyzeFile(string code)
    {
        var issues = new List<(string Level, string Msg, string Description)>();
        // Each check below runs on its own, so a single file can collect several entries of
        // different levels.
        if (_hedging.IsAlreadyHedged(code)) issues.Add(("danger", "Already hedged", "HEDGING ACCOUNT PATCH header found. Conversion is blocked."));
        if (code.Contains("PositionSelect(_Symbol)", StringComparison.Ordinal)) issues.Add(("danger", "PositionSelect(_Symbol) found", "Will be replaced with Magic-filtered loop."));
        // Group 1 captures the digits of the default value, so "static input int Magic_Number =
        // 777" reports "Magic_Number: 777".
        var magicMatch = Regex.Match(code, @"static\s+input\s+int\s+Magic_Number\s*=\s*(\d+)");
        if (magicMatch.Success) issues.Add(("warn", "Magic_Number: " + magicMatch.Groups[1].Value, "Ensure unique per EA instance on same symbol."));
        if (code.Contains("volume==orderLots", StringComparison.Ordinal) || code.Contains("volume == orderLots", StringComparison.Ordinal))
            issues.Add(("warn", "Float equality", "Will be replaced with epsilon-safe MathAbs."));
        if (code.Contains("SetAggregatePosition", StringComparison.Ordinal)) issues.Add(("danger", "SetAggregatePosition (netting-only)", "Will be replaced with hedging-safe version."));
        if (code.Contains("ManageOrderSend", StringComparison.Ordinal)) issues.Add(("info", "ManageOrderSend found", "Will be patched for hedging add/reduce."));
        if (Regex.IsMatch(code, @"\b(long|int)\s+Ticket\s*;")) issues.Add(("info", "Ticket type long/int", "Will be changed to ulong."));
        if (Regex.IsMatch(code, @"double\s+oldProfit\s*=\s*position\.Profit\s*;")) issues.Add(("warn", "DetectPositionClosing reads stale position.Profit", "Will be patched to read realized P&L from trade history."));
        // The "info" fallback means the list is never empty.
        if (issues.Count == 0) issues.Add(("info", "No obvious issues detected", "Patches will be applied where patterns match."));
        return issues;
    }

    public string HReset() => string.Empty;

    /// <summary>
    /// A baseMagic of 0 falls back to 10001. For example, index 2 gives 10003 with base 0 and 20002
    /// with base 20000. The result is null when base magic is off.
    /// </summary>
    public int? HbAssignedMagic(int index, bool useBaseMagic, int baseMagic = 10001)
        => useBaseMagic ? (baseMagic == 0 ? 10001 : baseMagic) + index : null;

    /// <summary>
    /// Only names are filtered here, in their original order; nothing is opened or read.
    /// </summary>
    public IReadOnlyList<string> HbIngestFiles(IEnumerable<string> fileNames)
        => fileNames.Where(x => x.EndsWith(".mq5", StringComparison.OrdinalIgnoreCase) || x.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)).ToArray();

    public HedgeBatchItem HbAddRawFile(int id, string name, string content)
    {
        var normalized = _hedging.NormalizeSourceText(content);
        return new HedgeBatchItem(id, name, normalized, "pending", string.Empty, string.Empty, Array.Empty<EnhancementChange>(), null, _hedging.IsAlreadyHedged(normalized));
    }

    public IReadOnlyList<HedgeBatchItem> HbIngestZip(string zipPath, int startingId = 0)
    {
        var extracted = new List<HedgeBatchItem>();
        var nextId = startingId;

        using var archive = ZipFile.OpenRead(zipPath);
        // Entries with an empty Name are directory entries, so only files ending in .mq5 are kept.
        var mqEntries = archive.Entries
            .Where(e => !string.IsNullOrEmpty(e.Name) && e.Name.EndsWith(".mq5", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        if (mqEntries.Length > 128)
            throw new InvalidDataException($"ZIP contains {mqEntries.Length} EA files; maximum supported is {128}.");

        long totalUncompressed = 0;
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in mqEntries)
        {
            // Each entry's uncompressed Length is checked against 8 MiB before anything is read.
            if (entry.Length > 8L * 1024 * 1024)
                throw new InvalidDataException($"ZIP entry '{entry.FullName}' exceeds the {8L} MiB per-file safety limit.");

            // The checked addition throws OverflowException rather than wrapping. Duplicates count
            // toward the 64 MiB total because they are added before the duplicate test.
            totalUncompressed = checked(totalUncompressed + entry.Length);
            if (totalUncompressed > 64L * 1024 * 1024)
                throw new InvalidDataException($"ZIP EA content exceeds the {64L} MiB aggregate safety limit.");

            // Keep only leaf filenames and skip duplicates.
            var leafName = Path.GetFileName(entry.FullName);
            // The comparison ignores case, so the first "EA.mq5" wins and a later "dir/ea.MQ5" is
            // dropped.
            if (!seenNames.Add(leafName)) continue;

            using var stream = new StreamReader(entry.Open());
            var content = stream.ReadToEnd();
            // The pre-increment numbers items from startingId + 1.
            extracted.Add(HbAddRawFile(++nextId, leafName, content));
        }

        return extracted;
    }

    public string HbComputeOutName(string originalName, string suffix)
    {
        // The greedy first group keeps inner dots. With the suffix "_h", "a.b.mq5" becomes
        // "a.b_h.mq5", and "notes.txt" falls through to "notes.txt_h".
        var match = Regex.Match(originalName, "^(.*)\\.(mq[45])$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success) return originalName + suffix;
        return match.Groups[1].Value + suffix + "." + match.Groups[2].Value;
    }

    /// <summary>
    /// Skipped items keep their original name. Magic numbers follow list position with the same
    /// 10001 fallback as HbAssignedMagic, but the value is 0 rather than null when base magic is
    /// off.
    /// </summary>
    public IReadOnlyList<HedgeBatchItem> HbRenderList(IEnumerable<HedgeBatchItem> items, string suffix, bool useBaseMagic, int baseMagic = 10001)
        => items.Select((x, i) => x with
        {
            OutputName = x.Status == "skipped" ? x.Name : HbComputeOutName(x.Name, suffix),
            AssignedMagic = useBaseMagic ? (baseMagic == 0 ? 10001 : baseMagic) + i : 0
        }).ToArray();

    public bool HbUpdateActionState(IEnumerable<HedgeBatchItem> items)
        => items.Any() && !items.Any(x => x.RawContent is null && x.Status == "pending");

    public EnhancementOptions HbCollectOpts(bool addHeader, bool fixAggregate, bool fixManageOrder, bool fixFloat, bool fixTicketType, bool fixAddReduce, bool fixDetectClosing = true)
        => new()
        {
            AddHeader = addHeader,
            FixAggregate = fixAggregate,
            FixManageOrder = fixManageOrder,
            FixFloat = fixFloat,
            FixTicketType = fixTicketType,
            FixAddReduce = fixAddReduce,
            FixDetectClosing = fixDetectClosing,
        };

    /// <summary>
    /// Step ignores the incoming Status and decides only from AlreadyHedged and the outcome of the
    /// conversion.
    /// </summary>
    public HedgeBatchItem Step(HedgeBatchItem item, EnhancementOptions options)
    {
        if (item.AlreadyHedged)
        {
            // Already-hedged input passes through unchanged under its original name, and the
            // engine is never called.
            return item with
            {
                Status = "skipped",
                OutputContent = item.RawContent,
                OutputName = item.Name,
            };
        }

        try
        {
            var result = _hedging.RunHedgingConversion(item.RawContent, options);
            return item with
            {
                Status = "ok",
                OutputContent = result.Code,
                Changes = result.Changes,
                Error = null,
            };
        }
        catch (Exception ex)
        {
            // On failure only Status and Error change, so OutputContent and Changes keep whatever
            // values the item already had.
            return item with { Status = "err", Error = ex.Message };
        }
    }
}

using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace AlraRen.Engine.EaEnhancement;

/// <summary>
/// Portfolio Merge (multi-EA merger): file ingestion from loose .mq5 files or a ZIP,
/// magic-number / strategy-name analysis, automatic merge-hedge integration, and source
/// normalisation for rendering. Each ingested EA is also auto-hedged via
/// <see cref="HedgingConversionEngine"/>.
///
/// <para><see cref="ExtractStrategyInputs"/> reads an EA's strategy-specific <c>input</c> parameters
/// along with their inline comments into structured <see cref="StrategyInputDescriptor"/> records so
/// <see cref="EmitStrategyInputBlock"/> can re-emit every parameter under a collision-free
/// per-strategy <c>S{n}_</c> name with its original comment intact. Only parameters a given EA
/// actually declares are extracted.</para>
/// </summary>
public sealed class PortfolioMergeService
{
    private const int MaxMq5FilesInZip = 128;
    private const long MaxMq5EntrySizeBytes = 8L * 1024 * 1024;
    private const long MaxZipTotalBytes = 64L * 1024 * 1024;
    private const long MaxSingleEaCharacters = 8L * 1024 * 1024;

    private readonly HedgingConversionEngine _hedging;

    public PortfolioMergeService(HedgingConversionEngine? hedging = null)
    {
        _hedging = hedging ?? new HedgingConversionEngine();
    }

    /// <summary>
    /// Filters, from user-provided file names (or paths), just the .mq5 files and .zip archives
    /// eligible for portfolio merge.
    /// </summary>
    public IReadOnlyList<string> PIngestFiles(IEnumerable<string> fileNames) =>
        fileNames.Where(x => x.EndsWith(".mq5", StringComparison.OrdinalIgnoreCase)
                          || x.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)).ToArray();

    /// <summary>
    /// Extracts all .mq5 source files out of a .zip archive, returning (fileName, source) pairs.
    /// Hardened against zip-bombs: max 128 EAs, max 8 MiB/file, max 64 MiB total.
    /// </summary>
    public IReadOnlyList<(string Name, string Source)> PIngestZip(string zipPath) =>
        PIngestZip(zipPath, CancellationToken.None);

    public IReadOnlyList<(string Name, string Source)> PIngestZip(string zipPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var files = new List<(string, string)>();
        using var zip = ZipFile.OpenRead(zipPath);
        // Directory entries have an empty Name, so this filter excludes them. Only file entries
        // ending in .mq5 are considered.
        var mq5Entries = zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name) && e.Name.EndsWith(".mq5", StringComparison.OrdinalIgnoreCase)).ToArray();
        // The count limit is checked before any entry is opened, so an oversized archive fails
        // without inflating anything.
        if (mq5Entries.Length > MaxMq5FilesInZip)
        {
            throw new InvalidDataException($"ZIP contains {mq5Entries.Length} EA files; maximum supported is {MaxMq5FilesInZip}.");
        }
        long totalBytes = 0;
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in mq5Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // This uses the size declared in the entry header. The byte count checked inside the
            // read loop still applies when that header understates the content.
            if (entry.Length > MaxMq5EntrySizeBytes)
            {
                throw new InvalidDataException($"ZIP entry '{entry.FullName}' exceeds the {MaxMq5EntrySizeBytes / 1024 / 1024} MiB per-file safety limit.");
            }

            // The running total adds the declared length of every .mq5 entry before the
            // duplicate-name check. Skipped duplicates therefore still count toward the 64 MiB
            // aggregate limit.
            totalBytes += entry.Length;
            if (totalBytes > MaxZipTotalBytes)
            {
                throw new InvalidDataException($"ZIP EA content exceeds the {MaxZipTotalBytes / 1024 / 1024} MiB aggregate safety limit.");
            }

            var name = Path.GetFileName(entry.FullName);
            // Names are compared without folder and without case. Only the first entry with a
            // given file name is read, and later ones in other folders are silently dropped.
            if (seenNames.Add(name))
            {
                using var entryStream = entry.Open();
                // Preallocation is used only when the declared length is positive and fits an int.
                // Otherwise the stream starts empty and grows as bytes are written.
                using var limited = new MemoryStream(entry.Length is > 0 and <= int.MaxValue ? (int)entry.Length : 0);
                var buffer = new byte[64 * 1024];
                int read;
                // A synchronous wait on the async read passes the token into each read, so
                // cancellation can interrupt a slow inflate rather than only being seen between
                // chunks.
                while ((read = entryStream.ReadAsync(buffer.AsMemory(), cancellationToken).AsTask().GetAwaiter().GetResult()) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The check is written as a subtraction so it cannot overflow. It caps the
                    // bytes actually inflated, whatever size the entry header declares. For
                    // example, with 8 MiB already buffered, any further read of one or more bytes
                    // throws.
                    if (limited.Length > MaxMq5EntrySizeBytes - read)
                    {
                        throw new InvalidDataException($"ZIP entry '{entry.FullName}' exceeds the {MaxMq5EntrySizeBytes / 1024 / 1024} MiB per-file safety limit.");
                    }
                    limited.Write(buffer, 0, read);
                }
                cancellationToken.ThrowIfCancellationRequested();
                limited.Position = 0;
                // A byte order mark, if present, picks the encoding. Otherwise the reader falls
                // back to its default.
                using var reader = new StreamReader(limited, detectEncodingFromByteOrderMarks: true);
                files.Add((name, _hedging.NormalizeSourceText(reader.ReadToEnd())));
            }
        }
        return files;
    }

    /// <summary>
    /// Reads one .mq5 file: reads the Magic_Number, reports the automatic merge-hedge status, and extracts
    /// everything else into the model.
    /// </summary>
    public PortfolioFile PReadFile(string name, string content, bool autoHedge = true, int assignedMagic = 0)
    {
        // This limit counts characters, not bytes, and it runs before normalisation. Null content
        // is measured as empty here.
        if ((content ?? string.Empty).Length > MaxSingleEaCharacters)
        {
            throw new InvalidDataException($"EA source exceeds the {MaxSingleEaCharacters / 1024 / 1024} MiB safety limit.");
        }

        var src = _hedging.NormalizeSourceText(content);
        // The hedge status is taken before AutoHedge runs, so the returned flag describes the
        // source as supplied, not the result.
        bool alreadyHedged = _hedging.IsAlreadyHedged(src);
        if (autoHedge && !alreadyHedged) src = _hedging.AutoHedge(src);
        var analysis = PAnalyseEA(src);
        return new PortfolioFile(name, src, alreadyHedged, analysis, assignedMagic);
    }

    /// <summary>Extracts the Magic_Number and Strategy Name from an EA source.</summary>
    public EaAnalysis PAnalyseEA(string content)
    {
        var mm = Regex.Match(content, @"static\s+input\s+int\s+Magic_Number\s*=\s*([+-]?\d+)", RegexOptions.CultureInvariant);
        // Only a `static input int` declaration is recognised. A number outside the int range
        // fails TryParse and yields a null magic instead of throwing.
        int? magic = mm.Success && int.TryParse(mm.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m) ? m : (int?)null;
        var snm = Regex.Match(content, @"strategy\s*\.\s*StrategyName\s*=\s*""([^""]+)""", RegexOptions.CultureInvariant);
        // Only the first StrategyName assignment is used, and an empty quoted name does not match.
        string name = snm.Success ? snm.Groups[1].Value : "(unnamed)";
        bool hasGetStrategy = Regex.IsMatch(content, @"Strategy\s*\*\s*StrategyManager\s*::\s*GetStrategy\s*\(\s*void\s*\)", RegexOptions.CultureInvariant);
        // The missing-GetStrategy message is set only when the signature was not found, so a
        // successful analysis always carries null here.
        return new EaAnalysis(magic, name, hasGetStrategy, hasGetStrategy ? null : "StrategyManager::GetStrategy not found");
    }

    /// <summary>
    /// The lightweight analysis used for rendering: Magic_Number, Strategy Name and whether
    /// <c>StrategyManager::GetStrategy</c> is present.
    /// </summary>
    public EaAnalysis PAnalyseEAHtml(string content)
    {
        var mm = Regex.Match(content, @"static\s+input\s+int\s+Magic_Number\s*=\s*([+-]?\d+)", RegexOptions.CultureInvariant);
        int? magic = mm.Success && int.TryParse(mm.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m) ? m : (int?)null;
        var snm = Regex.Match(content, @"strategy\s*\.\s*StrategyName\s*=\s*""([^""]+)""", RegexOptions.CultureInvariant);
        string name = snm.Success ? snm.Groups[1].Value : "(unnamed)";
        bool hasGetStrategy = Regex.IsMatch(content, @"Strategy\s*\*\s*StrategyManager\s*::\s*GetStrategy\s*\(\s*void\s*\)", RegexOptions.CultureInvariant);
        return new EaAnalysis(magic, name, hasGetStrategy, hasGetStrategy ? null : "StrategyManager::GetStrategy not found");
    }

    /// <summary>
    /// Assigns distinct Magic_Numbers so that two instances of the same EA (or two EAs that happen to
    /// share a magic) cannot collide.
    /// </summary>
    public IReadOnlyList<PortfolioFile> RenderFileList(IEnumerable<PortfolioFile> files, int baseMagic = 10001)
    {
        // Magics are assigned by position and ignore any magic already in the source. For example,
        // three files with base 10001 get 10001, 10002 and 10003.
        return files.Select((f, i) => f with { AssignedMagic = baseMagic + i }).ToArray();
    }

    /// <summary>
    /// Extracts the entire <c>StrategyManager::GetStrategy()</c> function (the strategy logic) from an EA.
    /// Uses brace-depth (not a bare regex) to capture the complete block.
    /// </summary>
    public string? ExtractGetStrategy(string content)
    {
        var mm = Regex.Match(content, @"Strategy\s*\*\s*StrategyManager\s*::\s*GetStrategy\s*\(\s*void\s*\)", RegexOptions.CultureInvariant);
        if (!mm.Success) return null;
        int start = mm.Index;
        // The search starts at the signature, so the first brace after it opens the body.
        int open = content.IndexOf('{', start);
        if (open < 0) return null;
        int depth = 1; int i = open + 1;
        // Every brace character counts toward depth, including braces inside strings or comments.
        // If depth never returns to zero, the extract runs to the end of the text.
        while (i < content.Length && depth > 0)
        {
            char ch = content[i];
            if (ch == '{') depth++;
            else if (ch == '}') depth--;
            i++;
        }
        // The returned text starts at the signature, not at the brace, and includes the closing
        // brace.
        return content.Substring(start, i - start);
    }

    /// <summary>
    /// Returns the "framework" portion of an EA for a merged portfolio: everything EXCEPT the
    /// <c>Strategy *StrategyManager::GetStrategy(void)</c> function, the functions
    /// <c>OnInit/OnTick/OnDeinit/OnTrade</c> (a portfolio provides its own lifecycle), the
    /// portfolio-level and per-strategy <c>input</c> parameter definitions (the portfolio emits its own
    /// copies), the per-EA <c>class StrategyManager {…};</c> declaration, and the trailing
    /// <c>/*STRATEGY CODE ...*/</c> block.
    /// </summary>
    public string ExtractFramework(string content)
    {
        var mm = Regex.Match(content, @"Strategy\s*\*\s*StrategyManager\s*::\s*GetStrategy\s*\(\s*void\s*\)", RegexOptions.CultureInvariant);
        // When there is no GetStrategy, both bounds equal the length, so the splice below removes
        // nothing.
        int gsStart = mm.Success ? mm.Index : content.Length;
        int gsEnd = gsStart;
        if (gsStart < content.Length)
        {
            int open = content.IndexOf('{', gsStart);
            if (open >= 0)
            {
                int depth = 1; int i = open + 1;
                while (i < content.Length && depth > 0)
                {
                    char ch = content[i];
                    if (ch == '{') depth++; else if (ch == '}') depth--;
                    i++;
                }
                gsEnd = i;
            }
        }

        // The function is cut out before any of the rewrites below, so none of them touch strategy
        // logic.
        var working = content.Substring(0, gsStart) + content.Substring(gsEnd);

        // The merged portfolio declares actionTrade itself, so the per-EA declaration line is stripped.
        working = new Regex("\\nActionTrade\\s*\\*\\s*actionTrade\\s*;\\s*\\n(?!\\s)", RegexOptions.Multiline | RegexOptions.CultureInvariant).Replace(working, "\n", 1);
        working = Regex.Replace(working, @"^ActionTrade\s*\*\s*actionTrade\s*;[^\n]*$", string.Empty, RegexOptions.Multiline | RegexOptions.CultureInvariant);
        // Shared __symbol / __period globals are declared once by the portfolio.
        working = Regex.Replace(working, @"\nstring\s+__symbol\s*=\s*""""\s*;\s*\n", "\n", RegexOptions.CultureInvariant);
        working = Regex.Replace(working, @"\nint\s+__period\s*=\s*-1\s*;\s*\n", "\n", RegexOptions.CultureInvariant);
        // String concatenation with an integer error code needs an explicit conversion.
        working = Regex.Replace(working, @"\+\s*GetLastError\(\)", "+ IntegerToString(GetLastError())", RegexOptions.CultureInvariant);
        // Make sure the strategy symbol is selected before its properties are read.
        working = new Regex(@"(string\s+symbol\s*=\s*data\.Symbol;\s*\n\s*int\s+bars\s*=\s*MathMin\([^\n]*\n\s*MqlTick\s+tick;\s*\n\s*SymbolInfoTick\(symbol,\s*tick\);\s*\n)", RegexOptions.CultureInvariant)
            .Replace(working, "$1   SymbolSelect(symbol, true); // HTML parity: ensure strategy symbol is loaded before property access\n", 1);
        // Guard the spread calculation against a zero point size.
        working = Regex.Replace(working, @"data\.Spread\s*=\s*\(tick\.ask\s*-\s*tick\.bid\)\s*/\s*data\.Point\s*;",
            "data.Spread = (data.Point > 0.0) ? ((tick.ask - tick.bid) / data.Point) : 0.0; // v50 FIX: guard against SYMBOL_POINT==0.0",
            RegexOptions.CultureInvariant);

        // The portfolio provides its own lifecycle functions.
        foreach (var signature in new[] { "int OnInit()", "void OnTick()", "void OnDeinit(const int reason)", "void OnTrade()" })
        {
            // Signatures are matched ordinally and exactly. A definition with different spacing or
            // parameter text is left in place.
            working = RemoveFunctionBlocks(working, signature);
        }

        // Hide the EA's own `input` declarations that the portfolio already emits
        // once, globally, to avoid a duplicate-declaration compile error.
        foreach (var p in new[] { "Entry_Amount", "Maximum_Amount", "Adding_Amount",
            "Reducing_Amount", "Magic_Number", "Protection_Min_Account", "Bar_Close_Advance",
            "Write_Log_File", "Martingale_Multiplier" })
        {
            // The optional `static` prefix lets both declaration forms match. Each line is
            // replaced by a marker comment, not deleted, so it is visible where the global copy
            // now applies.
            working = Regex.Replace(working,
                "(?:static\\s+)?input\\s+(?:double|int|bool)\\s+"
                    + Regex.Escape(p) + "\\s*=[^;]*;[^\\n]*",
                "// portfolio-param: " + p + " (declared globally)",
                RegexOptions.CultureInvariant);
        }

        // The portfolio emits its own S{n}_ prefixed copies of these (via
        // EmitStrategyInputBlock), so the EA's original declarations must be
        // hidden to avoid a duplicate-declaration compile error.
        working = Regex.Replace(working, @"static\s+input\s+string\s+StrategyProperties__[^;]*;[^\n]*", string.Empty, RegexOptions.CultureInvariant);
        working = Regex.Replace(working, @"static\s+input\s+string\s+ExpertSettings__[^;]*;[^\n]*", string.Empty, RegexOptions.CultureInvariant);
        working = Regex.Replace(working, @"static\s+input\s+string\s+IndicatorName\d+[^;]*;[^\n]*", string.Empty, RegexOptions.CultureInvariant);
        working = Regex.Replace(working, @"input\s+(?:int|double)\s+Slot\d+IndParam\d+[^;]*;[^\n]*", string.Empty, RegexOptions.CultureInvariant);
        // Unlike the indicator inputs above, which are removed outright, these three leave a
        // marker comment pointing to the per-strategy copy.
        foreach (var p in new[] { "Stop_Loss", "Take_Profit", "Break_Even" })
        {
            working = Regex.Replace(working,
                "input\\s+int\\s+" + p + "\\s*=[^;]*;[^\\n]*",
                "// portfolio-param: " + p + " (declared per-strategy)",
                RegexOptions.CultureInvariant);
        }

        // `[^}]*` matches only a class body without nested braces. If the body holds any brace,
        // the declaration is kept.
        var cfm = Regex.Match(working, @"class\s+StrategyManager\s*\{[^}]*\};", RegexOptions.CultureInvariant);
        if (cfm.Success)
        {
            working = Regex.Replace(working, @"class\s+StrategyManager\s*\{[^}]*\};", string.Empty, RegexOptions.CultureInvariant);
        }

        working = Regex.Replace(working, @"/\*STRATEGY CODE[\s\S]*?\*/", string.Empty, RegexOptions.CultureInvariant);

        return working.Trim();
    }

    /// <summary>
    /// Removes every function whose definition starts with <paramref name="signature"/>, using
    /// brace-depth to find the end of each body.
    /// </summary>
    private static string RemoveFunctionBlocks(string source, string signature)
    {
        // Ordinal search. An occurrence inside a comment or another identifier is also treated as
        // a definition start.
        int start = source.IndexOf(signature, StringComparison.Ordinal);
        while (start >= 0)
        {
            int open = source.IndexOf('{', start);
            // With no opening brace after a signature, the loop stops and leaves that and any
            // later occurrences untouched.
            if (open < 0) break;
            int depth = 1; int i = open + 1;
            while (i < source.Length && depth > 0)
            {
                char ch = source[i];
                if (ch == '{') depth++; else if (ch == '}') depth--;
                i++;
            }
            source = source.Substring(0, start) + source.Substring(i);
            // The search resumes at the same index, because the text after the removed block has
            // shifted into that position.
            start = source.IndexOf(signature, start, StringComparison.Ordinal);
        }
        return source;
    }

    /// <summary>
    /// Extracts the ordered input-parameter descriptors for one EA (1-based index <paramref name="stratIndex"/>).
    /// Covers the per-strategy <c>Stop_Loss</c>/<c>Take_Profit</c>/<c>Break_Even</c>/<c>Martingale_Multiplier</c>
    /// parameters and, per indicator slot, an <c>IndicatorName{N}</c> header followed by that slot's
    /// <c>Slot{N}IndParam{P}</c> parameters. Inline comments are kept; a parameter without one uses its
    /// name as comment.
    /// </summary>
    public IReadOnlyList<StrategyInputDescriptor> ExtractStrategyInputs(string fileContent, int stratIndex)
    {
        var prefix = $"S{stratIndex}_";
        var result = new List<StrategyInputDescriptor>();

        // Regex.Match keeps only the first declaration of each parameter. Parameters that are not
        // declared are simply absent from the result.
        foreach (var (name, type, pattern) in new[]
        {
            ("Stop_Loss", "int", @"input\s+int\s+Stop_Loss\s*=\s*(-?\d+)[^/\n]*(?:\/\/([^\n]*))?"),
            ("Take_Profit", "int", @"input\s+int\s+Take_Profit\s*=\s*(-?\d+)[^/\n]*(?:\/\/([^\n]*))?"),
            ("Break_Even", "int", @"input\s+int\s+Break_Even\s*=\s*(-?\d+)[^/\n]*(?:\/\/([^\n]*))?"),
            ("Martingale_Multiplier", "double", @"static\s+input\s+double\s+Martingale_Multiplier\s*=\s*([0-9.]+)[^/\n]*(?:\/\/([^\n]*))?"),
        })
        {
            var m = Regex.Match(fileContent, pattern, RegexOptions.CultureInvariant);
            if (m.Success)
            {
                result.Add(new StrategyInputDescriptor(
                    name, prefix + name, type, m.Groups[1].Value,
                    m.Groups[2].Success ? m.Groups[2].Value.Trim() : name, false));
            }
        }

        // IndicatorName / Slot{N}IndParam families
        var indicatorNames = new Dictionary<int, string>();
        foreach (Match m in Regex.Matches(fileContent, @"static\s+input\s+string\s+IndicatorName(\d+)\s*=\s*""([^""]+)""", RegexOptions.CultureInvariant))
        {
            var idx = int.Parse(m.Groups[1].Value);
            // A repeated slot index keeps the last IndicatorName seen.
            indicatorNames[idx] = m.Groups[2].Value;
        }
        var indicatorParams = new Dictionary<int, List<(int ParamIdx, string Name, string Type, string DefaultValue, string Comment)>>();
        foreach (Match m in Regex.Matches(fileContent, @"input\s+(int|double)\s+(Slot(\d+)IndParam(\d+))\s*=\s*(-?[0-9]+(?:\.[0-9]+)?)[^/\n]*(?:\/\/([^\n]*))?", RegexOptions.CultureInvariant))
        {
            var slot = int.Parse(m.Groups[3].Value);
            var paramIdx = int.Parse(m.Groups[4].Value);
            if (!indicatorParams.TryGetValue(slot, out var slotParams))
            {
                indicatorParams[slot] = slotParams = [];
            }
            // Duplicate declarations of the same slot parameter are all kept, in source order
            // within their slot.
            slotParams.Add((paramIdx, m.Groups[2].Value, m.Groups[1].Value, m.Groups[5].Value,
                m.Groups[6].Success ? m.Groups[6].Value.Trim() : m.Groups[2].Value));
        }

        // Slots are emitted in numeric order. An IndicatorName whose slot has no parameters
        // produces no header at all.
        foreach (var slot in indicatorParams.Keys.OrderBy(x => x))
        {
            // A slot without a named indicator gets a header such as "Slot 3".
            var indName = indicatorNames.TryGetValue(slot, out var n) ? n : $"Slot {slot}";
            result.Add(new StrategyInputDescriptor(
                $"IndicatorName{slot}", $"{prefix}IndicatorName{slot}",
                "string_header", indName, "------ " + indName + " ------", true));
            foreach (var p in indicatorParams[slot].OrderBy(x => x.ParamIdx))
            {
                result.Add(new StrategyInputDescriptor(p.Name, prefix + p.Name, p.Type,
                    p.DefaultValue, p.Comment, false));
            }
        }

        return result;
    }

    /// <summary>
    /// Scans an EA source for hardcoded Indicator Symbol assignments
    /// (<c>Slot[N].IndicatorSymbol="...";</c>) and groups the slots by symbol, in order of first
    /// appearance. Empty <c>""</c> assignments are ignored.</summary>
    public IReadOnlyList<IndicatorSymbolGroup> ExtractHardcodedIndicatorSymbols(string fileContent)
    {
        var groups = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        var order = new List<string>();
        foreach (Match m in Regex.Matches(fileContent, @"Slot\[(\d+)\]\.IndicatorSymbol\s*=\s*""([^""]*)""\s*;", RegexOptions.CultureInvariant))
        {
            var slot = int.Parse(m.Groups[1].Value);
            var symbol = m.Groups[2].Value;
            // An empty literal is skipped, so it never creates a group or an override input.
            if (symbol.Length == 0)
            {
                continue;
            }

            if (!groups.TryGetValue(symbol, out var slots))
            {
                groups[symbol] = slots = [];
                order.Add(symbol);
            }

            // Slots keep source order within a group. A slot assigned twice to the same symbol
            // appears twice.
            slots.Add(slot);
        }
        // Groups follow the order of first appearance, which fixes the order of the override
        // inputs emitted later.
        return order.Select(s => new IndicatorSymbolGroup(s, groups[s])).ToArray();
    }

    /// <summary>Only `[A-Za-z0-9_]` is kept, any other character
    /// becomes `_` (e.g. `XAUUSD.p` --> `XAUUSD_p`).</summary>
    public string SanitizeSymbolForIdent(string symbol) =>
        Regex.Replace(symbol, @"[^A-Za-z0-9_]", "_", RegexOptions.CultureInvariant);

    /// <summary>
    /// Makes a quote-delimited string valid even when the source string contains
    /// <c>&quot;</c>, a backslash or line breaks.</summary>
    private static string EscapeMqlString(string value)
    {
        // Backslashes are doubled first, so the backslashes added for quotes are not doubled
        // again. Line breaks become spaces because a string literal cannot span lines.
        return (value ?? string.Empty)
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal);
    }

    private static string SanitizeMqlComment(string value)
    {
        // Only line breaks are replaced, because a break would end the `//` comment and push the
        // remaining text into code.
        return (value ?? string.Empty)
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Rebuilds the input-parameter block for one merged strategy. Parameters
    /// are emitted with their prefixed names and inline comments. Headers are emitted as
    /// <c>static input string ... = "..."; // ...</c> so they show as separators rather than values.
    /// </summary>
    public string EmitStrategyInputBlock(string strategyName, IEnumerable<StrategyInputDescriptor> inputs, bool hideInputs = false)
    {
        if (hideInputs)
        {
            return string.Empty;
        }
        var sanitized = Regex.Replace(strategyName, @"[^A-Za-z0-9_]", "_", RegexOptions.CultureInvariant);
        var safeComment = SanitizeMqlComment(strategyName);
        // The group label uses the comment-sanitised name, so a line break in the strategy name
        // cannot split the declaration.
        var sb = $"input group \"══════ {safeComment} ══════\";\n";
        foreach (var inp in inputs)
        {
            if (inp.IsHeader)
            {
                // Headers carry the indicator name as a string value, so it needs literal
                // escaping. Comments only need line breaks removed.
                sb += $"static input string {inp.PrefixedName} = \"{EscapeMqlString(inp.DefaultValue)}\"; // {SanitizeMqlComment(inp.Comment)}\n";
            }
            else if (inp.Type == "int")
            {
                // Padding the name to 32 characters aligns the `=` across lines. The default is
                // written as captured, without reformatting.
                sb += $"input int    {inp.PrefixedName.PadRight(32)}= {inp.DefaultValue}; // {SanitizeMqlComment(inp.Comment)}\n";
            }
            else if (inp.Type == "double")
            {
                // Descriptors of any other type, apart from headers, are skipped silently.
                sb += $"input double {inp.PrefixedName.PadRight(32)}= {inp.DefaultValue}; // {SanitizeMqlComment(inp.Comment)}\n";
            }
        }
        return sb + "\n";
    }

    /// <summary>
    /// Emits a per-strategy-indexed `input string
    /// S{n}_IndSymbol_{SanitizedSymbol}="{symbol}"; // Was hardcoded "{symbol}" …` line
    /// for every hardcoded Indicator Symbol override detected, after one "----" spacer line;
    /// empty string when there is nothing to override.</summary>
    public string EmitIndicatorSymbolOverrideBlock(int stratIndex, IEnumerable<IndicatorSymbolGroup> groups)
    {
        var groupsList = groups.ToArray();
        if (groupsList.Length == 0)
        {
            return string.Empty;
        }

        // The spacer name includes the strategy index so that each strategy's spacer input has its
        // own identifier.
        var sb = $"static input string __S_{stratIndex}_IndSymbols__ = \"----\"; // -- Indicator Symbol Overrides (Strategy {stratIndex}) --\n";
        foreach (var g in groupsList)
        {
            var paramName = $"S{stratIndex}_IndSymbol_{SanitizeSymbolForIdent(g.Symbol)}";
            // Slot numbers are joined without spaces, for example "1,3", in the order they were
            // found.
            var slotList = string.Join(',', g.Slots);
            var escapedSymbol = EscapeMqlString(g.Symbol);
            sb += $"input string {paramName.PadRight(32)}= \"{escapedSymbol}\"; // Was hardcoded \"{SanitizeMqlComment(g.Symbol)}\" on Slot[{slotList}] — change to retarget those slot(s) to a different symbol (e.g. a broker suffix variant or a different pair) without recompiling\n";
        }
        return sb + "\n";
    }

    /// <summary>
    /// Rewrites every <c>Slot[N].IndicatorSymbol=&quot;{original}&quot;;</c> assignment so it reads the
    /// per-strategy-indexed override input instead of its original literal, only for slots in
    /// <paramref name="groups"/> (never touches an empty <c>&quot;&quot;</c> assignment).</summary>
    public string PatchIndicatorSymbolAssignments(string funcText, int stratIndex, IEnumerable<IndicatorSymbolGroup> groups)
    {
        var lookup = new Dictionary<int, string>();
        foreach (var g in groups)
        {
            foreach (var slot in g.Slots)
            {
                // A slot listed under more than one group takes the parameter of the last group.
                lookup[slot] = $"S{stratIndex}_IndSymbol_{SanitizeSymbolForIdent(g.Symbol)}";
            }
        }
        if (lookup.Count == 0)
        {
            return funcText;
        }

        return Regex.Replace(funcText, @"Slot\[(\d+)\]\.IndicatorSymbol\s*=\s*""([^""]*)""\s*;", m =>
        {
            var slot = int.Parse(m.Groups[1].Value);
            // Empty literals are always left as written, even if their slot appears in the lookup.
            return m.Groups[2].Value.Length != 0 && lookup.TryGetValue(slot, out var param)
                ? $"Slot[{slot}].IndicatorSymbol = {param};"
                : m.Value;
        }, RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Detects hardcoded Indicator Timeframe assignments
    /// (<c>Slot[N].IndicatorPeriod=DataPeriod_H1;</c>) and groups the slots by period, in order of
    /// first appearance. <c>DataPeriod_M1</c> assignments are never recorded.</summary>
    public IReadOnlyList<IndicatorPeriodGroup> ExtractHardcodedIndicatorPeriods(string fileContent)
    {
        var groups = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        var order = new List<string>();
        foreach (Match m in Regex.Matches(fileContent, @"Slot\[(\d+)\]\.IndicatorPeriod\s*=\s*(DataPeriod_\w+)\s*;", RegexOptions.CultureInvariant))
        {
            var slot = int.Parse(m.Groups[1].Value);
            var period = m.Groups[2].Value;
            // M1 assignments never form a group, so they never get an override input.
            if (period == "DataPeriod_M1")
            {
                continue;
            }

            if (!groups.TryGetValue(period, out var slots))
            {
                groups[period] = slots = [];
                order.Add(period);
            }

            slots.Add(slot);
        }
        return order.Select(p => new IndicatorPeriodGroup(p, groups[p])).ToArray();
    }

    /// <summary>Mirrors <see cref="EmitIndicatorSymbolOverrideBlock"/>: one `input DataPeriod …`
    /// per distinct period, keyed `S{n}_IndPeriod_{CleanPeriodName}`, after one "----" spacer line;
    /// empty string when there is nothing to override.</summary>
    public string EmitIndicatorPeriodOverrideBlock(int stratIndex, IEnumerable<IndicatorPeriodGroup> groups)
    {
        var groupsList = groups.ToArray();
        if (groupsList.Length == 0)
        {
            return string.Empty;
        }

        var sb = $"static input string __S_{stratIndex}_IndPeriods__ = \"----\"; // -- Indicator Timeframe Overrides (Strategy {stratIndex}) --\n";
        foreach (var g in groupsList)
        {
            // DataPeriod_H1 -> H1
            var cleanPeriod = g.Period.Replace("DataPeriod_", string.Empty, StringComparison.Ordinal);
            var paramName = $"S{stratIndex}_IndPeriod_{cleanPeriod}";
            var slotList = string.Join(',', g.Slots);
            // The default is the original enum value, so an unchanged input reproduces the
            // hardcoded timeframe.
            sb += $"input DataPeriod {paramName.PadRight(29)}= {g.Period}; // Was hardcoded {g.Period} on Slot[{slotList}] — change to retarget those slot(s) to a different timeframe without recompiling\n";
        }
        return sb + "\n";
    }

    /// <summary>
    /// Rewrites <c>Slot[N].IndicatorPeriod</c> assignments so they read their own per-strategy
    /// override input instead of a hardcoded timeframe.
    /// Only patches slots in <paramref name="groups"/> (never touches a `DataPeriod_M1` one).</summary>
    public string PatchIndicatorPeriodAssignments(string funcText, int stratIndex, IEnumerable<IndicatorPeriodGroup> groups)
    {
        var lookup = new Dictionary<int, string>();
        foreach (var g in groups)
        {
            var cleanPeriod = g.Period.Replace("DataPeriod_", string.Empty, StringComparison.Ordinal);
            var param = $"S{stratIndex}_IndPeriod_{cleanPeriod}";
            foreach (var slot in g.Slots)
            {
                lookup[slot] = param;
            }
        }
        if (lookup.Count == 0)
        {
            return funcText;
        }

        return Regex.Replace(funcText, @"Slot\[(\d+)\]\.IndicatorPeriod\s*=\s*(DataPeriod_\w+)\s*;", m =>
        {
            var slot = int.Parse(m.Groups[1].Value);
            // An M1 assignment is kept even if its slot is in the lookup through another group.
            return m.Groups[2].Value != "DataPeriod_M1" && lookup.TryGetValue(slot, out var param)
                ? $"Slot[{slot}].IndicatorPeriod = {param};"
                : m.Value;
        }, RegexOptions.CultureInvariant);
    }
}

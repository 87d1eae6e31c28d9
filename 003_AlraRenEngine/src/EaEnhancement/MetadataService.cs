using System.Text;
using System.Text.RegularExpressions;

namespace AlraRen.Engine.EaEnhancement;

/// <summary>
/// The program metadata of a generated EA: its <c>#property icon</c> and <c>#property description</c>
/// lines. MQL5 shows at most 511 characters of description, line feeds included.
/// </summary>
public sealed class MetadataService
{
    public const int DescriptionBudget = 511;

    private static readonly Regex MetaLine = new(@"^[ \t]*#property[ \t]+(?:icon|description)\b[^\n]*\n?", RegexOptions.Multiline);

    /// <summary>
    /// The <c>#property</c> lines, empty when both are off. "local" points the icon at the file staged
    /// beside the EA, "images" (and "auto") at the terminal's Images folder.
    /// </summary>
    public string BuildMetaPropertyLines(string iconFilename, bool iconEnabled, string iconPathMode,
        IEnumerable<string> descriptionLines, bool descriptionEnabled, string descriptionMode)
    {
        var sb = new StringBuilder();
        if (iconEnabled && !string.IsNullOrWhiteSpace(iconFilename))
        {
            string file = Path.GetFileName(iconFilename.Trim());
            string path = string.Equals(iconPathMode, "local", StringComparison.OrdinalIgnoreCase) ? file : "\\Images\\" + file;
            sb.Append("#property icon \"").Append(MoneyManagementInjector.EscapeMqlString(path)).Append("\"\n");
        }

        if (descriptionEnabled)
        {
            foreach (string line in NormalizeDescLines(descriptionLines, descriptionMode).Where(l => l.Length > 0))
                sb.Append("#property description \"").Append(MoneyManagementInjector.EscapeMqlString(line)).Append("\"\n");
        }

        return sb.ToString();
    }

    /// <summary>Characters used (lines joined by line feeds), characters left, non-empty lines, whether over budget, and the lines as they will be written.</summary>
    public (int Used, int Remaining, int Lines, bool OverBudget, IReadOnlyList<string> Normalized) UpdateDescBudget(IEnumerable<string> lines, string mode)
    {
        var cleaned = lines.Select(Clean).Where(l => l.Length > 0).ToList();
        int used = cleaned.Sum(l => l.Length) + Math.Max(0, cleaned.Count - 1);
        return (used, Math.Max(0, DescriptionBudget - used), cleaned.Count, used > DescriptionBudget, NormalizeDescLines(lines, mode));
    }

    public string UpdateDescPreview(IEnumerable<string> lines, string mode) =>
        string.Join("\n", NormalizeDescLines(lines, mode).Where(l => l.Length > 0));

    /// <summary>
    /// One output line per input line: trimmed, with tabs and line breaks as spaces, cut so the
    /// whole stays within the budget (a line past it becomes empty).
    /// </summary>
    public IReadOnlyList<string> NormalizeDescLines(IEnumerable<string> lines, string mode)
    {
        var result = new List<string>();
        int used = 0;
        foreach (string raw in lines)
        {
            string line = Clean(raw);
            int separator = used > 0 && line.Length > 0 ? 1 : 0;
            int room = Math.Max(0, DescriptionBudget - used - separator);
            line = line.Length > room ? line[..room].TrimEnd() : line;
            used += line.Length + (line.Length > 0 ? separator : 0);
            result.Add(line);
        }

        return result;
    }

    /// <summary>The lines with <paramref name="newLine"/> added, or the lines unchanged when it doesn't fit the budget.</summary>
    public IReadOnlyList<string> AddDescLine(IEnumerable<string> current, string mode, string newLine)
    {
        var lines = current.ToList();
        var (used, _, count, _, _) = UpdateDescBudget(lines, mode);
        string line = Clean(newLine);
        if (used + (count > 0 ? 1 : 0) + line.Length > DescriptionBudget)
            return lines;
        lines.Add(line);
        return lines;
    }

    /// <summary>Injects the money-management suite, then puts the metadata lines in place of any earlier ones, after the last #property line.</summary>
    public EnhancementResult WaitForMMInject(string source, string target, MoneyManagementInjector mm,
        IReadOnlyDictionary<string, object?> options, string metadataPropertyLines)
    {
        var injected = mm.MmDoInject(source, target, options);
        if (string.IsNullOrEmpty(metadataPropertyLines))
            return injected;

        string code = MetaLine.Replace(injected.Code, string.Empty);
        var properties = Regex.Matches(code, @"^[ \t]*#property[^\n]*\n", RegexOptions.Multiline);
        int at = properties.Count > 0 ? properties[^1].Index + properties[^1].Length : 0;
        code = code.Insert(at, metadataPropertyLines.EndsWith('\n') ? metadataPropertyLines : metadataPropertyLines + "\n");
        var changes = injected.Changes.Append(new EnhancementChange("added", "EA icon and description metadata applied.")).ToList();
        return new EnhancementResult(code, changes);
    }

    private static string Clean(string? line) =>
        Regex.Replace(line ?? string.Empty, @"[\r\n\t]+", " ").Trim();

}

using System.Text;
using System.Text.RegularExpressions;

namespace AlraRen.Engine.BuildCenter;

/// <summary>
/// Diagnostics of a MetaEditor log, whether its summary reads 0 errors, 0 warnings, and the log text.
/// </summary>
public sealed record CompileLogParseResult(IReadOnlyList<BuildDiagnostic> Diagnostics, bool IsCleanPassConfirmed, string Text);

/// <summary>
/// Reads the <c>/log:</c> file MetaEditor writes (UTF-16LE with BOM, CRLF): lines
/// <c>file(line,col) : error|warning N: text</c> and a <c>Result: E errors, W warnings, …</c> summary.
/// </summary>
public static class CompileLogParser
{
    private static readonly Regex DiagnosticLine = new(
        @"^(?<file>.*?)\((?<line>\d+),(?<col>\d+)\)\s*:\s*(?<sev>error|warning)\s+(?<code>\d+)\s*:\s*(?<msg>.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline);

    private static readonly Regex Summary = new(@"^Result:\s*(?<e>\d+)\s+errors?,\s*(?<w>\d+)\s+warnings?",
        RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>A null, missing or unreadable log gives no diagnostics and no confirmed clean pass.</summary>
    public static CompileLogParseResult Parse(string? logPath)
    {
        string text;
        try
        {
            // The BOM picks the encoding; a log without one is read as UTF-8.
            using var reader = new StreamReader(logPath!, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            text = reader.ReadToEnd().Replace("\r\n", "\n");
        }
        catch
        {
            return new CompileLogParseResult([], false, "");
        }

        var diagnostics = DiagnosticLine.Matches(text).Select(m => new BuildDiagnostic(
            m.Groups["sev"].Value.Equals("error", StringComparison.OrdinalIgnoreCase) ? "Error" : "Warning",
            m.Groups["msg"].Value.Trim(),
            int.Parse(m.Groups["line"].Value),
            m.Groups["code"].Value,
            m.Groups["file"].Value.Trim(),
            int.Parse(m.Groups["col"].Value))).ToList();
        var summary = Summary.Match(text);
        var clean = summary.Success && summary.Groups["e"].Value == "0" && summary.Groups["w"].Value == "0";
        return new CompileLogParseResult(diagnostics, clean, text);
    }
}

// Stands in for MetaEditor64.exe, MetaTrader 5's MQL5 compiler, which does not run here.
// Usage as MetaEditorCompilationService starts it: MetaEditor64 /compile:<file.mq5> [/inc:<MQL5 dir>] /log:<file.log>
// It checks the given source (unbalanced (), [] and {} outside comments and strings, #include and
// #property icon files that cannot be found, integer variables initialised with a fractional
// constant), writes the log as MetaEditor does (UTF-16LE with BOM, CRLF,
// "file(line,col) : error|warning N: text", "Result: …"),
// and only when it found no error writes <name>.ex5 beside the source: a marker file (header and the
// SHA-512 of the source), not a runnable program. Exit code 0 without errors, 1 with errors.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

var clock = Stopwatch.StartNew();
string? Arg(string name) => args.FirstOrDefault(a => a.StartsWith(name, StringComparison.OrdinalIgnoreCase))?[name.Length..].Trim('"');
var source = Arg("/compile:");
var logPath = Arg("/log:");
var include = Arg("/inc:") ?? Path.Combine(AppContext.BaseDirectory, "MQL5");
if (source is null || logPath is null)
{
    Console.Error.WriteLine("usage: MetaEditor64 /compile:<file.mq5> [/inc:<dir>] /log:<file.log>");
    return 2;
}

var log = new List<string> { $"{source} : information: compiling '{Path.GetFileName(source)}'" };
int errors = 0, warnings = 0;
void Report(int line, int col, bool error, int code, string text)
{
    log.Add($"{source}({line},{col}) : {(error ? "error" : "warning")} {code}: {text}");
    if (error) errors++; else warnings++;
}

string text;
try { text = File.ReadAllText(source); }
catch (Exception ex)
{
    text = "";
    Report(1, 1, true, 101, $"can't open \"{source}\" file ({ex.Message})");
}

// Brackets, outside comments, strings and character literals.
(int Line, int Col) Pos(int at)
{
    var lineStart = text.LastIndexOf('\n', Math.Max(0, at - 1)) + 1;
    return (text.Take(at).Count(ch => ch == '\n') + 1, at - lineStart + 1);
}
var open = new Stack<(char Ch, int At)>();
for (var i = 0; i < text.Length; i++)
{
    var c = text[i];
    var next = i + 1 < text.Length ? text[i + 1] : '\0';
    if (c == '/' && next == '/') i = text.IndexOf('\n', i) is var nl && nl < 0 ? text.Length : nl;
    else if (c == '/' && next == '*') i = text.IndexOf("*/", i + 2, StringComparison.Ordinal) is var e && e < 0 ? text.Length : e + 1;
    else if (c is '"' or '\'')
    {
        for (i++; i < text.Length && text[i] != c && text[i] != '\n'; i++)
        {
            if (text[i] == '\\') i++;
        }
    }
    else if (c is '(' or '[' or '{') open.Push((c, i));
    else if (c is ')' or ']' or '}')
    {
        var want = c == ')' ? '(' : c == ']' ? '[' : '{';
        if (open.All(o => o.Ch != want)) { var (l, col) = Pos(i); Report(l, col, true, 111, $"'{c}' - unexpected token"); continue; }
        // Openers left inside the matching one were never closed.
        while (open.Pop() is var o && o.Ch != want) { var (l, col) = Pos(o.At); Report(l, col, true, 141, $"'{o.Ch}' - unbalanced parentheses"); }
    }
}
foreach (var (ch, at) in open.Reverse()) { var (l, col) = Pos(at); Report(l, col, true, 141, $"'{ch}' - unbalanced parentheses"); }

// #include and #property icon files, and integer variables given a fractional constant.
var lines = text.Split('\n');
for (var i = 0; i < lines.Length; i++)
{
    var inc = Regex.Match(lines[i], @"^\s*#include\s*([<""])([^>""]+)[>""]");
    if (inc.Success)
    {
        var name = inc.Groups[2].Value.Replace('\\', Path.DirectorySeparatorChar);
        var found = File.Exists(Path.Combine(include, "Include", name))
            || inc.Groups[1].Value == "\"" && File.Exists(Path.Combine(Path.GetDirectoryName(source) ?? "", name));
        if (!found) Report(i + 1, inc.Index + 1, true, 106, $"can't open \"{inc.Groups[2].Value}\" include file");
    }
    // A leading backslash names a file under the MQL5 folder, any other path one beside the source.
    var icon = Regex.Match(lines[i], @"^\s*#property\s+icon\s+""((?:[^""\\]|\\.)+)""");
    if (icon.Success)
    {
        var name = icon.Groups[1].Value.Replace(@"\\", @"\");
        var file = name.TrimStart('\\').Replace('\\', Path.DirectorySeparatorChar);
        if (!File.Exists(Path.Combine(name.StartsWith('\\') ? include : Path.GetDirectoryName(source) ?? "", file)))
            Report(i + 1, icon.Groups[1].Index + 1, true, 105, $"can't open \"{name}\" icon file");
    }
    foreach (Match m in Regex.Matches(lines[i], @"\b(?:int|long|short|char|uint|ulong|ushort|uchar)\s+\w+\s*=\s*(\d+\.\d+)"))
        Report(i + 1, m.Groups[1].Index + 1, false, 41, "truncation of constant value");
}

var ex5 = Path.ChangeExtension(source, ".ex5");
if (errors == 0)
{
    File.WriteAllBytes(ex5, [.. "EX5STUB\0"u8, .. SHA512.HashData(Encoding.UTF8.GetBytes(text))]);
}
else if (File.Exists(ex5))
{
    File.Delete(ex5);
}

log.Add($"Result: {errors} errors, {warnings} warnings, {clock.ElapsedMilliseconds} msec elapsed");
File.WriteAllText(logPath, string.Join("\r\n", log) + "\r\n", Encoding.Unicode);
return errors == 0 ? 0 : 1;

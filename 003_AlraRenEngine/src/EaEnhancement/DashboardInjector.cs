/*
 * Builds the MQL5 code of an on-chart dashboard panel and splices it into EA source.
 * ReadDashSettings turns a panel-specific option bag into DashboardSettings. The Emit methods
 * render those settings as input declarations, the inlined library with its global object and
 * kill-switch function, and the OnInit, OnTimer and OnChartEvent wiring. DashInject chains these
 * steps on a single EA's text, each step searching the text left by the one before, and ends with
 * GateEntries. ObjectDeclaration also serves as the marker that the panel is already present.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace AlraRen.Engine.EaEnhancement;

/// <summary>
/// Adds the GARRADEX Portfolio Dashboard (an on-chart MQL5 panel) to a generated portfolio EA or to
/// a single EA. The panel's MQL5 library ships as an embedded resource and is inlined, because a
/// build compiles one .mq5 alone.
/// </summary>
public sealed class DashboardInjector
{
    /// <summary>
    /// EmitDashImpl emits this once, and DashInject treats its presence in a source as proof that
    /// the panel is already injected.
    /// </summary>
    private const string ObjectDeclaration = "CGarradexDashboard GARRADEX_Dashboard;";
    /// <summary>
    /// Returns true when the panel input is off, so a disabled panel never blocks entries;
    /// otherwise it returns true only while the kill switch has not fired.
    /// </summary>
    private const string EntriesAllowed =
        "bool GARRADEX_Dash_EntriesAllowed() { return !GARRADEX_Dash_Enable || !GARRADEX_Dashboard.Killed(); }\n";

    public string LoadEmbeddedMqhSource() => MoneyManagementInjector.LoadResource("GarradexDashboard.mqh");

    /// <summary>
    /// Maps the option bag of the portfolio ("portfolio") or money-management ("mm") panel to the
    /// settings; a missing or unconvertible value keeps the default.
    /// </summary>
    public DashboardSettings ReadDashSettings(string panel, IReadOnlyDictionary<string, object?> values)
    {
        // Any panel name other than "portfolio" (compared case-insensitively) selects the
        // money-management keys.
        bool pf = string.Equals(panel, "portfolio", StringComparison.OrdinalIgnoreCase);
        var d = new DashboardSettings();
        string K(string portfolioKey, string mmKey) => pf ? portfolioKey : mmKey;
        // Each field starts from the record default, and Read keeps that default when the key is
        // absent, null, or holds text that cannot convert to the field's type.
        return d with
        {
            Enabled = Read(values, K("enhDashboard", "enh_Dashboard"), d.Enabled),
            DashDefaultOn = Read(values, K("pbDashboard_DefOn", "mmDashboard_DefOn"), d.DashDefaultOn),
            DisplayName = Read(values, K("eaDashDisplayName", "mm-eaDashDisplayName"), d.DisplayName),
            Name = Read(values, K("enhDashName", "enh_Dash_Name"), d.Name),
            DailyLoss = Read(values, K("enhDashDailyLossPct", "enh_DashDailyLoss"), d.DailyLoss),
            MaxDd = Read(values, K("enhDashMaxDDPct", "enh_DashMaxDD"), d.MaxDd),
            MarginWarn = Read(values, K("enhDashMarginWarn", "enh_DashMarginWarn"), d.MarginWarn),
            MarginLock = Read(values, K("enhDashMarginLock", "enh_DashMarginLock"), d.MarginLock),
            MaxRisk = Read(values, K("enhDashMaxRisk", "enh_DashMaxRisk"), d.MaxRisk),
            PosX = Read(values, K("enhDashPosX", "enh_DashPosX"), d.PosX),
            PosY = Read(values, K("enhDashPosY", "enh_DashPosY"), d.PosY),
            Width = Read(values, K("enhDashWidth", "enh_DashWidth"), d.Width),
            Timer = Read(values, K("enhDashTimer", "enh_DashTimer"), d.Timer),
            ThemeIndex = Read(values, K("enhDashTheme", "enh_Dash_Theme"), d.ThemeIndex),
            DefaultTab = Read(values, K("enhDashDefaultTab", "enh_Dash_DefaultTab"), d.DefaultTab),
            StatusDuration = Read(values, K("enhDashStatusDur", "enh_Dash_StatusDur"), d.StatusDuration),
            KillSwitch = Read(values, K("enhDashKillSwitch", "enh_Dash_KillSwitch"), d.KillSwitch),
            Persist = Read(values, K("enhDashPersist", "enh_Dash_Persist"), d.Persist),
            StatusBar = Read(values, K("enhDashStatusBar", "enh_Dash_StatusBar"), d.StatusBar),
            TiledStart = Read(values, K("enhDashTiledStart", "enh_Dash_TiledStart"), d.TiledStart),
        };
    }

    public string EmitDashInputs(DashboardSettings s)
    {
        var sb = new StringBuilder();
        sb.Append("input group \"GARRADEX Portfolio Dashboard\"\n");
        // The input's default comes from DashDefaultOn, not from Enabled.
        sb.Append($"input bool   GARRADEX_Dash_Enable = {Bool(s.DashDefaultOn)};\n");
        sb.Append($"input string GARRADEX_Dash_Name = \"{Esc(s.Name)}\";\n");
        sb.Append($"input string GARRADEX_Dash_DisplayName = \"{Esc(s.DisplayName)}\";\n");
        sb.Append($"input string GARRADEX_Dash_Developer = \"{Esc(s.DeveloperName)}\";\n");
        sb.Append($"input double GARRADEX_Dash_DailyLossPct = {Num(s.DailyLoss)};\n");
        sb.Append($"input double GARRADEX_Dash_MaxDDPct = {Num(s.MaxDd)};\n");
        sb.Append($"input double GARRADEX_Dash_MarginWarn = {Num(s.MarginWarn)};\n");
        sb.Append($"input double GARRADEX_Dash_MarginLock = {Num(s.MarginLock)};\n");
        sb.Append($"input double GARRADEX_Dash_MaxRiskPct = {Num(s.MaxRisk)};\n");
        sb.Append($"input int    GARRADEX_Dash_PosX = {s.PosX};\n");
        sb.Append($"input int    GARRADEX_Dash_PosY = {s.PosY};\n");
        sb.Append($"input int    GARRADEX_Dash_Width = {s.Width};\n");
        sb.Append($"input int    GARRADEX_Dash_TimerSec = {s.Timer};\n");
        sb.Append($"input int    GARRADEX_Dash_Theme = {s.ThemeIndex};\n");
        sb.Append($"input int    GARRADEX_Dash_DefaultTab = {s.DefaultTab};\n");
        sb.Append($"input int    GARRADEX_Dash_StatusSec = {s.StatusDuration};\n");
        sb.Append($"input bool   GARRADEX_Dash_KillSwitch = {Bool(s.KillSwitch)};\n");
        sb.Append($"input bool   GARRADEX_Dash_Persist = {Bool(s.Persist)};\n");
        sb.Append($"input bool   GARRADEX_Dash_StatusBar = {Bool(s.StatusBar)};\n");
        sb.Append($"input bool   GARRADEX_Dash_TiledStart = {Bool(s.TiledStart)};\n");
        return sb.ToString();
    }

    /// <summary>The inlined library, its one global object and the kill-switch check the entry gate calls.</summary>
    public string EmitDashImpl(string mqhSource) => mqhSource.TrimEnd() + "\n" + ObjectDeclaration + "\n" + EntriesAllowed;

    /// <summary>
    /// Stops new entries while the panel's kill switch is on: the check goes where the enhancement
    /// gate sits, before the first order send.
    /// </summary>
    public string GateEntries(string code)
    {
        const string gate = "if(!GARRADEX_Dash_EntriesAllowed()) { Print(\"[GARRADEX_Dash] Entry blocked by the kill switch.\"); return; }\n";
        return MoneyManagementInjector.InsertBeforeFirstOrderSend(code, gate);
    }

    /// <summary>Statements for the end of OnInit: start the panel with the strategy names and its timer.</summary>
    public string EmitOnInitWiring(string target, IEnumerable<string?> strategyNames, DashboardSettings s)
    {
        // Blank names become "(unnamed)", and each name is escaped and quoted, giving an
        // initializer such as {"A","(unnamed)"}. With no names at all, the panel Name fills the
        // one slot so the MQL5 array is never empty.
        var names = strategyNames.Select(n => "\"" + Esc(string.IsNullOrWhiteSpace(n) ? "(unnamed)" : n!) + "\"").ToList();
        if (names.Count == 0)
            names.Add("\"" + Esc(s.Name) + "\"");
        // The title falls back from the DisplayName setting to "Portfolio" for the portfolio
        // target, or to Name otherwise. At run time a non-empty GARRADEX_Dash_DisplayName input
        // still overrides it, and MathMax keeps the timer at one second or more.
        string title = string.IsNullOrWhiteSpace(s.DisplayName) ? (target == "portfolio" ? "Portfolio" : s.Name) : s.DisplayName;
        return "   if(GARRADEX_Dash_Enable)\n     {\n"
            + $"      string garradex_dash_names[] = {{{string.Join(",", names)}}};\n"
            + $"      GARRADEX_Dashboard.Init(GARRADEX_Dash_DisplayName != \"\" ? GARRADEX_Dash_DisplayName : \"{Esc(title)}\", garradex_dash_names);\n"
            + "      EventSetTimer(MathMax(1, GARRADEX_Dash_TimerSec));\n     }\n";
    }

    public string EmitOnTimerWiring() =>
        "void OnTimer()\n  {\n   if(GARRADEX_Dash_Enable) GARRADEX_Dashboard.OnTimer();\n  }\n";

    public string EmitOnChartEventWiring() =>
        "void OnChartEvent(const int id,const long &lparam,const double &dparam,const string &sparam)\n  {\n"
        + "   if(GARRADEX_Dash_Enable) GARRADEX_Dashboard.OnChartEvent(id,lparam,dparam,sparam);\n  }\n";

    /// <summary>
    /// Single-EA wiring by text surgery: inputs after the last input line, the library before
    /// OnInit, the start before OnInit's last return, the stop at the top of OnDeinit, OnTimer /
    /// OnChartEvent added or joined to existing ones, and the kill-switch gate before the entry. A
    /// source that already holds the panel is returned unchanged.
    /// </summary>
    public string DashInject(string source, DashboardSettings s, string mqhSource, string target, IEnumerable<string> strategyLabels)
    {
        // Line ends are unified to LF first because the later regexes and the '\n' line scans
        // assume LF.
        string code = source.Replace("\r\n", "\n");
        if (code.Contains(ObjectDeclaration, StringComparison.Ordinal))
            return code;

        // Inputs go after the last input declaration line so they join the EA's input list. With
        // no input line they go at position 0.
        var inputs = Regex.Matches(code, @"^[ \t]*(?:static[ \t]+)?input[ \t][^\n]*\n", RegexOptions.Multiline);
        int inputsAt = inputs.Count > 0 ? inputs[^1].Index + inputs[^1].Length : 0;
        code = code.Insert(inputsAt, EmitDashInputs(s));

        // Only an OnInit starting at column 0 counts here. Without one, the text comes back with
        // just the inputs added.
        var onInit = Regex.Match(code, @"^int\s+OnInit\s*\(\s*(?:void)?\s*\)", RegexOptions.Multiline);
        if (!onInit.Success)
            return code;
        code = code.Insert(onInit.Index, EmitDashImpl(mqhSource) + "\n");

        // The body is located again because inserting the library moved every later index.
        var (initStart, initEnd) = Body(code, @"^int\s+OnInit\s*\(\s*(?:void)?\s*\)\s*\{");
        // Searches backward from OnInit's closing brace over the body for the last "return". The
        // wiring goes at the start of that line so it runs before init returns. When no return
        // lies inside the body, ret is -1 and the wiring goes just before the closing brace.
        int ret = code.LastIndexOf("return", initEnd, initEnd - initStart, StringComparison.Ordinal);
        int lineStart = code.LastIndexOf('\n', Math.Max(ret, initStart)) + 1;
        code = code.Insert(ret > initStart ? lineStart : initEnd, EmitOnInitWiring(target, strategyLabels, s));

        // The stop statements go first in an existing column-0 OnDeinit; otherwise a new OnDeinit
        // containing them is appended.
        const string stop = "\n   if(GARRADEX_Dash_Enable) { EventKillTimer(); GARRADEX_Dashboard.Deinit(); }";
        var deinit = Regex.Match(code, @"^void\s+OnDeinit\s*\([^)]*\)\s*\{", RegexOptions.Multiline);
        code = deinit.Success
            ? code.Insert(deinit.Index + deinit.Length, stop)
            : code + "\nvoid OnDeinit(const int reason)\n  {" + stop + "\n  }\n";

        // Each handler gets the dashboard call as the first statement of an existing column-0
        // definition, or the whole handler is appended at the end of the text.
        code = JoinHandler(code, @"void\s+OnTimer\s*\(\s*(?:void)?\s*\)\s*\{", "\n   if(GARRADEX_Dash_Enable) GARRADEX_Dashboard.OnTimer();", EmitOnTimerWiring());
        code = JoinHandler(code, @"void\s+OnChartEvent\s*\([^)]*\)\s*\{", "\n   if(GARRADEX_Dash_Enable) GARRADEX_Dashboard.OnChartEvent(id,lparam,dparam,sparam);", EmitOnChartEventWiring());
        return GateEntries(code);
    }

    private static string JoinHandler(string code, string pattern, string call, string whole)
    {
        var m = Regex.Match(code, "^" + pattern, RegexOptions.Multiline);
        return m.Success ? code.Insert(m.Index + m.Length, call) : code.TrimEnd() + "\n\n" + whole;
    }

    /// <summary>Start (after the opening brace) and end (the closing brace) of the first body matching the pattern.</summary>
    private static (int Start, int End) Body(string code, string pattern)
    {
        // The match is not checked; DashInject calls this only after finding OnInit. Counting
        // starts at depth 1 after the opening brace and the loop stops one past the closing brace,
        // hence i - 1. Braces inside strings or comments are counted as well.
        var m = Regex.Match(code, pattern, RegexOptions.Multiline);
        int depth = 1, i = m.Index + m.Length;
        for (; i < code.Length && depth > 0; i++)
        {
            if (code[i] == '{') depth++;
            else if (code[i] == '}') depth--;
        }

        return (m.Index + m.Length, i - 1);
    }

    /// <summary>
    /// A value already of type T is returned as is. Otherwise Convert.ChangeType uses the invariant
    /// culture, so "1.5" reads as 1.5 on any locale, and any conversion exception yields the
    /// fallback.
    /// </summary>
    private static T Read<T>(IReadOnlyDictionary<string, object?> values, string key, T fallback)
    {
        if (!values.TryGetValue(key, out var v) || v is null)
            return fallback;
        try
        {
            return v is T t ? t : (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture);
        }
        catch
        {
            return fallback;
        }
    }

    private static string Bool(bool v) => v ? "true" : "false";

    /// <summary>
    /// Prints one to four decimals with a dot separator: 5 gives "5.0" and 0.333333 gives "0.3333",
    /// so MQL5 always reads a double literal.
    /// </summary>
    private static string Num(double v) => v.ToString("0.0###", CultureInfo.InvariantCulture);

    private static string Esc(string v) => MoneyManagementInjector.EscapeMqlString(v);
}

/*
 * Tests the money-management and enhancement injection into EA source, and the description-line
 * budget of the metadata service. The injection tests run the injector on its own output and
 * require each marker, input and hook exactly once in both results, so a second run must replace
 * rather than append its suite. Undeclared scans the generated code for runtime names that are
 * used but never declared, and the portfolio tests reuse it.
 */
using System.Text.RegularExpressions;
using AlraRen.Engine.EaEnhancement;
using Xunit;

namespace AlraRen.Tests;

public class MoneyManagementTests
{
    /// <summary>
    /// Escaping makes this a count of the literal text; matches do not overlap.
    /// </summary>
    private static int Count(string code, string text) => Regex.Matches(code, Regex.Escape(text)).Count;

    /// <summary>
    /// Keys are case-insensitive; method 1 with 2 percent equity risk and the spread filter, with
    /// the dashboard switched by the argument.
    /// </summary>
    private static Dictionary<string, object?> Options(bool dashboard) => new(StringComparer.OrdinalIgnoreCase)
    {
        ["mm_Enable"] = true, ["mm_Method"] = 1, ["mm_RiskPctEquity"] = 2.0, ["enh_Spread"] = true,
        ["enh_Dashboard"] = dashboard, ["mmDashboard_DefOn"] = true, ["enh_Dash_Name"] = "GX_Dash",
    };

    [Fact]
    public void MoneyManagementIsInjectedOnceAndSizesTheEntry()
    {
        var mm = new MoneyManagementInjector();
        var metadata = new MetadataService();
        // The metadata lines carry an icon and two description lines, which the loop below expects
        // once each after injection.
        string meta = metadata.BuildMetaPropertyLines("logo.ico", true, "local", new[] { "Line one", "Line two" }, true, "practical");

        string once = metadata.WaitForMMInject(Samples.NettingEa, "single", mm, Options(false), meta).Code;
        // The second run takes the first run's output, so the loop proves nothing was duplicated.
        string twice = metadata.WaitForMMInject(once, "single", mm, Options(false), meta).Code;

        foreach (string code in new[] { once, twice })
        {
            Assert.Equal(1, Count(code, "// GARRADEX_MM_SUITE_INJECTED"));
            Assert.Equal(1, Count(code, "bool GARRADEX_TickCache()"));
            Assert.Equal(1, Count(code, "input int    NHS_MM_Method = 1;"));
            Assert.Equal(1, Count(code, "actionTrade.EntryAmount = NHS_MM_ComputeLot(Stop_Loss);"));
            Assert.Equal(1, Count(code, "if(!NHS_Spread_OK()) return;"));
            Assert.Equal(1, Count(code, "#property icon \"logo.ico\""));
            Assert.Equal(1, Count(code, "#property description \"Line two\""));
        }

        Assert.Equal(Count(once, "{"), Count(once, "}"));
    }

    [Fact]
    public void DashboardInputsObjectAndEventWiringAppearOnce()
    {
        var mm = new MoneyManagementInjector();
        string once = mm.MmDoInject(Samples.NettingEa, "single", Options(true)).Code;
        string twice = mm.MmDoInject(once, "single", Options(true)).Code;

        foreach (string code in new[] { once, twice })
        {
            Assert.Equal(1, Count(code, "input bool   GARRADEX_Dash_Enable = true;"));
            Assert.Equal(1, Count(code, "input string GARRADEX_Dash_Name = \"GX_Dash\";"));
            Assert.Equal(1, Count(code, "CGarradexDashboard GARRADEX_Dashboard;"));
            Assert.Equal(1, Count(code, "GARRADEX_Dashboard.Init("));
            Assert.Equal(1, Count(code, "void OnTimer()"));
            Assert.Equal(1, Count(code, "GARRADEX_Dashboard.OnChartEvent(id,lparam,dparam,sparam);"));
            Assert.Equal(1, Count(code, "GARRADEX_Dashboard.Deinit();"));
        }

        // The panel's Init call must lie inside OnInit, after its start and before its success
        // return.
        int init = once.IndexOf("GARRADEX_Dashboard.Init(", StringComparison.Ordinal);
        Assert.True(init > once.IndexOf("int OnInit()", StringComparison.Ordinal) && init < once.IndexOf("return(INIT_SUCCEEDED);", StringComparison.Ordinal));
    }

    /// <summary>
    /// Names of the enhancement runtime (g_garradex_, NHS_, GARRADEX_, ENH_) that the code uses,
    /// outside comments and strings, but never declares.
    /// </summary>
    internal static IEnumerable<string> Undeclared(string code)
    {
        // Line comments and double-quoted strings, escapes included, become a space so names
        // inside them are neither used nor declared; block comments stay.
        code = Regex.Replace(code, @"//[^\n]*|""(?:[^""\\\n]|\\.)*""", " ");
        // Group 1 takes names after #define, struct, class or enum; group 2 takes a name after a
        // type word and spaces, * or &, when followed by = ; ( [ , or ), which covers variables,
        // parameters and function definitions, as in "double NHS_Lot = 0.1;" giving NHS_Lot. The
        // lookahead keeps "return NHS_x;" from counting. Enum members come from each enum body,
        // and joining both groups works because only one of them matches.
        var declared = Regex.Matches(code, @"(?:#define|\b(?:struct|class|enum))\s+(\w+)|\b(?!return\b|else\b|case\b)[A-Za-z_]\w*[\s*&]+(\w+)\s*[=;(\[,)]")
            .Concat(Regex.Matches(code, @"\benum\s+\w+\s*\{[^}]*\}").SelectMany(e => Regex.Matches(e.Value, @"[{,]\s*(\w+)")))
            .Select(m => m.Groups[1].Value + m.Groups[2].Value).ToHashSet();
        // Any name with one of the four prefixes that is not in the declared set is returned once.
        return Regex.Matches(code, @"\b(?:g_garradex_|NHS_|GARRADEX_|ENH_)\w+").Select(m => m.Value).Where(n => !declared.Contains(n)).Distinct();
    }

    [Fact]
    public void TheCardsOptionsReachTheSuiteUnderTheirOwnKeysAndEveryNameIsDeclared()
    {
        // Copies the dashboard options and adds the card options, each with a value other than its
        // default so the assertions can find it.
        var options = new Dictionary<string, object?>(Options(true))
        {
            ["mm_AllowMartingale"] = true, ["mm_MartSeparateByDir"] = true, ["enh_Win"] = true, ["enh_Loss"] = true,
            ["mm_PropMode"] = 1, ["mm_MartMaxRiskReset"] = 250.0, ["mm_MartScopeMode"] = 1, ["mm_MartSlPtsFallback"] = 800,
            ["enh_LotCap"] = true, ["enh_LotCap_MaxLots"] = 2.5, ["enh_Session"] = true, ["enh_Sess_StartH"] = 7, ["enh_Sess_EndH"] = 19,
            ["enh_Cooldown"] = true, ["enh_Cooldown_Secs"] = 90, ["enh_ConsecHalt"] = true, ["enh_ConsecHalt_Count"] = 4,
            ["enh_News"] = true, ["enh_News_Before"] = 45, ["enh_News_After"] = 15, ["enh_ATRSL"] = true, ["enh_ATRSL_Period"] = 21,
            ["enh_ATRSL_Multiplier"] = 2.5, ["enh_ATRTSL"] = true, ["enh_ATRTSL_Multiplier"] = 0.5, ["enh_OpenPricesOpt"] = true,
        };
        // An empty DoEntryTrade gives the direction hook a body to land in; the last expected line
        // checks that it was written there.
        string ea = Samples.NettingEa + "\nvoid StrategyTrader::DoEntryTrade(TradeDirection tradeDir)\n  {\n  }\n";
        var mm = new MoneyManagementInjector();

        // Injected twice: the second run takes the first one's suite and direction hook out first.
        string code = mm.MmDoInject(mm.MmDoInject(ea, "single", options).Code, "single", options).Code;

        // Each assignment must appear once, which shows every option reached its own setting, as
        // enh_Sess_StartH 7 becoming NHS_Session_StartHour = 7; 250.0 is expected written as 250.
        foreach (var line in new[]
        {
            "NHS_MM_PropMode = 1;", "NHS_MM_MartMaxRiskReset = 250;", "NHS_MM_MartSlPtsFallback = 800;", "NHS_MM_MartScopeMode = 1;",
            "NHS_LotCap_Max = 2.5;", "NHS_Session_StartHour = 7;", "NHS_Session_EndHour = 19;", "NHS_Cooldown_Secs = 90;",
            "NHS_ConsecHalt_MaxLosses = 4;", "NHS_News_MinutesBefore = 45;", "NHS_News_MinutesAfter = 15;", "GARRADEX_ATR_Period = 21;",
            "GARRADEX_ATRSL_Mult = 2.5;", "GARRADEX_ATRTSL_Mult = 0.5;", "NHS_TestOpenPricesOnly = true;",
            "g_garradex_mm_mart_last_dir = (tradeDir == TradeDirection_Long)",
        })
            Assert.True(Count(code, line) == 1, line);
        Assert.Equal([], Undeclared(code));
        // Every panel input is read by the panel.
        foreach (Match input in Regex.Matches(code, @"input \w+\s+(GARRADEX_Dash_\w+)"))
            Assert.True(Count(code, input.Groups[1].Value) > 1, input.Groups[1].Value);
        // The panel's entry gate must come before the buy order is sent, so a disabled panel stops
        // entries.
        Assert.True(code.IndexOf("if(!GARRADEX_Dash_EntriesAllowed()) {", StringComparison.Ordinal) < code.IndexOf("actionTrade.ManageOrderSend(OP_BUY", StringComparison.Ordinal));
    }

    [Fact]
    public void DescriptionLinesStayWithinTheMql5Budget()
    {
        var metadata = new MetadataService();
        var lines = new[] { new string('a', 300), new string('b', 200) };

        // 300 + 200 characters plus one separator give 501 used; with 10 remaining the "practical"
        // budget is 511.
        var (used, remaining, count, over, _) = metadata.UpdateDescBudget(lines, "practical");
        Assert.Equal((501, 10, 2, false), (used, remaining, count, over));
        // The 15-character line would need 501 + 1 + 15 = 517 > 511 and is refused; "fits\tin"
        // needs 501 + 1 + 7 = 509 and is added.
        Assert.Equal(2, metadata.AddDescLine(lines, "practical", "a line too long").Count);
        Assert.Equal(3, metadata.AddDescLine(lines, "practical", "fits\tin").Count);

        // A 600-character line is cut to the 511 budget, and the following line is left empty
        // because nothing remains.
        var cut = metadata.NormalizeDescLines(new[] { new string('a', 600), "next" }, "practical");
        Assert.Equal(new[] { 511, 0 }, cut.Select(l => l.Length));
    }
}

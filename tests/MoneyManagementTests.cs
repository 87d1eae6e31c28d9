using System.Text.RegularExpressions;
using AlraRen.Engine.EaEnhancement;
using Xunit;

namespace AlraRen.Tests;

public class MoneyManagementTests
{
    private static int Count(string code, string text) => Regex.Matches(code, Regex.Escape(text)).Count;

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
        string meta = metadata.BuildMetaPropertyLines("logo.ico", true, "local", new[] { "Line one", "Line two" }, true, "practical");

        string once = metadata.WaitForMMInject(Samples.NettingEa, "single", mm, Options(false), meta).Code;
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

        int init = once.IndexOf("GARRADEX_Dashboard.Init(", StringComparison.Ordinal);
        Assert.True(init > once.IndexOf("int OnInit()", StringComparison.Ordinal) && init < once.IndexOf("return(INIT_SUCCEEDED);", StringComparison.Ordinal));
    }

    [Fact]
    public void DescriptionLinesStayWithinTheMql5Budget()
    {
        var metadata = new MetadataService();
        var lines = new[] { new string('a', 300), new string('b', 200) };

        var (used, remaining, count, over, _) = metadata.UpdateDescBudget(lines, "practical");
        Assert.Equal((501, 10, 2, false), (used, remaining, count, over));
        Assert.Equal(2, metadata.AddDescLine(lines, "practical", "a line too long").Count);
        Assert.Equal(3, metadata.AddDescLine(lines, "practical", "fits\tin").Count);

        var cut = metadata.NormalizeDescLines(new[] { new string('a', 600), "next" }, "practical");
        Assert.Equal(new[] { 511, 0 }, cut.Select(l => l.Length));
    }
}

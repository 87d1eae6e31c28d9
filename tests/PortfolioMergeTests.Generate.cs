/*
 * Tests generating one portfolio EA from the imported sample and second EA, with and without
 * enhancements, and the refusal of a file whose strategy function cannot be found. AssertOnce
 * checks that framework classes, OnInit, strategy functions and enhancement blocks appear exactly
 * once, so merging must not copy shared code from each file. The last test also checks that the
 * portfolio is recognized and accepts a protection block at the start of OnInit.
 */
using System.Text.RegularExpressions;
using AlraRen.Engine.EaEnhancement;
using Xunit;

namespace AlraRen.Tests;

public partial class PortfolioMergeTests
{
    /// <summary>
    /// Counts literal occurrences and names the offending text on failure.
    /// </summary>
    private static void AssertOnce(string code, params string[] texts)
    {
        foreach (var text in texts)
            Assert.True(Regex.Matches(code, Regex.Escape(text)).Count == 1, text);
    }

    [Fact]
    public void TwoEasMergeIntoOnePortfolioEa()
    {
        var files = Import(Samples.SecondEa);
        var service = new IndicatorAndFrameworkService();
        // With base magic 5000 the two strategies get 5000 and 5001, as the diagnostics below
        // confirm.
        var code = service.Generate(files, new PortfolioGenerateOptions { BaseMagic = 5000 });

        // The newline after GetStrategy_1's signature makes it match the definition, not a call;
        // each strategy's magic is the base plus its zero-based index.
        AssertOnce(code, "class ActionTrade", "class StrategyManager", "int OnInit()", "#define PORTFOLIO_SIZE 2",
            "strategy.StrategyName=\"Sample Strategy\"", "strategy.StrategyName=\"Second Strategy\"",
            "Strategy *GetStrategy_1(int overrideMagic)\n", "case 1: return GetStrategy_1(Base_Magic_Number + 1);",
            "g_traders[0].SetMagic(Base_Magic_Number + 0);", "g_traders[1].SetMagic(Base_Magic_Number + 1);");
        Assert.Contains("static input int    Base_Magic_Number     = 5000;", code);
        // The per-file StrategyManager::GetStrategy must be replaced by the numbered functions.
        Assert.DoesNotContain("StrategyManager::GetStrategy", code);
        var diagnostics = service.RunDiagnostics(files, 5000);
        Assert.DoesNotContain(diagnostics, d => d.Level == "err");
        // DiagnosticItem is compared by value, so level and message must match exactly.
        Assert.Contains(new DiagnosticItem("ok", "Portfolio magics assigned: 5000, 5001."), diagnostics);
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    [InlineData(true, true)]
    public void WithEnhancementsOnEachBlockAppearsOnce(bool multiSymbol, bool multiTimeframe)
    {
        // Every combination of multi-symbol and multi-timeframe is run with the same enhancement
        // and dashboard options.
        var opts = new PortfolioGenerateOptions
        {
            EnhancementOptions = new Dictionary<string, object> { ["mm_Enable"] = true, ["enh_DD"] = true, ["enh_PerStratCap"] = true, ["enh_Spread"] = true },
            PortfolioDashboard = new DashboardSettings { Enabled = true },
            MultiSymbol = multiSymbol ? new MultiSymbolSettings() : MultiSymbolSettings.Disabled,
            MultiTimeframe = new MultiTimeframeSettings { Enabled = multiTimeframe, Timeframes = ["M15", "H1"] },
        };
        var code = new IndicatorAndFrameworkService().Generate(Import(Samples.SecondEa), opts);

        AssertOnce(code, "ENHANCEMENT SUITE — INPUTS", "ENHANCEMENT SUITE — HELPERS", "bool GARRADEX_TickCache()",
            "ADVANCED PORTFOLIO ENHANCEMENTS", "enum ENUM_DD_COOLDOWN_MODE", "input bool   GARRADEX_Dash_Enable",
            "void OnTimer()", "int OnInit()", "class ActionTrade\n");
        // The sized entry is expected twice, once for each merged EA.
        Assert.Equal(2, Regex.Matches(code, Regex.Escape("EntryAmount = GARRADEX_MM_ComputeLot();")).Count);
        Assert.Equal([], MoneyManagementTests.Undeclared(code));
    }

    [Fact]
    public void AFileWithoutGetStrategyIsRefused()
    {
        // Renaming the function leaves the second file without GetStrategy; the diagnostic numbers
        // it [1] as the second file from zero.
        var files = Import(Samples.SecondEa.Replace("StrategyManager::GetStrategy", "StrategyManager::Build"));
        var service = new IndicatorAndFrameworkService();

        Assert.Contains(new DiagnosticItem("err", "[1] B.mq5: Cannot extract GetStrategy — file may be truncated."), service.RunDiagnostics(files, 5000));
        var ex = Assert.Throws<InvalidOperationException>(() => service.Generate(files, new PortfolioGenerateOptions()));
        Assert.Equal("Cannot extract GetStrategy from B.mq5", ex.Message);
    }

    [Fact]
    public void TheGeneratedPortfolioIsRecognizedAndProtected()
    {
        var code = new IndicatorAndFrameworkService().Generate(Import(Samples.SecondEa), new PortfolioGenerateOptions());
        var service = ProtectionTests.Activated();
        var options = new Dictionary<string, object?>();
        var target = CommercialEaProtectionAdapter.Analyze(code, new SelnotoMql5EaRecognizer());

        Assert.True(target.Recognized, string.Join(" ", target.Diagnostics));
        var block = service.ProtBuildProtectionBlock("123456", "Portfolio", "MONTHLY", 2_000_000_000, service.RName("nonce", "8"), "Lic", options);
        // The licence check must be the first statement of OnInit and fail the init on refusal.
        Assert.Matches(@"int OnInit\(\)\s*\{\s*if\(!ProtCheckInit\(\)\) return\(INIT_FAILED\);",
            CommercialEaProtectionAdapter.Inject(service, target, code, block, "Lic", "Portfolio", options).Code);
        // Renaming the StrategyManager class is enough for the recognizer to refuse the code.
        Assert.False(new SelnotoMql5EaRecognizer().Analyze(code.Replace("class StrategyManager {", "class StrategyRouter {")).IsRecognized);
    }
}

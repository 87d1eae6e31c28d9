/*
 * Tests the multi-symbol emitter for a single EA and for a portfolio EA, and its combination with
 * multiple timeframes. PortfolioEa is built from the sample so the portfolio target has the base
 * magic, size define, active index, numbered strategy function and trader array it rewrites. Each
 * result is checked by the validator, which fails a test only on diagnostics that start with
 * "ERROR:".
 */
using AlraRen.Engine.EaEnhancement;
using Xunit;

namespace AlraRen.Tests;

public class MultiSymbolTests
{
    /// <summary>The sample EA turned into a two-strategy portfolio: PORTFOLIO_SIZE, Base_Magic_Number, g_activeStrategyIndex, GetStrategy_N, g_traders.</summary>
    private static readonly string PortfolioEa = Samples.NettingEa[..Samples.NettingEa.IndexOf("ActionTrade *actionTrade;", StringComparison.Ordinal)]
        .Replace("static input int Magic_Number = 1234; // Magic number", "static input int Base_Magic_Number = 5000;\n#define PORTFOLIO_SIZE 2\nint g_activeStrategyIndex = 0;") + """
Strategy *GetStrategy_1(int overrideMagic) { return(new Strategy()); }
ActionTrade *g_traders[PORTFOLIO_SIZE];

int OnInit()
  {
   for(int i=0; i<PORTFOLIO_SIZE; i++) { g_activeStrategyIndex=i; g_traders[i]=new ActionTrade(); Print("Magic ", Base_Magic_Number + i); }
   return(INIT_SUCCEEDED);
  }

void OnTick() { for(int i=0; i<PORTFOLIO_SIZE; i++) if(g_traders[i]!=NULL) g_traders[i].ManageOrderSend(OP_BUY,Entry_Amount); }
void OnTrade() { for(int i=0; i<PORTFOLIO_SIZE; i++) if(g_traders[i]!=NULL) g_traders[i].OnTrade(); }
void OnDeinit(const int reason) { for(int i=0; i<PORTFOLIO_SIZE; i++) if(g_traders[i]!=NULL) { delete g_traders[i]; g_traders[i]=NULL; } }
""";

    private static void AssertValid(string code, MultiSymbolTarget target)
        => Assert.DoesNotContain(MultiSymbolSourceValidator.Validate(code, target), d => d.StartsWith("ERROR:", StringComparison.Ordinal));

    [Fact]
    public void SingleEaTradesTheSymbolListFromOneChart()
    {
        // "eurusd, GBPUSD,EURUSD" must become "eurusd,GBPUSD": spaces are trimmed and the repeated
        // EURUSD is dropped without regard to case, keeping the first spelling.
        var result = MultiSymbolEmitter.Apply(Samples.NettingEa, new MultiSymbolSettings { SymbolList = "eurusd, GBPUSD,EURUSD" }, MultiSymbolTarget.Single);

        Assert.True(result.Changed);
        AssertValid(result.Code, MultiSymbolTarget.Single);
        Assert.Contains("input string NHSMS_SymbolList = \"eurusd,GBPUSD\";", result.Code);
        Assert.Contains("if(!PositionSelect(NHSMS_CurrentSymbol()))", result.Code);
        Assert.Contains("int NHSMS_EngineOnInit() {", result.Code);
        // The sample's own deletion of actionTrade must be gone from the output.
        Assert.DoesNotContain("delete actionTrade", result.Code);
    }

    [Fact]
    public void DisabledOrAlreadyPresentLeavesTheSourceUnchanged()
    {
        var disabled = MultiSymbolEmitter.Apply(Samples.NettingEa, MultiSymbolSettings.Disabled, MultiSymbolTarget.Single);
        Assert.False(disabled.Changed);
        Assert.Equal(Samples.NettingEa, disabled.Code);

        // Default settings are enabled, unlike MultiSymbolSettings.Disabled, so the first run
        // changes the code and the second must find it already present.
        var once = MultiSymbolEmitter.Apply(Samples.NettingEa, new MultiSymbolSettings(), MultiSymbolTarget.Single).Code;
        var twice = MultiSymbolEmitter.Apply(once, new MultiSymbolSettings(), MultiSymbolTarget.Single);
        Assert.False(twice.Changed);
        Assert.Equal(once, twice.Code);
        Assert.Contains(twice.Diagnostics, d => d.Contains("already present", StringComparison.Ordinal));
    }

    [Fact]
    public void PortfolioEngineOwnsAFlatSymbolByStrategyRegistry()
    {
        // The portfolio target is run with 2 as the last argument, matching the two-slot
        // PortfolioEa.
        var result = MultiSymbolEmitter.Apply(PortfolioEa, new MultiSymbolSettings(), MultiSymbolTarget.Portfolio, 2);

        AssertValid(result.Code, MultiSymbolTarget.Portfolio);
        Assert.Contains("#define PORTFOLIO_SIZE 2", result.Code);
        // Traders now live in a flat array indexed by symbol and strategy, and magics come from
        // NHSMS_StrategyMagic, so the old g_traders array must be gone.
        Assert.Contains("NHSMS_ActionTrades[NHSMS_FlatIndex(NHSMS_CurrentIndex,i)]=new ActionTrade();", result.Code);
        Assert.Contains("Print(\"Magic \", (int)NHSMS_StrategyMagic(i));", result.Code);
        Assert.DoesNotContain("g_traders", result.Code);
        // The plain sample has no portfolio structure, so asking for the portfolio target throws.
        Assert.Throws<InvalidOperationException>(() => MultiSymbolEmitter.Apply(Samples.NettingEa, new MultiSymbolSettings(), MultiSymbolTarget.Portfolio, 2));
    }

    [Theory]
    [InlineData(MultiSymbolTarget.Single)]
    [InlineData(MultiSymbolTarget.Portfolio)]
    public void CombinedWithMultiTimeframePatchesEveryMultiSymbolContractText(MultiSymbolTarget target)
    {
        var source = target == MultiSymbolTarget.Portfolio ? PortfolioEa : Samples.NettingEa;
        var result = MultiSymbolMultiTimeframeEmitter.Apply(source, new MultiSymbolSettings(), new MultiTimeframeSettings { Enabled = true, Timeframes = ["M15", "H1"] }, target, 2);

        Assert.True(result.Changed);
        Assert.All(result.Diagnostics, d => Assert.False(d.StartsWith("ERROR:", StringComparison.Ordinal), d));
        AssertValid(result.Code, target);
        // Every text the combined emitter patches must have been found and rewritten.
        foreach (var unpatched in new[] { "NHSMS_CurrentPeriod() { return (ENUM_TIMEFRAMES)_Period; }", "(ENUM_TIMEFRAMES)_Period)", "NHSMS_Symbols[i].State", "NHSMS_Symbols[si].State", "].LastTickMsc", "].LastHistoryRetry", "int NHSMS_MSF_BaseOnInit() { NHSMS_BuildSymbolTable();" })
            Assert.DoesNotContain(unpatched, result.Code);
        Assert.Contains("StopRequested || NHSMS_MSF_EngineState[", result.Code);
        Assert.Contains("+\"#TF\"+", result.Code);
        // The action index is taken from the flat index for the portfolio and directly from the
        // symbol index for a single EA.
        Assert.Contains(target == MultiSymbolTarget.Portfolio ? "NHSMS_ActionTrades[NHSMS_MSF_ActionIndexFromFlat(NHSMS_FlatIndex(" : "NHSMS_ActionTrades[NHSMS_MSF_ActionIndex(i,-1)]", result.Code);
        Assert.Contains("bool NHSMS_OpenPricesFastMode() { return false; }", result.Code);
    }
}

/*
 * Decides whether MQL5 source is a SELNOTO Pro EA by matching a fixed set of regex anchors, plus
 * either a valid single-strategy analysis or a portfolio StrategyManager dispatcher. The hedging
 * engine normalises the source once, and that same text feeds every check. Each failed check adds
 * a "Missing …" line, and recognition means no such line was added. Informational lines are
 * appended only after that, so a recognised result still carries diagnostics.
 */
using System.Text.RegularExpressions;

namespace AlraRen.Engine.EaEnhancement;

/// <summary>Whether a source is a SELNOTO Pro MQL5 EA, and the findings shown to the user.</summary>
public sealed record SelnotoSourceAnalysis(bool IsRecognized, IReadOnlyList<string> Diagnostics);

/// <summary>
/// Recognizes a SELNOTO Pro MQL5 EA by the framework anchors the enhancement services rely on,
/// and the portfolio EA that <see cref="IndicatorAndFrameworkService.Generate"/> emits from such EAs
/// (Base_Magic_Number, GetStrategy_N behind one StrategyManager dispatcher).
/// </summary>
public sealed class SelnotoMql5EaRecognizer
{
    /// <summary>
    /// The name doubles as the text of the "Missing …" diagnostic, and the Magic_Number pattern
    /// also accepts Base_Magic_Number so portfolio EAs pass.
    /// </summary>
    private static readonly (string Name, Regex Pattern)[] Anchors =
    [
        ("class ActionTrade", new(@"\bclass\s+ActionTrade\b")),
        ("class Position", new(@"\bclass\s+Position\b")),
        ("ActionTrade::SetAggregatePosition", new(@"\bSetAggregatePosition\s*\(")),
        ("ActionTrade::ManageOrderSend", new(@"\bManageOrderSend\s*\(")),
        ("ActionTrade::DetectPositionClosing", new(@"\bDetectPositionClosing\s*\(")),
        ("static input int Magic_Number", new(@"\bstatic\s+input\s+int\s+(?:Base_)?Magic_Number\b")),
        ("OnInit", new(@"\bint\s+OnInit\s*\(")),
        ("OnTick", new(@"\bvoid\s+OnTick\s*\(")),
        ("OnDeinit", new(@"\bvoid\s+OnDeinit\s*\(")),
    ];

    /// <summary>
    /// Requires GetStrategy(void) right after the public: that opens the class body, then, after
    /// any text across lines, GetStrategy_0(int overrideMagic) with its opening brace.
    /// </summary>
    private static readonly Regex PortfolioDispatcher = new(@"\bclass\s+StrategyManager\s*\{\s*public:\s*Strategy\s*\*\s*GetStrategy\s*\(\s*void\s*\)[\s\S]*?\bStrategy\s*\*\s*GetStrategy_0\s*\(\s*int\s+overrideMagic\s*\)\s*\{");

    private readonly HedgingConversionEngine _hedging = new();
    private readonly PortfolioMergeService _portfolio;

    public SelnotoMql5EaRecognizer()
    {
        // The merge service shares this hedging engine instance, which the field initialiser has
        // already created before this body runs.
        _portfolio = new PortfolioMergeService(_hedging);
    }

    public SelnotoSourceAnalysis Analyze(string source)
    {
        var code = _hedging.NormalizeSourceText(source);
        var analysis = _portfolio.PAnalyseEA(code);
        var diagnostics = Anchors.Where(a => !a.Pattern.IsMatch(code)).Select(a => "Missing " + a.Name + ".").ToList();
        // The dispatcher is consulted only when the single-strategy analysis is invalid, so source
        // that passes both is reported as one strategy.
        bool portfolio = !analysis.Valid && PortfolioDispatcher.IsMatch(code);
        if (!analysis.Valid && !portfolio) diagnostics.Add("Missing Strategy *StrategyManager::GetStrategy(void).");
        bool recognized = diagnostics.Count == 0;
        if (recognized)
        {
            if (portfolio) diagnostics.Add("Portfolio EA: StrategyManager dispatches GetStrategy_0…N by Base_Magic_Number + index.");
            else diagnostics.Add("Strategy: " + analysis.StrategyName + ", Magic_Number: " + analysis.Magic?.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".");
            if (_hedging.IsAlreadyHedged(code)) diagnostics.Add("HEDGING ACCOUNT PATCH header found: the EA is already hedged.");
        }
        return new SelnotoSourceAnalysis(recognized, diagnostics);
    }
}

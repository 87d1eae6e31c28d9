/*
 * Tests the conversion of a netting-account EA into hedging-account code through the enhancement
 * pipeline, the conversion engine, the basket and portfolio services and the recognizer. Most
 * tests start from Samples.NettingEa and check the output with substring or regex assertions.
 * Several run a conversion a second time on its own output and require identical text, so every
 * step must detect work it has already done. Files and ZIPs are written to the temp folder for the
 * paths that read from disk.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using AlraRen.Engine.EaEnhancement;
using Xunit;

namespace AlraRen.Tests;

public class HedgingTests
{
    /// <summary>
    /// The exact reverse branch, with its indentation and embedded newline, that the converted code
    /// keeps when FixAddReduce is off; the theory matches it character for character, so any change
    /// to the emitted spacing breaks that case.
    /// </summary>
    private const string ReverseLine = "                  else if(volume<orderLots)\n                     request.position=ticket; // Reverse";

    [Fact]
    public void EveryFixGivesMarkedCodeWithNoNettingIssueLeft()
    {
        // AutoHedge(777) both enables the fixes and sets the magic, and the PAnalyseEA check below
        // reads 777 back, so the magic must land where the portfolio analyser looks for it.
        var result = new EaEnhancementPipeline().Process(Samples.NettingEa, EnhancementOptions.AutoHedge(777));
        var code = result.Code;

        Assert.Contains("HEDGING ACCOUNT PATCH", code);
        Assert.Equal(10, result.Changes.Count); // magic, 8 fixes, header
        Assert.Equal(777, new PortfolioMergeService().PAnalyseEA(code).Magic);
        // The netting checks of IndicatorAndFrameworkService.RunDiagnostics(string).
        Assert.Contains("StrategyManager::GetStrategy", code);
        // Rejects any Ticket field still declared as long or int, with any whitespace between the
        // name and the semicolon.
        Assert.DoesNotMatch(@"\b(?:long|int)\s+Ticket\s*;", code);
        Assert.DoesNotContain("PositionSelect(_Symbol)", code);
        Assert.DoesNotContain("volume == orderLots", code);
        var findings = new HedgeBasketService().HAnalyzeFile(code).Select(f => f.Msg).ToArray();
        Assert.DoesNotContain("Float equality", findings);
        Assert.DoesNotContain("DetectPositionClosing reads stale position.Profit", findings);
        Assert.DoesNotContain("Ticket type long/int", findings);
        // Exactly one definition of the helper, so a fix that emits it must not add a second copy.
        Assert.Single(Regex.Matches(code, @"bool HedgeSelectOwnPosition\("));
        // Equal brace counts are only a rough balance check: braces inside strings or comments
        // count too.
        Assert.Equal(code.Count(c => c == '{'), code.Count(c => c == '}'));
    }

    [Fact]
    public void AnEaFileOverTheHedgeDropLimitIsRefusedByName()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("alraren-drop-").FullName, "Big.mq5");
        // SetLength gives a file of 8 * 1024 * 1024 + 1 = 8388609 bytes, one byte over the cap,
        // without writing any content.
        using (var f = File.Create(path)) f.SetLength(8L * 1024 * 1024 + 1);

        // The 8 MiB cap HandleHedgeDropAsync reads with; its message goes to the status line.
        var ex = Assert.Throws<InvalidDataException>(() => AlraRen.Engine.Shared.BoundedFileReader.ReadAllText(path, 8L * 1024L * 1024L));

        // The message names the file by its file name, not by the temp directory path.
        Assert.Contains("'Big.mq5' exceeds the 8 MiB", ex.Message);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ConvertingAgainChangesNothing(bool header)
    {
        // The with expression copies the options and changes only AddHeader, so idempotence is
        // checked both with and without the header.
        var options = EnhancementOptions.AutoHedge() with { AddHeader = header };
        var engine = new HedgingConversionEngine();
        var once = engine.RunHedgingConversion(Samples.NettingEa, options).Code;

        Assert.Equal(once, engine.RunHedgingConversion(once, options).Code);
        // A CRLF copy of the input must give exactly the LF result, so line endings cannot leak
        // into the output.
        Assert.Equal(once, engine.RunHedgingConversion(Samples.NettingEa.Replace("\n", "\r\n"), options).Code);
        // Each of these three steps, run alone on already converted code, must report no change at
        // all.
        foreach (var step in new Func<string, HedgingStepResult>[] { engine.HedgingAddIdentifierField, engine.HedgingBackfillIdentifierAssignments, engine.HedgingFixDetectPositionClosing })
            Assert.Null(step(once).Change);
    }

    [Theory]
    [InlineData(true, "close only the owned volume")]
    [InlineData(false, ReverseLine)]
    public void AddReduceFixAloneDecidesTheReverseBranch(bool addReduce, string expected)
    {
        var code = new HedgingConversionEngine().RunHedgingConversion(Samples.NettingEa, EnhancementOptions.AutoHedge() with { FixAddReduce = addReduce }).Code;
        Assert.Contains(expected, code);
        // The "// Adding" branch must be absent exactly when addReduce is true.
        Assert.Equal(addReduce, !code.Contains("request.position=ticket; // Adding"));
    }

    [Theory]
    [InlineData("script", false, "Missing class ActionTrade.")]
    [InlineData("netting", true, "Strategy: Sample Strategy, Magic_Number: 1234.")]
    [InlineData("hedged", true, "HEDGING ACCOUNT PATCH header found: the EA is already hedged.")]
    public void RecognizerAcceptsOnlyTheFrameworkEa(string kind, bool recognized, string finding)
    {
        // A script with only OnStart, the sample as it is, and the sample already passed through
        // AutoHedge.
        var source = kind switch
        {
            "script" => "#property script_show_inputs\nvoid OnStart()\n  {\n   Print(\"hi\");\n  }\n",
            "netting" => Samples.NettingEa,
            _ => new HedgingConversionEngine().AutoHedge(Samples.NettingEa),
        };
        var analysis = new SelnotoMql5EaRecognizer().Analyze(source);
        Assert.Equal(recognized, analysis.IsRecognized);
        // The finding must appear as this exact diagnostic text.
        Assert.Contains(finding, analysis.Diagnostics);
    }

    [Fact]
    public void BasketConvertsBothEasOfAZip()
    {
        // A GUID file name keeps parallel test runs from sharing the archive.
        var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var (name, text) in new[] { ("A.mq5", Samples.NettingEa), ("set/B.mq5", Samples.NettingEa.Replace("= 1234;", "= 99;").Replace("\n", "\r\n")) })
                using (var w = new StreamWriter(archive.CreateEntry(name).Open()))
                    w.Write(text);
        var basket = new HedgeBasketService();

        // The "_h" suffix builds the output names; with useBaseMagic false each EA keeps its own
        // magic, which the last assertion checks as 99 for B.
        var items = basket.HbRenderList(basket.HbIngestZip(zip), "_h", useBaseMagic: false)
            .Select(i => basket.Step(i, basket.HbCollectOpts(true, true, true, true, true, true))).ToArray();
        File.Delete(zip);

        Assert.Equal(["A_h.mq5", "B_h.mq5"], items.Select(i => i.OutputName));
        Assert.All(items, i => Assert.Equal("ok", i.Status));
        Assert.All(items, i => Assert.Contains("HEDGING ACCOUNT PATCH", i.OutputContent));
        Assert.Contains("static input int Magic_Number = 99;", items[1].OutputContent);
    }

    [Fact]
    public void BasketRecordsAnEaWithoutMagicAsFailed()
    {
        var basket = new HedgeBasketService();
        // Renaming the Magic_Number input leaves the basket nothing to read the magic from, so the
        // item must end as "err".
        var item = basket.HbAddRawFile(1, "NoMagic.mq5", Samples.NettingEa.Replace("Magic_Number", "Other_Input"));
        var done = basket.Step(item, EnhancementOptions.AutoHedge());
        Assert.Equal("err", done.Status);
        Assert.Contains("Magic_Number", done.Error);
    }

    [Fact]
    public void PortfolioImportAutoHedgesOnce()
    {
        var portfolio = new PortfolioMergeService();
        var first = portfolio.PReadFile("A.mq5", Samples.NettingEa);
        // Feeding the first result back in must be detected as already hedged and passed through
        // unchanged.
        var again = portfolio.PReadFile("A.mq5", first.Content);

        Assert.False(first.WasHedged);
        Assert.Contains("HEDGING ACCOUNT PATCH", first.Content);
        Assert.True(again.WasHedged);
        Assert.Equal(first.Content, again.Content);
    }
}

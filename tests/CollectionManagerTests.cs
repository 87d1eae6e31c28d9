/*
 * Tests CollectionManagerService on real .coll files written to a temp folder. Strategy builds one
 * strategy as JSON, WriteColl stores several as a JSON array, and RunAsync loads each file,
 * enables it and merges them. The tests then check pipeline counts and funnel, the table
 * projection and sort, preset persistence and import, merged and CSV exports, zipped splits, and
 * how malformed or empty input is refused.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using AlraRen.Engine.CollectionManager;
using Xunit;

namespace AlraRen.Tests;

public class CollectionManagerTests
{
    private readonly CollectionManagerService _service = new();
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own service and temp folder; the
    /// folder is not deleted afterwards.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("coll").FullName;

    /// <summary>A strategy as a .coll file holds it: metrics, indicator slots (their parameter follows the SQN) and an equity curve.</summary>
    private static string Strategy(double sqn, double drawdown, string[] indicators, int curveSlope) => new JsonObject
    {
        ["SystemQualityNumber"] = sqn, ["MaxDrawdownPercent"] = drawdown, ["Balance"] = sqn * 1000,
        ["SharpeRatio"] = 1.1, ["ProfitFactor"] = 1.5, ["AnnualizedProfit"] = 500,
        // A negative slope draws a zigzag instead of a line, so it correlates with no ramp.
        ["Equity"] = new JsonArray(Enumerable.Range(0, 12).Select(i => (JsonNode)(curveSlope >= 0 ? i * curveSlope : i % 2 * 10)).ToArray()),
        ["StrategyXml"] = new JsonObject
        {
            ["strategy"] = new JsonObject
            {
                ["slot"] = new JsonArray(indicators.Select(n => (JsonNode)new JsonObject
                {
                    // The parameter is sqn * 10, so two strategies with the same SQN, drawdown,
                    // indicators and slope serialise to identical JSON, as the first two in a.coll
                    // do.
                    ["indicatorName"] = n, ["@slotType"] = "Open", ["@logicalGroup"] = "A",
                    ["numParam"] = new JsonArray(new JsonObject { ["value"] = sqn * 10 }),
                }).ToArray()),
            },
        },
    }.ToJsonString();

    private string WriteColl(string name, params string[] strategies)
    {
        string path = Path.Combine(_dir, name);
        File.WriteAllText(path, "[" + string.Join(",", strategies) + "]");
        return path;
    }

    /// <summary>
    /// Loaded files are forced to Enabled, and no indicator configuration is passed to the merge.
    /// </summary>
    private async Task<PipelineResult> RunAsync(PipelineSettings settings, params string[] paths)
    {
        var files = new List<CollectionFile>();
        foreach (string path in paths)
            files.Add(await _service.LoadCollectionFileAsync(path) with { Enabled = true });
        return await _service.MergeCollectionsAsync(files, settings, new Dictionary<string, IndicatorConfig>());
    }

    /// <summary>
    /// Five strategies in total. a.coll holds two identical SQN 2.5 RSI + MACD ramps and an SQN 1.0
    /// ramp of the same family. b.coll holds an SQN 3.0 Bollinger Bands zigzag and an SQN 0.5
    /// Stochastic ramp.
    /// </summary>
    private Task<PipelineResult> RunSampleAsync(PipelineSettings settings) => RunAsync(settings,
        WriteColl("a.coll",
            Strategy(2.5, 10, new[] { "RSI", "MACD" }, 3),
            Strategy(2.5, 10, new[] { "RSI", "MACD" }, 3),
            Strategy(1.0, 20, new[] { "RSI", "MACD" }, 7)),
        WriteColl("b.coll",
            Strategy(3.0, 5, new[] { "Bollinger Bands" }, -4),
            Strategy(0.5, 30, new[] { "Stochastic" }, 11)));

    [Fact]
    public async Task LoadedCollectionsRunThroughThePipelineIntoTableAndSummary()
    {
        var result = await RunSampleAsync(new PipelineSettings(EnableCorrelation: false, MinMetric: 0.8));

        Assert.Equal(5, result.StrategyCount);
        // One of the identical pair is removed as a duplicate. Of the four left, the SQN 1.0 RSI +
        // MACD and the SQN 0.5 Stochastic strategies are rejected, leaving SQN 3.0 and 2.5.
        Assert.Equal(1, result.DuplicatesRemoved);
        Assert.Equal(1, result.FamilyRejected);
        Assert.Equal(1, result.MetricRejected);
        Assert.Equal(new[] { 3.0, 2.5 }, result.Strategies.Select(s => _service.MetricValue(s, "SystemQualityNumber")));
        Assert.Equal(new[] { 5, 4, 4, 3, 2, 2, 2 }, result.Funnel.Select(f => f.Count));

        // The "rsi" search narrows the table to the RSI + MACD row, while the equity series and
        // the summary cover both strategies: AvgSQN is (3.0 + 2.5) / 2 = 2.75.
        var projection = _service.PreparePipelineProjection(result.Strategies, result.Funnel, "rsi", "Equity", false, "count", 2, 1, "out", null);
        var row = Assert.Single(projection.TableRows);
        Assert.Equal("RSI + MACD", row.Family);
        Assert.Equal("2.50", row.SQN);
        Assert.Equal(2, projection.EquitySeries.Count);
        Assert.Equal("2.75", projection.Summary.AvgSQN);
        // Sorting by family in ascending order puts "Bollinger Bands" before "RSI + MACD".
        Assert.Equal(new[] { "Bollinger Bands", "RSI + MACD" },
            _service.RenderTablePage(result.Strategies, "family", true, cap: 200).Select(r => r.Family));
    }

    [Fact]
    public async Task CorrelationFilterKeepsTheBestOfTwoLookalikeCurves()
    {
        // Slopes 2 and 4 draw straight ramps, which correlate fully, while slope -3 draws a
        // zigzag. With a 0.9 limit one ramp goes: the result keeps the SQN 2.0 ADX and drops the
        // SQN 1.0 RSI.
        var result = await RunAsync(new PipelineSettings(FamilyFilter: false, MaxCorrelation: 0.9),
            WriteColl("c.coll",
                Strategy(1.0, 10, new[] { "RSI" }, 2),
                Strategy(2.0, 10, new[] { "ADX" }, 4),
                Strategy(1.5, 10, new[] { "CCI" }, -3)));

        Assert.Equal(1, result.CorrelationRejected);
        Assert.Equal(new[] { 2.0, 1.5 }, result.Strategies.Select(s => _service.MetricValue(s, "SystemQualityNumber")));
    }

    [Fact]
    public async Task CustomPresetIsSavedLoadedExportedAndImported()
    {
        FileSystemConfigPresetStore Store() => new(new JsonConfigPersistence(Path.Combine(_dir, "settings.json")));
        var preset = _service.GetCurrentSettings(new PipelineSettings(DuplicateIndicatorFilter: true, MinMetric: 1.2, TargetPortfolio: 7));

        // Each Store() is a new instance over the same settings.json, so the reads prove that the
        // preset and its name reached the file.
        await _service.SavePresetAsync(Store(), "My best", preset);
        var store = Store();
        Assert.Equal(preset, await _service.LoadCustomPresetAsync(store));
        Assert.Equal("My best", await store.LoadNameAsync());

        var export = _service.ExportPreset(preset, "My best");
        // The space in the preset name becomes an underscore in the file name.
        Assert.Equal("My_best.json", export.FileName);
        var imported = _service.ImportPreset(export.Bytes, "My best");
        Assert.True(imported.IsValid, imported.Message);
        Assert.Equal(preset, imported.Preset);

        // A file with only sortMetric is refused, and the message lists the missing keys starting
        // with enableCorrelation.
        var broken = _service.ImportPreset(Encoding.UTF8.GetBytes("{\"sortMetric\":\"SharpeRatio\"}"), "x");
        Assert.False(broken.IsValid);
        Assert.StartsWith("Invalid preset file — missing: enableCorrelation", broken.Message);

        await _service.DeleteCustomPresetAsync(store);
        Assert.Null(await _service.LoadCustomPresetAsync(Store()));
    }

    [Fact]
    public async Task MergedCollectionAndCsvReportAreWritten()
    {
        var result = await RunSampleAsync(new PipelineSettings(EnableCorrelation: false, MinMetric: 0.8));

        // The colon in the name becomes an underscore, and writing the bytes and loading them back
        // must give the two kept strategies.
        var merged = _service.DownloadMerged(result.Strategies, "my:merge")!;
        Assert.Equal("my_merge.coll", merged.FileName);
        File.WriteAllBytes(Path.Combine(_dir, merged.FileName), merged.Bytes);
        var back = await _service.LoadCollectionFileAsync(Path.Combine(_dir, merged.FileName));
        Assert.Equal(2, back.Strategies.Count);

        // Rows are split on CRLF and every field is quoted. The first data row is the SQN 3.0
        // Bollinger Bands strategy, whose Balance is 3.0 * 1000 = 3000. An empty strategy list
        // yields null.
        var csv = Encoding.UTF8.GetString(_service.ExportCsv(result.Strategies, DateTimeOffset.UnixEpoch)!.Bytes).Split("\r\n");
        Assert.StartsWith("\"#\",\"IndicatorFamily\",\"Balance\",\"SystemQualityNumber\"", csv[0]);
        Assert.StartsWith("\"1\",\"Bollinger Bands\",\"3000\",\"3\"", csv[1]);
        Assert.Null(_service.ExportCsv(Array.Empty<JsonObject>()));
    }

    [Fact]
    public async Task SplitIsWrittenAsZipWithOneCollectionPerPart()
    {
        // With the family and correlation filters off, four strategies come through, and "count"
        // with 2 splits them into two parts of two.
        var result = await RunSampleAsync(new PipelineSettings(EnableCorrelation: false, FamilyFilter: false));
        var splits = _service.UpdateSplitPreview(result.Strategies, "count", 2, 0, "Port");
        // The out folder does not exist beforehand, so writing the zip has to create it.
        string zipPath = Path.Combine(_dir, "out", "splits.zip");

        _service.WriteAllSplitsAsZipToFile(splits, zipPath);

        using var zip = ZipFile.OpenRead(zipPath);
        Assert.Equal(new[] { "Port_split_1.coll", "Port_split_2.coll" }, zip.Entries.Select(e => e.FullName));
        using var reader = new StreamReader(zip.Entries[1].Open());
        Assert.Equal(splits[1].Strategies.Count, JsonNode.Parse(reader.ReadToEnd())!.AsArray().Count);
        Assert.Equal(new[] { 2, 2 }, splits.Select(s => s.Strategies.Count));
    }

    /// <summary>
    /// One root that is not an array and one truncated document; both must throw
    /// InvalidDataException with the reason in the message.
    /// </summary>
    [Theory]
    [InlineData("{\"not\":\"an array\"}", "root must be a JSON array")]
    [InlineData("[{\"SystemQualityNumber\":", "contains invalid JSON")]
    public async Task MalformedCollectionIsRefusedWithItsReason(string content, string reason)
    {
        string path = Path.Combine(_dir, "bad.coll");
        File.WriteAllText(path, content);

        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => _service.LoadCollectionFileAsync(path));
        Assert.Contains(reason, ex.Message);
    }

    [Fact]
    public async Task PipelineRefusesWhenNoCollectionIsActive()
    {
        // empty.coll holds "[]". With every file disabled the merge throws, while an enabled file
        // with a negative target returns a validation message instead of throwing.
        var empty = await _service.LoadCollectionFileAsync(WriteColl("empty.coll"));

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _service.MergeCollectionsAsync(new[] { empty with { Enabled = false } }, new PipelineSettings(), new Dictionary<string, IndicatorConfig>()));
        Assert.Equal("Select at least one .coll file.", ex.Message);
        Assert.Equal("Target portfolio size must be 0 or a positive integer.",
            (await _service.MergeCollectionsAsync(new[] { empty }, new PipelineSettings(TargetPortfolio: -1), new Dictionary<string, IndicatorConfig>())).ValidationMessage);
    }
}

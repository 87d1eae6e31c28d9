/*
 * Holds the shared import helper of the portfolio tests and checks the import itself. Import
 * writes the second EA into a temporary ZIP, reads it back, puts the sample first, hedges each
 * file and assigns magics from 5000 upwards.
 */
using System.IO.Compression;
using AlraRen.Engine.EaEnhancement;
using Xunit;

namespace AlraRen.Tests;

public partial class PortfolioMergeTests
{
    /// <summary>
    /// One static service is shared by every test of this partial class.
    /// </summary>
    private static readonly PortfolioMergeService Portfolio = new();

    /// <summary>Imports the sample EA as a file and the second one from a ZIP, as the Portfolio Builder does.</summary>
    private static IReadOnlyList<PortfolioFile> Import(string second)
    {
        var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var w = new StreamWriter(archive.CreateEntry("set/B.mq5").Open()))
            w.Write(second);
        // Prepend puts the sample EA first, so it receives the base magic 5000.
        var entries = Portfolio.PIngestZip(zip).Prepend(("A.mq5", Samples.NettingEa)).ToArray();
        File.Delete(zip);
        return Portfolio.RenderFileList(entries.Select(e => Portfolio.PReadFile(e.Item1, e.Item2, true, 0)), 5000);
    }

    [Theory]
    [InlineData("GetStrategy", null)]
    [InlineData("Build", "StrategyManager::GetStrategy not found")]
    public void ImportTakesTheZipAutoHedgesAndNumbersTheMagics(string function, string? error)
    {
        // With Build instead of GetStrategy the import still succeeds but records the missing
        // function as the second file's analysis error.
        var files = Import(Samples.SecondEa.Replace("StrategyManager::GetStrategy", "StrategyManager::" + function));

        Assert.Equal(["A.mq5", "B.mq5"], files.Select(f => f.Name));
        Assert.Equal([5000, 5001], files.Select(f => f.AssignedMagic));
        Assert.All(files, f => Assert.Contains("HEDGING ACCOUNT PATCH", f.Content));
        Assert.Equal("Second Strategy", files[1].Analysis.StrategyName);
        Assert.Equal(error, files[1].Analysis.Error);
    }
}

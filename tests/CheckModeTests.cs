/*
 * Runs the program's check modes against fixtures in the program folder and scratch copies made
 * from them. Each test expects a pass on good input and a specific failure message when one value
 * is changed. The market, problem-counter and cursor checks are called in process. The
 * localization mode and the tool log run the program as a child process, because they need its
 * normal start.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using App.Vision;
using Automation;
using Xunit;
using static TestSupport;

public class CheckModeTests
{
    // --tracker-test --self-test: the market part, on the fixtures shipped beside the exe.
    [Fact]
    public void MarketSelfCheckPassesOnTheShippedFixturesAndRejectsChangedOnes()
    {
        string prices = File.ReadAllText(Path.Combine(Dir, "price-fixture.json")), items = File.ReadAllText(Path.Combine(Dir, "items-fixture.json"));
        MarketData.VerifyPriceConversions(prices);
        MarketData.VerifyDisplayFormatting();
        MarketData.VerifyItemOverview(items);
        MarketData.VerifyMarketMetadata(prices);
        // Raising one exalted rate by one must fail with "Price conversion", and changing one
        // listingCount must fail with "Item overview parsing".
        Assert.Equal("Price conversion", Assert.Throws<Exception>(() => MarketData.VerifyPriceConversions(prices.Replace("\"exalted\": 726", "\"exalted\": 727"))).Message);
        Assert.Equal("Item overview parsing", Assert.Throws<Exception>(() => MarketData.VerifyItemOverview(items.Replace("\"listingCount\": 1,", "\"listingCount\": 2,"))).Message);
    }

    // --tracker-test --problem-counter-test: a tab crop with two stacks and an empty cell, cases beside the exe.
    [Fact]
    public void ProblemCounterReadsTheLabelledCountsAndFailsOnAWrongOne()
    {
        string folder = Scratch(), cases = Path.Combine(Dir, "ProblemCounterCases.json");
        // Counts 37 and 5 are drawn into cells 10 and 20 of the template crop; cell 11 is left
        // empty.
        var cells = new StashReader(Path.Combine(Dir, "Templates")).GetInteriors("template-07");
        using (var crop = new Bitmap(Path.Combine(Dir, "Templates", "template-07.png")))
        {
            foreach (var (cell, text) in new[] { (cells[10], "37"), (cells[20], "5") }) DrawCount(crop, cell, text);
            crop.Save(Path.Combine(folder, "crop.png"));
        }
        // Builds a case for crop.png with three samples: cell 10 expecting first, cell 20
        // expecting 5 and the empty cell 11 expecting 0; json(38) makes the first sample disagree
        // with the drawn 37.
        Func<int, string> json = first => "[{\"file\":\"crop.png\",\"name\":\"template-07\",\"x\":0,\"y\":0,\"w\":636,\"h\":640,\"samples\":["
            + string.Join(",", new[] { (cells[10], first), (cells[20], 5), (cells[11], 0) }.Select(p => "{\"x\":" + p.Item1.X + ",\"y\":" + p.Item1.Y + ",\"value\":" + p.Item2 + "}")) + "]}]";
        // The case file is written into the shared program folder, so it is deleted in finally
        // even when an assertion fails.
        try
        {
            File.WriteAllText(cases, json(37));
            Assert.StartsWith("PASS: six original native pixel crops, 2 quantities, 1 empty slots", ProblemCounterChecks.RunProblemCounterChecks(folder));
            File.WriteAllText(cases, json(38));
            Assert.EndsWith("expected 38, got 37", Assert.Throws<Exception>(() => ProblemCounterChecks.RunProblemCounterChecks(folder)).Message);
        }
        finally { File.Delete(cases); }
    }

    // --craft-icon-test: two cursor captures with a Regal Orb at the points the mode clicks.
    [Fact]
    public void CraftIconCheckNamesTheRegalOrbAndFailsOnAnotherCurrency()
    {
        string folder = Scratch();
        // Draws the icon 35 px square around the point on a 240×220 frame with a fixed background:
        // regal at (50,63) fills x 33 to 67 and y 46 to 80 and is saved as regal50.png.
        Func<string, Point, string> capture = (icon, at) =>
        {
            string path = Path.Combine(folder, icon + at.X + ".png");
            using (var frame = new Bitmap(240, 220))
            using (var g = Graphics.FromImage(frame))
            using (var image = new Bitmap(Path.Combine(Dir, "CurrencyIcons", icon + ".png")))
            {
                g.Clear(Color.FromArgb(25, 29, 21));
                g.DrawImage(image, new Rectangle(at.X - 17, at.Y - 17, 35, 35));
                frame.Save(path);
            }
            return path;
        };
        string second = capture("regal", new Point(110, 97));
        Assert.Contains("PASS: two rescaled cursor crops", CraftingChecks.RenderCursorChecks(capture("regal", new Point(50, 63)), second));
        // With a Chaos Orb at the first point, the check throws an InvalidOperationException whose
        // message starts with that point and the tier-0 Chaos Orb name.
        Assert.StartsWith("{X=50,Y=63} " + CurrencyCatalog.ApplyTier("Chaos Orb", 0), Assert.Throws<InvalidOperationException>(() => CraftingChecks.RenderCursorChecks(capture("chaos", new Point(50, 63)), second)).Message);
    }

    // --localization-test needs MainForm.Main (integrity check, then the window), so it runs as a child process.
    [Fact]
    public void LocalizationModeWritesItsPassReport()
    {
        string report = Path.Combine(Scratch(), "localization-test.txt");
        // The scratch folder is the working directory, where the mode is expected to write its
        // report; the run may take up to two minutes and must exit with 0.
        using (var run = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "Program.exe") + "\" --localization-test") { WorkingDirectory = Path.GetDirectoryName(report), UseShellExecute = false }))
        {
            Assert.True(run.WaitForExit(120000));
            Assert.Equal(0, run.ExitCode);
        }
        Assert.StartsWith("PASS: six languages", File.ReadAllText(report));
    }

    // A normal start with the tool-log variables set writes its events, the program's start and the tracker's watcher reset, to tool.log in the given folder.
    [Fact]
    public void ToolLogVariablesMakeARunWriteItsEventsToTheLogFile() => UiThread.Run(() =>
    {
        string folder = Scratch(), log = Path.Combine(folder, "tool.log");
        // The program is killed in finally, once the watcher reset line appears or after 60 s, so
        // it never outlives the test.
        using (var run = StartProgram("", ("POEHUB_TOOL_LOG_LEVEL", "1"), ("POEHUB_TOOL_LOG_DIR", folder)))
            try { Until(() => File.Exists(log) && File.ReadAllText(log).Contains(" watchers.reset layout=none"), 60000); }
            finally { run.Kill(); run.WaitForExit(); }
        string text = File.ReadAllText(log);
        Assert.Contains(" log.start version=1.0.0.0 level=1 frames=0 pid=", text);
        Assert.Contains(" app.start exe=" + Path.Combine(Dir, "Program.exe"), text);
    });
}

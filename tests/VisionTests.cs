/*
 * Tests the vision code: tab templates are told apart, weak tab matches are debounced, one unique
 * item is found in a grid image, and a private pixel hash is checked. The tests share fixture
 * files under Dir and frames built by StashFrame. Each test builds its own objects, so no state
 * carries between them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using App.Vision;
using Widgets;
using Xunit;
using static TestSupport;

public class VisionTests
{
    [Fact]
    public void StashReaderTellsTabsApart()
    {
        var reader = new StashReader(Path.Combine(Dir, "Templates"));
        foreach (var name in new[] { "template-07", "template-13" })
            using (var frame = StashFrame(name))
            {
                var match = reader.ReadStash(frame);
                // The message carries the score and the runner-up, so a failure shows how close
                // the two candidates were.
                Assert.True(match.Accepted, name + " " + match.Score + "/" + match.RunnerUp);
                Assert.Equal(name, match.Name);
            }
        // A frame made from a null name must not be accepted as any template.
        using (var frame = StashFrame(null)) Assert.False(reader.ReadStash(frame).Accepted);
    }

    [Fact]
    public void AWeakTabMustBeSeenTwiceEachTimeItReturns()
    {
        var tracker = new TemplateTracker();
        Func<string, double, bool> apply = (name, score) => tracker.Apply(new LayoutMatch { Name = name, Score = score, HeaderVerified = true });
        // A weak score of 0.65 is refused the first time and accepted on the next call; a strong
        // 0.9 switches at once. After a switch away, the weak tab needs two sightings again, and
        // the refusal leaves the tracker with no template.
        Assert.False(apply("template-13", 0.65));
        Assert.True(apply("template-13", 0.65));
        Assert.True(apply("template-07", 0.9));
        Assert.False(apply("template-13", 0.65));
        Assert.Null(tracker.Template);
    }

    [Fact]
    public void GridRecognizerPlacesOneObjectOnce()
    {
        var engine = new GridRecognizer(Path.Combine(Dir, "UniqueModels.json"), null, false);
        // This reads the same JSON the engine loads and takes the first model three cells high.
        var model = new JavaScriptSerializer().Deserialize<List<GridRecognizer.UniqueModel>>(File.ReadAllText(Path.Combine(Dir, "UniqueModels.json"))).First(m => m.Height == 3);
        var prices = new List<MarketItem> { new MarketItem { Id = "bite", Name = model.name, Category = model.category, Value = 10 } };
        using (var grid = new Bitmap(Path.Combine(Dir, "ItemGrids", "stash-12.png")))
        using (var icon = new Bitmap(16, 16))
        {
            byte[] rgb = Convert.FromBase64String(model.rgb);
            // The bytes hold 16×16 pixels as RGB triples, row by row; for example, i=17 maps to
            // (1,1) and bytes 51–53.
            for (int i = 0; i < 256; i++) icon.SetPixel(i % 16, i / 16, Color.FromArgb(rgb[i * 3], rgb[i * 3 + 1], rgb[i * 3 + 2]));
            var dest = StashDetector.GetCellBounds(grid.Size, 12, 4, 2, model.Width, model.Height);
            using (var g = Graphics.FromImage(grid)) g.DrawImage(icon, dest);
            var found = engine.Recognise(grid, new LayoutMatch { Name = "stash-12", Area = new Rectangle(Point.Empty, grid.Size) }, grid.Size, prices, CancellationToken.None);
            var row = Assert.Single(found);
            Assert.Equal(dest, row.SourceCell);
            Assert.StartsWith("Unique: " + model.name + " /", row.Status);
            Assert.Equal(prices[0].Key, row.ItemKey);
        }
    }

    [Fact]
    public void PanelHashLeavesFrameIntact()
    {
        var hash = typeof(Automation.OverlayForm).GetMethod("HashPixels", BindingFlags.NonPublic | BindingFlags.Static);
        var panel = new Rectangle(14, 121, 636, 640);
        using (var frame = StashFrame("template-07"))
        {
            var before = new PixelBuffer(frame);
            // The method is private static, so it is called through reflection.
            var key = (ulong)hash.Invoke(null, new object[] { frame, panel });
            Assert.True(before.SamePixels(new PixelBuffer(frame)));
            Assert.Equal(key, (ulong)hash.Invoke(null, new object[] { frame, panel }));
            // The point (600,700) lies inside the panel (x 14–650, y 121–761), so changing it must
            // change the key.
            frame.SetPixel(600, 700, Color.Red);
            Assert.NotEqual(key, (ulong)hash.Invoke(null, new object[] { frame, panel }));
        }
    }
}

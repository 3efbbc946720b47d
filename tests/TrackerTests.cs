/*
 * Covers the tracker window's own behaviour outside the readers. This includes the start-up
 * self-audit and host notification, totals from counts typed into the price grid, and the saved
 * league and valuation currency. It also covers the market browser's filters, a standalone launch
 * and the screenshot check dialog. Each test runs its forms through UiThread.Run and reaches
 * private state through TestSupport's Field, SetField and Call. Dialogs are answered from a
 * WinForms timer, because the click that opens a modal window returns only after the window
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Vision;
using Automation;
using Xunit;
using static TestSupport;

public class TrackerTests
{
    /// <summary>
    /// Counts only the rows the filters leave visible.
    /// </summary>
    static int Visible(DataGridView grid) => grid.Rows.GetRowCount(DataGridViewElementStates.Visible);

    static void Type(DataGridView grid, DataGridViewRow row, string text)
    {
        // The cell is edited as a user would edit it: BeginEdit(true) selects the cell's text so
        // the new text replaces it, and EndEdit commits it. Both must succeed.
        grid.CurrentCell = row.Cells[1];
        Assert.True(grid.BeginEdit(true));
        grid.EditingControl.Text = text;
        Assert.True(grid.EndEdit());
    }

    [Fact]
    public void TestModeTrackerLoadsTemplatesAndModelsAndTellsItsHostAfterStart() => UiThread.Run(() =>
    {
        using (var tracker = new OverlayForm(true, true))
        {
            // The audit runs before Show, and the non-zero reader counts confirm that templates
            // and models were loaded.
            tracker.RunSelfAudit();
            Assert.True(Field<Widgets.GridRecognizer>(tracker, "uniqueReader").ModelCount > 0);
            Assert.True(Field<GemRecognizer>(tracker, "gemReader").Count > 0);
            bool told = false;
            // The handler is subscribed before Show so that an event raised during start-up is not
            // missed.
            tracker.IntegratedSettingsChanged += () => told = true;
            tracker.Show();
            Assert.True(WaitFor(() => told, 5000));
        }
    });

    [Fact]
    public void CountsTypedIntoTheGridGiveTheTotalInTheChosenCurrency() => UiThread.Run(() =>
    {
        using (var tracker = new OverlayForm(true))
        {
            tracker.Show();
            tracker.LoadFixturePrices();
            var grid = All(tracker).OfType<DataGridView>().First();
            Label total = All(tracker).OfType<Label>().First(l => l.Text.StartsWith("Итого"));
            DataGridViewRow divine = grid.Rows.Cast<DataGridViewRow>().First(r => ((MarketItem)r.Tag).Name == "Divine Orb");
            DataGridViewRow chaos = grid.Rows.Cast<DataGridViewRow>().First(r => ((MarketItem)r.Tag).Name == "Chaos Orb");
            tracker.ApplyModeAsync(false, "Fixture", "Divine", false).Wait();
            // Two divines and zero chaos come to exactly 2 in divine valuation.
            Type(grid, divine, "2");
            Type(grid, chaos, "0");
            Assert.Equal("Итого: 2 " + StashText.CurrencyCode("Divine Orb"), total.Text);
            tracker.ApplyModeAsync(false, "Fixture", "Chaos", false).Wait();
            PriceBook book = Field<PriceBook>(tracker, "prices");
            // In chaos valuation the same count becomes 2 × divine price ÷ chaos price, formatted
            // compactly.
            Assert.Equal("Итого: " + MarketData.FormatCompactPrice(2 * book.Prices["Divine Orb"] / book.Prices["Chaos Orb"]) + " " + StashText.CurrencyCode("Chaos Orb"), total.Text);
            // A negative count marks the row with the BadCount error and switches the total to the
            // error suffix.
            Type(grid, chaos, "-1");
            Assert.EndsWith("проверьте строки с ошибкой", total.Text);
            Assert.Equal(StashText.Translate("BadCount"), chaos.ErrorText);
        }
    });

    [Fact]
    public void LeagueAndValuationSurviveARestart() => UiThread.Run(() =>
    {
        string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PoEHub", "tracker-settings.txt");
        using (var first = new OverlayForm(false, true))
        {
            Field<List<League>>(first, "leagues").AddRange(new[] { new League { Name = "Standard" }, new League { Name = "Hardcore" } });
            // The call is not awaited, yet the next tracker still reads Hardcore and Chaos back.
            first.ApplyModeAsync(false, "Hardcore", "Chaos", false);
            // Gold is refused with an ArgumentException and leaves the saved choice unchanged.
            Assert.Throws<ArgumentException>(() => first.ApplyModeAsync(false, "Hardcore", "Gold", false).GetAwaiter().GetResult());
        }
        using (var second = new OverlayForm(false, true))
        {
            Assert.Equal("Hardcore", second.IntegratedLeagueName);
            Assert.Equal("Chaos", second.IntegratedCurrency);
        }
        // From a hand-written file the league is taken, but the refused Gold currency falls back
        // to Adaptive.
        File.WriteAllLines(settings, new[] { "Standard", "Gold" });
        using (var third = new OverlayForm(false, true))
        {
            Assert.Equal("Standard", third.IntegratedLeagueName);
            Assert.Equal("Adaptive", third.IntegratedCurrency);
        }
    });

    [Fact]
    public void MarketBrowserFiltersByGroupCategoryAndSearch() => UiThread.Run(() =>
    {
        using (var tracker = new OverlayForm(true))
        {
            tracker.Show();
            // The category overview and the item overview go into one book, so currency and unique
            // weapon rows sit side by side.
            PriceBook book = MarketData.ParseCategoryOverview(File.ReadAllText(Path.Combine(Dir, "price-fixture.json")), "Fixture", MarketData.Categories[0]);
            book.Items.AddRange(MarketData.ParseItemOverview(File.ReadAllText(Path.Combine(Dir, "items-fixture.json")), "Fixture", MarketData.Categories[14]).Items);
            Call(tracker, "ApplyPriceList", book);
            var grid = All(tracker).OfType<DataGridView>().First();
            var search = All(tracker).OfType<Widgets.PlaceholderTextBox>().Single();
            var categories = All(tracker).OfType<ListBox>().Single();
            var group = All(tracker).OfType<RoundedComboBox>().Single();
            int currency = book.Items.Count(i => i.Category == "Currency"), weapons = book.Items.Count(i => i.Category == "UniqueWeapons");
            Assert.True(currency > 3 && weapons > 0);
            // With nothing chosen, the grid shows exactly the Currency rows.
            Assert.Equal(currency, Visible(grid));
            search.Text = "divine";
            // The search keeps names that contain the text, case-insensitively, within the chosen
            // category.
            Assert.Equal(book.Items.Count(i => i.Category == "Currency" && i.Name.IndexOf("Divine", StringComparison.OrdinalIgnoreCase) >= 0), Visible(grid));
            search.Text = "";
            categories.SelectedIndex = 1;
            // The second category holds no fixture item, so the grid is empty.
            Assert.Equal(0, Visible(grid));
            group.SelectedIndex = 1;
            // The second group lists 7 categories and opens on the one holding the weapons. Column
            // 7 is hidden there and comes back with group 0 and its 14 categories.
            Assert.Equal(7, categories.Items.Count);
            Assert.Equal(weapons, Visible(grid));
            Assert.False(grid.Columns[7].Visible);
            group.SelectedIndex = 0;
            Assert.Equal(14, categories.Items.Count);
            Assert.Equal(currency, Visible(grid));
            Assert.True(grid.Columns[7].Visible);
        }
    });

    // `Program.exe --tracker-test` without a mode: Widgets.Program opens the tracker as a window of its own.
    [Fact]
    public void TrackerTestWithoutAModeOpensTheTrackerWindowOnItsOwn() => UiThread.Run(() =>
    {
        Func<string> window = () =>
        {
            // Lists visible windows whose title matches the anchored pattern exactly, so empty
            // output means the window is not up yet.
            using (var search = Process.Start(new ProcessStartInfo("xdotool", "search --onlyvisible --name \"^PoE Hub Experimental 0.31$\"") { UseShellExecute = false, RedirectStandardOutput = true }))
                return search.StandardOutput.ReadToEnd().Trim();
        };
        // The launched process is killed and waited for whether or not the window shows within 60
        // s.
        using (var run = StartProgram("--tracker-test"))
            try { Until(() => window() != "", 60000); }
            finally { run.Kill(); run.WaitForExit(); }
    });

    // "Проверить скриншот": the picked file goes through the open dialog into the preview window, titled with what it found.
    // Mono's dialog loads thumbnails of the images it lists on a thread that deadlocks with its close, so it lists only folders:
    // it opens in the working directory, then in the folder of the last pick, whose picture is gone by then.
    [Fact]
    public void CheckScreenshotPreviewsTheTemplateOnAStashFrameAndNothingOnAnotherImage() => UiThread.Run(() =>
    {
        // A scratch folder becomes the working directory, where the dialog first opens, and the
        // finally restores the old one.
        string folder = Scratch(), working = Environment.CurrentDirectory;
        Environment.CurrentDirectory = folder;
        try
        {
            var tracker = new OverlayForm(true);
            tracker.Show();
            var check = All(tracker).OfType<Button>().Single(b => b.Text == "Проверить скриншот");
            Func<Bitmap, (string caption, Bitmap preview)> pick = frame =>
            {
                // Each pick gets a fresh folder so the picture lives alone there and can be
                // deleted afterwards.
                string file = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, Guid.NewGuid().ToString("N"))).FullName, "frame.png"), caption = null;
                Bitmap preview = null;
                frame.Save(file);
                using (var timer = new Timer { Interval = 100 })
                {
                    timer.Tick += (sender, e) =>
                    {
                        foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                        {
                            var name = All(form).OfType<ComboBox>().FirstOrDefault(box => box.DropDownStyle == ComboBoxStyle.DropDown);
                            // A modal form with an editable combo box not yet holding the path
                            // gets the full path and a deferred Open click, which runs after this
                            // tick returns.
                            if (name != null && name.Text != file) { name.Text = file; form.BeginInvoke((Action)All(form).OfType<Button>().First(button => button.Text == "Open").PerformClick); continue; }
                            // Any other modal form is taken as the preview. Its title and a copy
                            // of its picture are kept, because the copy outlives the form's Close.
                            caption = form.Text;
                            preview = All(form).OfType<PictureBox>().Select(picture => new Bitmap(picture.Image)).FirstOrDefault();
                            form.Close();
                        }
                    };
                    timer.Start();
                    // PerformClick returns only after the modal windows have closed, so the timer
                    // ticks drive everything while it blocks.
                    check.PerformClick();
                }
                File.Delete(file);
                return (caption, preview);
            };
            using (var stash = StashFrame("template-07"))
            {
                var (caption, preview) = pick(stash);
                Assert.StartsWith("template-07 — ", caption);
                // On a stash frame the template is drawn: the grid origin 14,121 turns gold, and
                // the pixel at 100,300 no longer matches the source.
                Assert.Equal(Color.Gold.ToArgb(), preview.GetPixel(14, 121).ToArgb());
                Assert.NotEqual(stash.GetPixel(100, 300), preview.GetPixel(100, 300));
            }
            using (var other = new Bitmap(1920, 1080))
            {
                using (var g = Graphics.FromImage(other)) { g.Clear(Color.SteelBlue); g.FillEllipse(Brushes.Khaki, 400, 200, 900, 600); }
                var (caption, preview) = pick(other);
                Assert.Equal("Панель не распознана", caption);
                // An unrecognised image gets that caption and a preview equal to the source at
                // 800,500.
                Assert.Equal(other.GetPixel(800, 500), preview.GetPixel(800, 500));
            }
        }
        finally { Environment.CurrentDirectory = working; }
    });
}

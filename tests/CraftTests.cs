/*
 * Builds the crafting page on a plain form with a fresh SQLite ledger and drives it as a user
 * would. Helpers find controls by type, text or accessible name, and a timer answers the modal
 * dialogs that adding, renaming and deleting open. After each action Settle waits for the page's
 * Pending task and pumps messages, so the next check sees the result. The tests cover persistence
 * across a reload, record and grand totals of manual expenses, and an expense detected when the
 * stack count drops in a window that stands in for the game.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Tracking;
using Automation;
using Xunit;
using static TestSupport;

public class CraftTests
{
    // The craft page as the main window builds it: a CraftingChecks with a StackTracker, on a form.
    static CraftingChecks Open(Form form, string ledger)
    {
        var page = new CraftingChecks(ledger, new StackTracker());
        form.Size = new Size(1000, 700);
        form.Controls.Add(page);
        form.Show();
        page.EnsureLoaded();
        Settle(page);
        return page;
    }

    /// <summary>
    /// Waits up to 20 s for the page's background work, then processes the UI updates it queued.
    /// </summary>
    static void Settle(CraftingChecks page) { Until(() => page.Pending.IsCompleted, 20000); Application.DoEvents(); }

    /// <summary>
    /// First throws when nothing matches, so a missing control fails the test at once.
    /// </summary>
    static T Find<T>(Control root, Func<T, bool> match) where T : Control => All(root).OfType<T>().First(match);

    static Button Named(Control root, string name) => Find<Button>(root, b => b.AccessibleName == name || b.Text == name);

    // Opens a modal dialog through the page and answers it: a name prompt gets the text, a question gets Yes.
    static void Answer(CraftingChecks page, Action open, string text = null)
    {
        bool answered = false;
        // The timer is started before open because open shows a modal dialog and blocks; the
        // dialog's own message loop keeps the 30 ms ticks coming.
        using (var timer = new System.Windows.Forms.Timer { Interval = 30 })
        {
            timer.Tick += (s, e) =>
            {
                // The first visible form other than the page's own form is taken as the dialog.
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != page.FindForm() && f.Visible);
                if (dialog == null) return;
                timer.Stop();
                answered = true;
                // A name prompt must have exactly one text box; it is filled and accepted, and any
                // other dialog is closed with Yes.
                if (text != null) { All(dialog).OfType<TextBox>().Single().Text = text; dialog.AcceptButton.PerformClick(); }
                else dialog.DialogResult = DialogResult.Yes;
            };
            timer.Start();
            open();
        }
        // Fails when the action opened no dialog.
        Assert.True(answered);
        Settle(page);
    }

    /// <summary>
    /// The page's only list box holds the groups.
    /// </summary>
    static Group[] Groups(CraftingChecks page) => Find<ListBox>(page, l => true).Items.Cast<Group>().ToArray();

    static void SelectGroup(CraftingChecks page, string name)
    {
        var list = Find<ListBox>(page, l => true);
        // An unknown name gives index -1, which clears the selection.
        list.SelectedIndex = Groups(page).ToList().FindIndex(g => g.Name == name);
        Application.DoEvents();
    }

    /// <summary>
    /// Record labels are told apart from other labels by their hand cursor.
    /// </summary>
    static Label Record(CraftingChecks page, string name) => Find<Label>(page, l => l.Text == name && l.Cursor == Cursors.Hand);

    // What the chips under a totals title show.
    static string[] Chips(CraftingChecks page, string title) =>
        All(Find<Label>(page, l => l.Text.StartsWith(title, StringComparison.Ordinal)).Parent)
            .Where(c => c.Visible && c.AccessibleName != null && c.AccessibleName.Contains("×")).Select(c => c.AccessibleName).ToArray();

    static void AddGroup(CraftingChecks page, string name) => Answer(page, Named(page, "Добавить группу").PerformClick, name);

    static void AddRecord(CraftingChecks page, string name) => Answer(page, Named(page, "Добавить запись").PerformClick, name);

    static void Start(CraftingChecks page, string record)
    {
        Named(Record(page, record).Parent, "▶").PerformClick();
        Settle(page);
        // Once started, the record's left-docked button shows ■.
        Assert.Equal("■", All(Record(page, record).Parent).OfType<Button>().First(b => b.Dock == DockStyle.Left).Text);
    }

    static void Spend(CraftingChecks page, string currency, int quantity)
    {
        Find<ComboBox>(page, c => true).Text = currency;
        Find<NumericUpDown>(page, c => true).Value = quantity;
        Named(page, "Добавить расход").PerformClick();
        Settle(page);
    }

    /// <summary>
    /// Each ledger is placed in a new folder named by a GUID, so tests never share data.
    /// </summary>
    static string Ledger() => Path.Combine(Path.GetTempPath(), "craft-" + Guid.NewGuid().ToString("N"), "craft.sqlite3");

    [Fact]
    public void GroupsAndRecordsAddedRenamedAndDeletedSurviveReload() => UiThread.Run(() =>
    {
        string ledger = Ledger();
        using (var form = new Form())
        {
            var page = Open(form, ledger);
            AddGroup(page, "Сапоги");
            AddGroup(page, "Кольца");
            AddGroup(page, "Лишняя");
            // These two records go into "Лишняя", which is then selected; the Delete key removes
            // the group with them, which is why "Сапоги" has no records after the reload.
            AddRecord(page, "Попытка");
            AddRecord(page, "Черновик");
            var list = Find<ListBox>(page, l => true);
            Answer(page, () => Call(list, "OnKeyDown", new KeyEventArgs(Keys.Delete)));
            SelectGroup(page, "Кольца");
            Answer(page, () => Call(list, "OnKeyDown", new KeyEventArgs(Keys.F2)), "Кольца 2");
            AddRecord(page, "Первая");
            AddRecord(page, "Вторая");
            // Double-clicking a record label opens its rename prompt.
            Answer(page, () => Call(Record(page, "Первая"), "OnDoubleClick", EventArgs.Empty), "Первая+");
            Answer(page, Named(Record(page, "Вторая").Parent, "Удалить запись").PerformClick);
            // The page is closed, for up to 5 s, before the second form opens the same ledger.
            UiThread.Wait(page.CloseAsync(), 5000);
        }
        using (var form = new Form())
        {
            var page = Open(form, ledger);
            Assert.Equal(new[] { "Сапоги", "Кольца 2" }, Groups(page).Select(g => g.Name));
            Assert.Empty(Groups(page)[0].Records);
            Assert.Equal(new[] { "Первая+" }, Groups(page)[1].Records.Select(r => r.Name));
            SelectGroup(page, "Кольца 2");
            Assert.NotNull(Record(page, "Первая+"));
            UiThread.Wait(page.CloseAsync(), 5000);
        }
    });

    [Fact]
    public void ManualExpenseShowsInRecordAndGrandTotal() => UiThread.Run(() =>
    {
        using (var form = new Form())
        {
            var page = Open(form, Ledger());
            AddGroup(page, "Посох");
            AddRecord(page, "Первая");
            AddRecord(page, "Вторая");
            Start(page, "Первая");
            Spend(page, "Chaos Orb", 3);
            Spend(page, "Divine Orb", 1);
            Start(page, "Вторая");
            // The lowercase name is spent on the second record; the grand total below shows it
            // merged with "Chaos Orb": 3 + 2 = 5.
            Spend(page, "chaos orb", 2);
            // Clicking the first record selects it, so the record chips show its 3 and 1.
            Call(Record(page, "Первая"), "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            string chaos = CurrencyCatalog.Describe("Chaos Orb"), divine = CurrencyCatalog.Describe("Divine Orb");
            Assert.Equal(new[] { chaos + " ×3", divine + " ×1" }, Chips(page, "ПОТРАЧЕНО НА ЗАПИСЬ"));
            Assert.Equal(new[] { chaos + " ×5", divine + " ×1" }, Chips(page, "ВСЕГО ПОТРАЧЕНО"));
            UiThread.Wait(page.CloseAsync(), 5000);
        }
    });

    // A 1920x1080 game frame: the stash header, the Currency tab, a Chaos Orb stack of the given count in its slot.
    static void DrawFrame(string path, int count)
    {
        using (var frame = StashFrame("template-07"))
        using (var g = Graphics.FromImage(frame))
        using (var icon = new Bitmap(Path.Combine(Dir, "CurrencyIcons", "chaos.png")))
        {
            // This cell is 53 px square at (45,230), the same region Showing compares; the icon is
            // inset 4 px and the digits start 2 px right and 3 px down from the corner.
            var cell = new Rectangle(14 + 31, 121 + 109, 53, 53);
            g.DrawImage(icon, Rectangle.Inflate(cell, -4, -4));
            DrawDigits(frame, count.ToString(), cell.X + 2, cell.Y + 3);
            // Saving to a temporary file and moving it replaces the frame file whole instead of
            // rewriting it in place.
            string temporary = path + ".tmp.png";
            frame.Save(temporary);
            if (File.Exists(path)) File.Delete(path);
            File.Move(temporary, path);
        }
    }

    // True once the game stand-in shows the frame file's stack cell.
    static bool Showing(string path)
    {
        using (var frame = new Bitmap(path))
        using (var screen = new Bitmap(53, 53))
        {
            using (var g = Graphics.FromImage(screen)) g.CopyFromScreen(45, 230, 0, 0, screen.Size);
            // Compares the cell pixel by pixel, with i % 53 as the column and i / 53 as the row,
            // and stops at the first difference.
            for (int i = 0; i < 53 * 53; i++) if (frame.GetPixel(45 + i % 53, 230 + i / 53).ToArgb() != screen.GetPixel(i % 53, i / 53).ToArgb()) return false;
            return true;
        }
    }

    static void Click(int x, int y, int button) => Xdotool($"mousemove {x} {y} sleep 0.1 mousedown {button} sleep 0.1 mouseup {button} sleep 0.1");

    [Fact]
    public void StackCountDropInTheGameFrameIsOneExpenseOfTheDifference() => UiThread.Run(() =>
    {
        string folder = Scratch(), frame = Path.Combine(folder, "frame.png");
        DrawFrame(frame, 5);
        using (var form = new Form())
        {
            var page = Open(form, Path.Combine(folder, "craft.sqlite3"));
            AddGroup(page, "Сфера");
            AddRecord(page, "Хаос");
            Start(page, "Хаос");
            var status = Find<Label>(page, l => l.AutoEllipsis && l.Dock == DockStyle.Fill && l.Parent.Height == 29);
            var game = Process.Start(new ProcessStartInfo(Path.Combine(Dir, "PathOfExile"), $"\"{frame}\" 0 0") { UseShellExecute = false });
            try
            {
                Until(() => Showing(frame), 20000);
                // Button 3 at (71,256), the centre of the 53 px cell at (45,230), makes the page
                // read the starting stack.
                Click(71, 256, 3);
                Until(() => status.Text.Contains("Считан исходный стак") && status.Text.EndsWith("×5"), 20000);
                DrawFrame(frame, 4);
                Until(() => Showing(frame), 20000);
                // After the count is redrawn as 4, a left click elsewhere lets the page notice the
                // drop.
                Click(1000, 800, 1);
                Until(() => status.Text.Contains("Учтён расход"), 20000);
                Settle(page);
                // The one expense equals the difference: 5 − 4 = 1 Chaos Orb.
                Assert.Equal(new[] { CurrencyCatalog.Describe("Chaos Orb") + " ×1" }, Chips(page, "ПОТРАЧЕНО НА ЗАПИСЬ"));
            }
            finally { game.Kill(); UiThread.Wait(page.CloseAsync(), 5000); }
        }
    });
}

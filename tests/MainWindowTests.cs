/*
 * Drives the main window through reflection on its private fields and methods, on the UI thread
 * that UiThread.Run supplies in every test but the integrity check, and checks its pages, rail,
 * overlay mode, language, shortcut saving, tray exit, integrity check and global hotkeys. Forms
 * built with MainForm(true, true, …) are disposed by their using block. Forms built with
 * MainForm(false) read and write the real settings and are ended through ExitThroughTray, which
 * uses the tray's hide, open and exit steps in that order. Pump and the shared WaitFor and Until
 * helpers let queued window messages run between an action and its assertion, and settings files
 * written by a test are deleted in its finally block.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using App.Vision;
using Automation;
using Hotkeys;
using Controls;
using Widgets;
using Xunit;
using static TestSupport;

public class MainWindowTests
{
    /// <summary>
    /// Runs the messages already queued, then waits 20 ms; tests that need a condition rather than
    /// a fixed pause use WaitFor or Until instead.
    /// </summary>
    static void Pump() { Application.DoEvents(); Thread.Sleep(20); }

    /// <summary>
    /// Searches depth first: a direct Button child whose text equals the translated save caption
    /// wins, otherwise the first match in the children's subtrees in control order, and null when
    /// none exists.
    /// </summary>
    static Button SaveButton(Control parent) => parent.Controls.OfType<Button>().FirstOrDefault(b => b.Text == Localizer.Translate("Сохранить"))
        ?? parent.Controls.Cast<Control>().Select(SaveButton).FirstOrDefault(b => b != null);

    // A normal start has a tray: a user close only hides the window, the tray's Open shows it, Exit ends it.
    // The tracker page is shown first: a never-shown tracker is disposed without FormClosed and its clock would tick on.
    static void ExitThroughTray(MainForm form)
    {
        // Index 6 is the tracker tab; showing it here meets the need stated above for every form
        // that exits through this helper.
        Field<IconButton[]>(form, "tabs")[6].PerformClick();
        var tray = Field<NotifyIcon>(form, "tray");
        var menu = tray.ContextMenuStrip.Items;
        // A user close must leave the form hidden but alive; a disposed form would mean the close
        // ended the program instead of going to the tray.
        form.Close(); Pump();
        Assert.False(form.Visible || form.IsDisposed);
        // Menu items are addressed by position, 0 to open and 2 to exit, so reordering the tray
        // menu affects every test that ends here.
        menu[0].PerformClick(); Pump();
        Assert.True(form.Visible);
        // Disposal is awaited for up to 10 s with messages pumped, and the tray icon must also be
        // hidden afterwards.
        menu[2].PerformClick(); WaitFor(() => form.IsDisposed, 10000);
        Assert.True(form.IsDisposed && !tray.Visible);
    }

    [Fact]
    public void CheckWindowHasEightPagesAndTheRailOpensTrackerAndCraft() => UiThread.Run(() =>
    {
        // A new GUID file name per run keeps this database apart from any other; it is deleted
        // only after the using block has disposed the form.
        string db = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sqlite3");
        using (var form = new MainForm(true, true, db))
        {
            form.Show(); Pump();
            var pages = Field<WebViewPane[]>(form, "pages");
            // Only the last two pages, tracker and craft, report IsLocal as true.
            Assert.Equal(new[] { false, false, false, false, false, false, true, true }, pages.Select(p => p.IsLocal));
            var tabs = Field<IconButton[]>(form, "tabs");
            Assert.Equal(8, tabs.Length);
            tabs[6].PerformClick(); Pump();
            Assert.True(pages[6].Host.Visible && !pages[0].Host.Visible);
            // The tracker and craft controls must be parented to their page hosts, so showing a
            // host shows them.
            Assert.Same(pages[6].Host, Field<Automation.OverlayForm>(form, "stashTracker").Parent);
            tabs[7].PerformClick(); Pump();
            Assert.True(pages[7].Host.Visible && !pages[6].Host.Visible);
            Assert.Same(pages[7].Host, Field<CraftingChecks>(form, "craftTracker").Parent);
            Assert.Equal("Калькулятор крафта", Field<Label>(form, "shellTitle").Text);
            form.Close(); Pump();
        }
        File.Delete(db);
    });

    // Leaving the settings for a page closes the settings inside the page's navigation; the page must still fill the content.
    // By its key on the craft page's first visit, the page must take its full size before it slides: Mono can leave a page
    // that is made and sized under a running slide's suspended layout short by the address bar.
    [Fact]
    public void TrackerPageOpenedFromTheSettingsFillsTheContent() => UiThread.Run(() =>
    {
        using (var form = new MainForm(true, true, null))
        {
            // Turns shell animation on for this form, so the settings and page changes below run
            // as slides and each one is waited out through shellAnimating.
            SetField(form, "allowShellMotionForTest", true);
            form.Show(); Pump();
            var content = Field<Panel>(form, "content");
            var craft = Field<CraftingChecks>(form, "craftTracker");
            bool fullWhileSliding = false;
            // Each size change overwrites the flag, so it describes only the craft control's last
            // resize: true would mean it reached the content's full size only while slidingPage
            // was still set.
            craft.SizeChanged += (s, e) => fullWhileSliding = craft.Size == content.DisplayRectangle.Size && Field<Control>(form, "slidingPage") != null;
            Field<IconButton>(form, "settingsButton").PerformClick(); Until(() => !Field<bool>(form, "shellAnimating"), 2000);
            // Ctrl+8 reaches the eighth page, index 7, through the form's key handler, which is
            // invoked directly rather than by a real key press.
            Call(form, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.D8)); Until(() => !Field<bool>(form, "shellAnimating"), 2000);
            Assert.False(fullWhileSliding);
            Assert.Equal(content.DisplayRectangle, Field<WebViewPane[]>(form, "pages")[7].Host.Bounds);
            Assert.Equal(content.DisplayRectangle.Size, craft.Size);
            // Reopening the settings and leaving them by the rail checks the same fill for the
            // tracker page, index 6.
            Field<IconButton>(form, "settingsButton").PerformClick(); Until(() => !Field<bool>(form, "shellAnimating"), 2000);
            Field<IconButton[]>(form, "tabs")[6].PerformClick(); Until(() => !Field<bool>(form, "shellAnimating"), 2000);
            Assert.Equal(content.DisplayRectangle, Field<WebViewPane[]>(form, "pages")[6].Host.Bounds);
            form.Close(); Pump();
        }
    });

    [Fact]
    public void OverlayModeDocksBorderlessOnTopAndLeavingRestoresTheBounds() => UiThread.Run(() =>
    {
        using (var form = new MainForm(true, true, null))
        {
            form.Show();
            // Known bounds are set after Show so the rectangle restored on leaving overlay mode
            // can be compared exactly.
            form.Bounds = new Rectangle(120, 90, 1000, 700); Pump();
            Rectangle before = form.Bounds;
            var toggle = Field<ToggleSwitch>(form, "overlayToggle");
            toggle.Checked = true; Pump();
            Assert.True(form.TopMost && form.FormBorderStyle == FormBorderStyle.None);
            Assert.NotEqual(before, form.Bounds);
            // The docked window's right edge must sit 58 px in from the right edge of the working
            // area of the screen holding the form.
            Assert.Equal(Screen.FromControl(form).WorkingArea.Right - 10 - 40 - 8, form.Bounds.Right);
            // The slider gives transparency: 40 leaves the overlay 60% opaque.
            Field<TrackBar>(form, "opacityChoice").Value = 40;
            Assert.Equal(0.6, form.Opacity, 2);
            toggle.Checked = false; Pump();
            Assert.False(form.TopMost);
            Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
            // Leaving overlay mode must bring back the sizable border and exactly the bounds
            // recorded before entering it.
            Assert.Equal(before, form.Bounds);
            form.Close(); Pump();
        }
    });

    [Fact]
    public void LanguageChangeRetitlesTheWindowAndTrayAndIsReadAtNextStart() => UiThread.Run(() =>
    {
        try
        {
            // No using block: this form is ended through the tray, and the finally block removes
            // the language file and resets the code.
            var form = new MainForm(false);
            form.Show(); Pump();
            // The tracker page is shown first, so the expected title after the switch is the
            // tracker's.
            Field<IconButton[]>(form, "tabs")[6].PerformClick(); Pump();
            // Selecting the index of "en" in Localizer.Codes applies the language at once: both
            // the current code and the file at Localizer.FilePath become "en".
            Field<RoundedComboBox>(form, "languageChoice").SelectedIndex = Array.IndexOf(Localizer.Codes, "en");
            Assert.Equal("en", Localizer.Code);
            Assert.Equal("en", File.ReadAllText(Localizer.FilePath));
            Assert.Equal("Stash tracker", Field<Label>(form, "shellTitle").Text);
            Assert.Equal("PoE 2 Trade", Field<IconButton[]>(form, "tabs")[0].AccessibleName);
            Assert.Equal("Exit", Field<NotifyIcon>(form, "tray").ContextMenuStrip.Items[2].Text);
            ExitThroughTray(form);
            // Resetting the in-memory code shows that the next form takes "en" from the file
            // rather than from the value the first form left.
            Localizer.Code = "ru";
            form = new MainForm(false);
            form.Show(); Pump();
            Assert.Equal("en", Localizer.Code);
            // A new form opens on the first page, so its title is that page's name.
            Assert.Equal("PoE 2 Trade", Field<Label>(form, "shellTitle").Text);
            ExitThroughTray(form);
        }
        finally { File.Delete(Localizer.FilePath); Localizer.Code = "ru"; }
    });

    [Fact]
    public void ShortcutSaveRefusesEqualCombinationsAndPersistsTheRest() => UiThread.Run(() =>
    {
        // ShortcutPath is static, so it is read with a null instance and the type given
        // explicitly.
        string path = Field<string>(null, "ShortcutPath", typeof(MainForm));
        try
        {
            var form = new MainForm(false);
            form.Show(); Pump();
            Func<string, HotkeyBox> box = name => Field<HotkeyBox>(form, name);
            var message = Field<Label>(form, "settingsMessage");
            Field<IconButton>(form, "settingsButton").PerformClick(); Pump();
            Button save = SaveButton(form);
            // This box gets ShiftKey as well as the Shift flag, as pressing Shift with Ctrl held
            // reports; after saving, it must hold the same value as the boxes given plain
            // Ctrl+Shift.
            box("showModifiers").HandleKeyPress(Keys.Control | Keys.Shift | Keys.ShiftKey);
            box("showKey").HandleKeyPress(Keys.F2);
            box("cycleModifiersField").HandleKeyPress(Keys.Control | Keys.Shift);
            box("cycleKeyField").HandleKeyPress(Keys.F2);
            box("watchModifiersField").HandleKeyPress(Keys.Alt);
            box("watchKeyField").HandleKeyPress(Keys.F4);
            // Show and cycle are both Ctrl+Shift+F2 here, so the save is refused.
            save.PerformClick();
            Assert.Equal(Localizer.Translate("Для вызова и переключения выберите разные сочетания."), message.Text);
            box("cycleKeyField").HandleKeyPress(Keys.F3);
            box("watchModifiersField").HandleKeyPress(Keys.Control | Keys.Shift);
            box("watchKeyField").HandleKeyPress(Keys.F3);
            // Now cycle and watch share Ctrl+Shift+F3, which gives the same refusal, and neither
            // refusal may create the shortcut file.
            save.PerformClick();
            Assert.Equal(Localizer.Translate("Для вызова и переключения выберите разные сочетания."), message.Text);
            Assert.False(File.Exists(path));
            // With watch on F4 all three combinations differ; opacity and overlay page are set
            // too, so the same save covers them.
            box("watchKeyField").HandleKeyPress(Keys.F4);
            Field<TrackBar>(form, "opacityChoice").Value = 40;
            Field<RoundedComboBox>(form, "overlayPageChoice").SelectedIndex = 7;
            save.PerformClick();
            Assert.StartsWith(Localizer.Translate("Сохранено: "), message.Text);
            ExitThroughTray(form);
            form = new MainForm(false);
            form.Show(); Pump();
            // A second form must load every box from the file: each modifier box reads 6, and the
            // keys are F2, F3 and F4.
            Assert.Equal(new uint[] { 6, (uint)Keys.F2, 6, (uint)Keys.F3, 6, (uint)Keys.F4 },
                new[] { "showModifiers", "showKey", "cycleModifiersField", "cycleKeyField", "watchModifiersField", "watchKeyField" }.Select(n => box(n).Value));
            Assert.Equal(40, Field<TrackBar>(form, "opacityChoice").Value);
            Assert.Equal(7, Field<RoundedComboBox>(form, "overlayPageChoice").SelectedIndex);
            ExitThroughTray(form);
        }
        finally { File.Delete(path); }
    });

    [Fact]
    public void StartRefusesAProgramFolderWithAChangedFile()
    {
        // Runs outside the UI thread: the built program folder is copied and started as a separate
        // mono process.
        string source = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string[] manifest = File.ReadAllLines(Path.Combine(source, "integrity.manifest"));
        try
        {
            // Each manifest line holds a 64-character digest, two separator characters and the
            // relative path from character 66; every listed file and the manifest itself are
            // copied, with subfolders created as needed.
            foreach (string name in manifest.Select(line => line.Substring(66)).Concat(new[] { "integrity.manifest" }))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, name)));
                File.Copy(Path.Combine(source, name), Path.Combine(folder, name));
            }
            Func<int> check = () =>
            {
                // Starts the copy with --integrity-check in its own folder and returns its exit
                // code, failing the test if it runs longer than 60 s.
                using (var run = Process.Start(new ProcessStartInfo("mono", "Program.exe --integrity-check") { WorkingDirectory = folder, UseShellExecute = false }))
                {
                    Assert.True(run.WaitForExit(60000));
                    return run.ExitCode;
                }
            };
            Assert.Equal(0, check());
            // A passing run must write to integrity-check.txt the digest of Program.exe, taken in
            // lowercase from the manifest line that ends in two spaces and that name.
            string own = manifest.Single(line => line.EndsWith("  Program.exe")).Substring(0, 64).ToLowerInvariant();
            Assert.Equal(own, File.ReadAllText(Path.Combine(folder, "integrity-check.txt")));
            // One appended space changes SlotMap.json; the old result file is deleted so that its
            // absence after the run shows the failing check wrote none.
            File.AppendAllText(Path.Combine(folder, "SlotMap.json"), " ");
            File.Delete(Path.Combine(folder, "integrity-check.txt"));
            Assert.Equal(1, check());
            Assert.False(File.Exists(Path.Combine(folder, "integrity-check.txt")));
            Assert.Contains("Integrity check failed: SlotMap.json", File.ReadAllText(Path.Combine(folder, "startup-error.txt")));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void GlobalHotkeysShowTheOverlayTurnItsPageStartWatchModeAndHideIt() => UiThread.Run(() =>
    {
        var form = new MainForm(false);
        form.Show(); Pump();
        // Waits for the watch shortcut's registration before any key is sent through the X server.
        Until(() => Field<HotkeyListener>(form, "watchShortcut").IsRegistered, 5000);
        Xdotool("key ctrl+shift+space");
        Until(() => Field<bool>(form, "overlayEnabled") && form.Visible, 5000);
        int page = Field<int>(form, "overlayPage");
        Xdotool("key ctrl+shift+Right");
        // Ctrl+Shift+Right must advance the overlay page by exactly one from the value read
        // before.
        Until(() => Field<int>(form, "overlayPage") == page + 1, 5000);
        Xdotool("key ctrl+shift+w");
        Until(() => Field<bool>(form, "watchMode"), 5000);
        Xdotool("key ctrl+shift+space");
        // Pressing the show shortcut a second time hides the window.
        Until(() => !form.Visible, 5000);
        Field<ToggleSwitch>(form, "overlayToggle").Checked = false;
        ExitThroughTray(form);
    });

    [Fact]
    public void AHiddenPageIsSuspendedAndResumedWhenShownAgain() => UiThread.Run(() =>
    {
        using (var form = new MainForm(true, true, null))
        {
            form.Show();
            Call(form, "OnSaveClicked");
            var page = Field<WebViewPane[]>(form, "pages")[0];
            var tabs = Field<IconButton[]>(form, "tabs");
            // The first page must finish navigating with "success" before the tab switch, so the
            // suspension checks run on a loaded page.
            Until(() => page.NavigationResult == "success", 10000);
            tabs[1].PerformClick();
            // Showing another tab suspends the hidden first page, and returning to its tab resumes
            // it, each within 5 s.
            Until(() => page.Suspended, 5000);
            tabs[0].PerformClick();
            Until(() => !page.Suspended, 5000);
            form.Close();
        }
    });

    [Fact]
    public void QuickAccessIconOpensItsPageInOverlayMode() => UiThread.Run(() =>
    {
        using (var form = new MainForm(true, true, null))
        {
            form.Show(); Pump();
            var strip = Field<PageStrip>(form, "overlayNavigation");
            // The quick-access icon is found by its accessible name, the same caption the craft
            // page's title shows; one click must both enter overlay mode and show page 7.
            strip.Controls.OfType<IconButton>().Single(b => b.AccessibleName == "Калькулятор крафта").PerformClick(); Pump();
            Assert.True(Field<bool>(form, "overlayEnabled") && form.TopMost && form.FormBorderStyle == FormBorderStyle.None);
            var pages = Field<WebViewPane[]>(form, "pages");
            Assert.True(pages[7].Host.Visible && !pages[0].Host.Visible);
            form.Close(); Pump();
        }
    });

    [Fact]
    public void ValuationCurrencyOnTheSettingsPageReachesTheTracker() => UiThread.Run(() =>
    {
        // The tracker's settings are under local application data in the PoEHub folder; the
        // finally block deletes this test's three files there.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PoEHub");
        try
        {
            var form = new MainForm(false);
            form.Show(); Pump();
            Field<IconButton>(form, "settingsButton").PerformClick(); Pump();
            // Index 1 of the settings page's currency list must reach the tracker as "Exalted" and
            // be written as the second line of tracker-settings.txt.
            Field<RoundedComboBox>(form, "stashCurrency").SelectedIndex = 1;
            Until(() => Field<Automation.OverlayForm>(form, "stashTracker").IntegratedCurrency == "Exalted", 5000);
            Assert.Equal("Exalted", File.ReadAllLines(Path.Combine(folder, "tracker-settings.txt"))[1]);
            ExitThroughTray(form);
        }
        finally { foreach (string name in new[] { "tracker-settings.txt", "tracker-auto.txt", "background-profit.txt" }) File.Delete(Path.Combine(folder, name)); }
    });
}

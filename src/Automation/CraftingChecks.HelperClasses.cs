/*
 * Applies queued storage changes to the control's ledger snapshot and supplies many small helper
 * classes whose fields are bound up front, so their methods can be passed as delegates. The loader
 * classes wrap one storage call each as a parameterless Func<Task<LedgerSnapshot>> for
 * RunQueuedLoad. RunQueuedLoad awaits the previous task before running its own change, so changes
 * apply one after another in queue order. Other helpers are event handlers for record rows, name
 * input and panel borders, or quantity readers that run an ItemLocator over one particular Bitmap
 * or Snapshot. Several of them share holder objects, so different delegates see the same bitmap,
 * capture or reader.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Vision;
using Widgets;
using DigitReader = App.Vision.DigitReader;
namespace Automation
{
    internal sealed partial class CraftingChecks : UserControl
    {
        /// <summary>
        /// Runs one change after the previous queued task has finished, then swaps in the returned
        /// snapshot and rebuilds only what changed. If previous faults, its exception is rethrown
        /// by the await and caught by the inner catch, so this change is skipped and error is set.
        /// The finally block runs on every exit path, including the early returns after disposal.
        /// </summary>
        async Task RunQueuedLoad(Task previous, Func<Task<LedgerSnapshot>> change, bool expenseOnly, bool selectNewGroup)
        {
            try
            {
                try
                {
                    await previous;
                    // The control can be disposed while the await is pending, so each await is
                    // followed by a disposal check before any field or control is touched.
                    if (IsDisposed)
                        return;
                    // The old snapshot is kept so the steps below can tell what changed and so the
                    // first load, where it is null, takes every branch.
                    var before = data;
                    var after = await change();
                    if (IsDisposed)
                        return;
                    // data is replaced and error cleared only after change() succeeds, so a failed
                    // change leaves the last good snapshot in place.
                    data = after;
                    error = null;
                    // Runs on the first load and whenever the active record differs. For example,
                    // going from active record 5 to 0 logs "from 5 to 0", refreshes manual and the
                    // tracker, clears capture state, and starts nothing because 0 is treated as no
                    // active record.
                    if (before == null || before.ActiveRecord != data.ActiveRecord)
                    {
                        CraftLog.LogInfo("record.activate", new object[] { "from", before?.ActiveRecord ?? 0, "to", data.ActiveRecord });
                        manual.Refresh();
                        clickTracker?.Refresh();
                        // Capture fields are cleared so status from the old record's session is
                        // not shown against the new one; CaptureUpdate also drops late updates for
                        // the old record.
                        captureError = null;
                        captureStatus = null;
                        captureCurrency = null;
                        captureCount = null;
                        if (data.ActiveRecord != 0)
                        {
                            manual.Spend(data.ActiveRecord);
                            // The tracker starts only when one exists and closing is null. A
                            // failure to start is stored in captureError and logged rather than
                            // rethrown, so the new snapshot still applies and the group rebuild
                            // below still runs.
                            if (clickTracker != null && closing == null)
                            {
                                try
                                {
                                    clickTracker.Spend(data.ActiveRecord);
                                }
                                catch (Exception exception)
                                {
                                    captureError = exception.Message;
                                    CraftLog.LogError("tracker.start", exception, new object[] { "record", data.ActiveRecord });
                                }
                            }
                        }
                    }
                    // Takes the id of the last group in the new snapshot. If Groups is empty, Last
                    // throws and the exception is recorded in error after data has already been
                    // replaced.
                    if (selectNewGroup)
                        selectedGroup = data.Groups.Last().Id;
                    // Currencies are rebuilt only on the first load or when the currency sequence
                    // differs element by element.
                    if (before == null || !before.Currencies.SequenceEqual(data.Currencies))
                        RebuildCurrencies(false);
                    // An expense-only change whose old and new snapshots pass SameState keeps the
                    // existing group controls and only updates totals; every other case rebuilds
                    // the groups.
                    if (expenseOnly && before != null && SameState(before, after))
                        UpdateRecordTotals();
                    else
                        RebuildGroups();
                }
                catch (Exception exception)
                {
                    // The message is kept for RefreshState to show; the exception is not rethrown,
                    // so the queue moves on to the next change.
                    error = exception.Message;
                    CraftLog.LogError("update.failed", exception, new object[] { "expenseOnly", expenseOnly });
                }
            }
            finally
            {
                // pendingLoad and queued are reset on success, failure and disposal alike, so the
                // queued count stays balanced; OnMouseRightClick refuses the record menu while it
                // is above zero.
                pendingLoad = false;
                queued--;
                if (!IsDisposed)
                    RefreshState();
            }
        }
        /// <summary>
        /// Predicate that matches a DisplayName by Name alone; prior must be set before use.
        /// </summary>
        private sealed class PriorNameMatcher
        {
            public DisplayName prior;
            public bool Matches(DisplayName candidate) => candidate.Name == prior.Name;
        }
        /// <summary>
        /// Carries one capture status from the capture side to the UI thread; record ties it to the
        /// session that produced it.
        /// </summary>
        private sealed class CaptureUpdate
        {
            public long record;
            public string message, name;
            public long? count;
            public CraftingChecks page7;
            /// <summary>
            /// Runs on the UI thread. Status from a session of another record is stale and ignored.
            /// </summary>
            public void ApplyCapture()
            {
                // Also ignored when the control is disposed or no snapshot is loaded yet. For
                // example, an update for record 3 that arrives after record 4 became active
                // returns here without changing anything.
                if (page7.IsDisposed || page7.data == null || page7.data.ActiveRecord != record)
                    return;
                page7.captureStatus = message;
                page7.captureCurrency = name;
                page7.captureCount = count;
                page7.RefreshState();
            }
        }
        /// <summary>
        /// Lets another thread store an expense through the same queue as UI changes and wait for
        /// it via completion.
        /// </summary>
        private sealed class ExpenseRequest
        {
            public Expense expense;
            public bool fromClick;
            public CraftingChecks page8;
            public TaskCompletionSource<bool> completion;
            /// <summary>
            /// Passed as the change delegate, so the store runs only after earlier queued changes
            /// finish.
            /// </summary>
            public Task<LedgerSnapshot> StoreExpense() => page8.storage.AddExpenseAsync(expense, fromClick);
            /// <summary>
            /// Posted to the UI thread; the caller on the other thread waits on completion.
            /// </summary>
            public async void RunAsync()
            {
                // expenseOnly is true, so when SameState holds only the totals are updated.
                // completion is set once the queued load has been awaited; TrySetResult does not
                // throw if the task is already completed.
                await page8.QueueLoad(StoreExpense, true, false);
                completion.TrySetResult(true);
            }
        }
        /// <summary>
        /// One instance per record row. active records whether the record was active when the row
        /// was built and decides what a click does.
        /// </summary>
        private sealed class RecordRowHandlers
        {
            public bool active;
            public Label name;
            public CraftingChecks owner;
            public Record record;
            /// <summary>
            /// A click on an inactive row selects it and queues SetTrackingAsync with true; a click
            /// on the active row only queues SetTrackingAsync with false.
            /// </summary>
            public void OnPrimaryClick(object sender, EventArgs e)
            {
                if (!active)
                    owner.SelectRecord(record.Id);
                owner.QueueLoad(LoadRecord, false, false);
            }
            /// <summary>
            /// Calls DeleteRecord for this row's record.
            /// </summary>
            public void OnRefreshClick(object sender, EventArgs e) => owner.DeleteRecord(record.Id);
            public void OnMouseLeftClick(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                    owner.SelectRecord(record.Id);
            }
            /// <summary>
            /// Right clicks are ignored while any load is queued. contextRecord is stored before
            /// the menu opens so the menu's actions know which record it was opened for.
            /// </summary>
            public void OnMouseRightClick(object sender, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Right || owner.queued > 0)
                    return;
                owner.contextRecord = record.Id;
                owner.recordMenu.Show(name, e.Location);
            }
            public void OnEditRequested(object sender, EventArgs e) => owner.RenameRecord(record.Id);
            /// <summary>
            /// F2 in the row renames the record, the same as OnEditRequested.
            /// </summary>
            public void OnEditKeyPressed(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.F2)
                    owner.RenameRecord(record.Id);
            }
            public Task<LedgerSnapshot> LoadRecord() => owner.storage.SetTrackingAsync(record.Id, !active);
        }
        /// <summary>
        /// Each loader below binds the arguments of one storage call so the call can be queued as a
        /// parameterless delegate; the Matches predicates compare Id only.
        /// </summary>
        private sealed class NamedLoader
        {
            public string name;
            public CraftingChecks owner;
            public Task<LedgerSnapshot> LoadByName() => owner.storage.AddGroupAsync(name);
        }
        private sealed class GroupNameLoader
        {
            public long groupId;
            public string name;
            public CraftingChecks owner;
            public Task<LedgerSnapshot> LoadByGroupAndName() => owner.storage.InsertRecordAsync(groupId, name);
        }
        /// <summary>
        /// LoadByIdAndName calls RenameGroupAsync with this id, and MatchesGroup compares it with
        /// group ids.
        /// </summary>
        private sealed class RecordNameLoader
        {
            public string name;
            public CraftingChecks owner;
            public long id;
            public bool MatchesGroup(Group group) => group.Id == id;
            public Task<LedgerSnapshot> LoadByIdAndName() => owner.storage.RenameGroupAsync(id, name);
        }
        /// <summary>
        /// LoadRecordByIdAndName renames the record with this id through RenameRecordAsync.
        /// </summary>
        private sealed class RecordFinder
        {
            public string name;
            public CraftingChecks owner;
            public long id;
            public bool MatchesRecord(Record record) => record.Id == id;
            public Task<LedgerSnapshot> LoadRecordByIdAndName() => owner.storage.RenameRecordAsync(id, name);
        }
        private sealed class GroupIdLoader
        {
            public CraftingChecks owner;
            public long id;
            public bool MatchesGroupId(Group group) => group.Id == id;
            public Task<LedgerSnapshot> LoadGroupById() => owner.storage.DeleteGroupAsync(id);
        }
        private sealed class RecordIdLoader
        {
            public CraftingChecks owner;
            public long id;
            public bool MatchesRecordId(Record record) => record.Id == id;
            public Task<LedgerSnapshot> LoadRecordById() => owner.storage.DeleteRecordAsync(id);
        }
        /// <summary>
        /// The accept button is enabled only while the field holds non-whitespace text. Entering
        /// the field focuses it and selects all text, so typing replaces the old name.
        /// </summary>
        private sealed class NameInputHandlers
        {
            public TextBox field;
            public Button accept;
            public void OnFieldTextChanged(object sender, EventArgs e) => accept.Enabled = !string.IsNullOrWhiteSpace(field.Text);
            public void OnFieldEntered(object sender, EventArgs e)
            {
                field.Focus();
                field.SelectAll();
            }
        }
        /// <summary>
        /// Draws a one-pixel Bronze frame along the panel's inner edge. Zero-sized panels are
        /// skipped because Width - 1 or Height - 1 would be negative. OnPanelInvalidate forces a
        /// full repaint so the frame is redrawn at the current edges.
        /// </summary>
        private sealed class PanelBorderPainter
        {
            public Panel panel;
            public void OnPaintBorder(object sender, PaintEventArgs e)
            {
                if (panel.Width < 1 || panel.Height < 1)
                    return;
                // A new pen is created and disposed on each paint.
                using (var pen = new Pen(CraftingChecks.Bronze))
                    e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1);
            }
            public void OnPanelInvalidate(object sender, EventArgs e) => panel.Invalidate();
        }
        private sealed class AnnulmentContext
        {
            public Size client;
            public ItemLocator reader;
        }
        /// <summary>
        /// Both methods make the same ReadQuantity call on the aligned bitmap with both flags
        /// false.
        /// </summary>
        private sealed class AlignedCaptureReader
        {
            public AnnulmentContext owner;
            public Bitmap aligned;
            public long? MatchAlignedArea(ItemLocator.ItemMatch area) => owner.reader.ReadQuantity(aligned, area, owner.client, false, false);
            public long? MatchAlignedRegion(ItemLocator.ItemMatch area) => owner.reader.ReadQuantity(aligned, area, owner.client, false, false);
        }
        private sealed class ClientReaderContext
        {
            public Size client;
            public ItemLocator reader;
        }
        /// <summary>
        /// SceneMatcher, AfterMatcher and EmptiedContext share one ClientReaderContext, so the
        /// scene, after and emptied bitmaps are read with the same reader and client size.
        /// </summary>
        private sealed class SceneMatcher
        {
            public ClientReaderContext owner;
            public Bitmap scene;
            public long? MatchScene(ItemLocator.ItemMatch area) => owner.reader.ReadQuantity(scene, area, owner.client, false, false);
        }
        private sealed class AfterMatcher
        {
            public SceneMatcher sceneMatcher;
            public ClientReaderContext context;
            public Bitmap after;
            public long? MatchAfter(ItemLocator.ItemMatch area) => context.reader.ReadQuantity(after, area, context.client, false, false);
        }
        private sealed class EmptiedContext
        {
            public SceneMatcher sceneMatcher;
            public ClientReaderContext context;
            public Bitmap emptied;
            public long? MatchEmptied(ItemLocator.ItemMatch area) => context.reader.ReadQuantity(emptied, area, context.client, false, false);
        }
        private sealed class ReaderHolder
        {
            public ItemLocator reader;
        }
        private sealed class CaptureHolder
        {
            public Snapshot capture;
        }
        private sealed class ClientRowMatcher
        {
            public CaptureHolder captureHolder;
            public ReaderHolder readerHolder;
            public ItemLocator.ItemMatch inClient;
            /// <summary>
            /// True only for an area strictly above inClient (smaller Y) whose quantity read from
            /// the capture equals 20. Areas at the same Y or lower return false without being read.
            /// </summary>
            public bool IsAboveClient(ItemLocator.ItemMatch area)
            {
                if (area.Area.Y < inClient.Area.Y)
                {
                    long? quantity = readerHolder.reader.ReadItemQuantity(captureHolder.capture, area, true, false);
                    return quantity == 20;
                }
                return false;
            }
        }
        private sealed class ItemReaderHolder
        {
            public ItemLocator reader;
        }
        private sealed class SceneHolder
        {
            public Bitmap scene;
        }
        private sealed class SceneCropper
        {
            public SceneHolder sceneHolder;
            public ItemReaderHolder readerHolder;
            public List<Rectangle> copied;
            /// <summary>
            /// The rectangle is added to copied before cloning, so the list shows every requested
            /// area even when Clone then throws. The clone is a new 32bpp ARGB bitmap, which the
            /// caller must dispose.
            /// </summary>
            public Bitmap CropAndRecord(Rectangle area)
            {
                copied.Add(area);
                return sceneHolder.scene.Clone(area, PixelFormat.Format32bppArgb);
            }
        }
        private sealed class CaptureCheck
        {
            public SceneCropper cropper;
            public SceneHolder sceneHolder;
            public ItemReaderHolder readerHolder;
            public Snapshot capture;
            /// <summary>
            /// True when FindItem finds no item at the point.
            /// </summary>
            public bool HasNoMatchAt(Point point) => readerHolder.reader.FindItem(capture, point) == null;
            public long? MatchCapture(ItemLocator.ItemMatch area) => readerHolder.reader.ReadItemQuantity(capture, area, true, false);
        }
        private sealed class MissingIconChecker
        {
            public CaptureCheck captureCheck;
            public SceneCropper cropper;
            public SceneHolder sceneHolder;
            public ItemReaderHolder readerHolder;
            public List<string> failures;
            /// <summary>
            /// Adds nothing when the item found at (x, y) has the expected name and quantity. For
            /// example, expecting Chaos Orb x5 at 10,20 and finding Chaos Orb x3 with no Tab adds
            /// "Chaos Orb x5 at 10,20: Chaos Orb x3 (icon)". A quantity that cannot be read is null
            /// and prints as empty after "x".
            /// </summary>
            public void AddFailure(string name, int count, int x, int y)
            {
                var found = readerHolder.reader.FindItem(captureCheck.capture, new Point(x, y));
                long? quantity = found != null ? readerHolder.reader.ReadItemQuantity(captureCheck.capture, found, true, false) : null;
                if (found != null && found.Name == name && quantity == count)
                    return;
                string detail = found == null
                    ? "missing"
                    : string.Concat(found.Name, " x", quantity, found.Tab == null ? " (icon)" : " (fixed)");
                failures.Add(string.Concat(name, " x", count, " at ", x, ",", y, ": ", detail));
            }
        }
        private sealed class LayoutReaderHolder
        {
            public ItemLocator reader;
        }
        private sealed class CoveredMatcher
        {
            public LayoutReaderHolder layoutReaderHolder;
            public Snapshot covered;
            public long? MatchCovered(ItemLocator.ItemMatch area) => layoutReaderHolder.reader.ReadItemQuantity(covered, area, false, false);
        }
        private sealed class GridReaderHolder
        {
            public ItemLocator reader;
        }
        private sealed class CaptureMatcher
        {
            public GridReaderHolder gridReaderHolder;
            public Snapshot capture;
            public long? MatchCapturedArea(ItemLocator.ItemMatch area) => gridReaderHolder.reader.ReadItemQuantity(capture, area, false, false);
        }
        /// <summary>
        /// Holds the shared layout for drawing badges: cell bounds, two badge source rectangles, a
        /// reference bitmap and digit glyphs.
        /// </summary>
        private sealed class BadgeLayout
        {
            public Rectangle cell;
            public Rectangle badgeII;
            public Rectangle badgeIII;
            public ItemLocator reader;
            public Bitmap reference;
            public DigitReader.GlyphSample[] glyphs;
            public string artworkDirectory;
            /// <summary>
            /// The tier is stripped before lookup. When artworkDirectory is null only the catalogue
            /// is checked; otherwise a PNG named after the base name also counts.
            /// </summary>
            public bool HasArtwork(string name)
            {
                string baseName = CurrencyCatalog.StripTier(name);
                return CurrencyCatalogue.GetLocalFile(baseName) != null
                    || artworkDirectory != null && File.Exists(Path.Combine(artworkDirectory, baseName + ".png"));
            }
        }
        private sealed class ArtworkSceneHolder
        {
            public Bitmap scene;
        }
        private sealed class NameHolder
        {
            public string name;
        }
        private sealed class BadgeDrawer
        {
            public NameHolder nameHolder;
            public ArtworkSceneHolder sceneHolder;
            public BadgeLayout layout;
            public Bitmap icon;
            /// <summary>
            /// Order matters. The cell is first restored from the reference, which erases earlier
            /// drawing, then the icon and digits are drawn on top. A tier badge is added only when
            /// StripTier changed the name.
            /// </summary>
            public void DrawBadge(string text)
            {
                using (var graphics = Graphics.FromImage(sceneHolder.scene))
                {
                    graphics.DrawImage(layout.reference, layout.cell, layout.cell, GraphicsUnit.Pixel);
                    graphics.DrawImage(icon, layout.cell);
                    CraftingChecks.DrawGlyphText(graphics, layout.cell.X + 3, layout.cell.Y + 4, layout.glyphs, text);
                    string baseName = CurrencyCatalog.StripTier(nameHolder.name);
                    if (baseName != nameHolder.name)
                    {
                        // "Greater " selects badgeII, and any other tiered name gets badgeIII. The
                        // badge sits 2 px in from the cell's right edge and 21 px up from its
                        // bottom. For example, with cell.Right 100 and a badge 12 px wide, it is
                        // drawn at x 86.
                        Rectangle badge = nameHolder.name.StartsWith("Greater ", StringComparison.Ordinal) ? layout.badgeII : layout.badgeIII;
                        graphics.DrawImage(layout.reference,
                            new Rectangle(layout.cell.Right - badge.Width - 2, layout.cell.Bottom - 21, badge.Width, badge.Height),
                            badge, GraphicsUnit.Pixel);
                    }
                }
            }
        }
        private sealed class BadgeCaptureMatcher
        {
            public BadgeDrawer drawer;
            public NameHolder nameHolder;
            public ArtworkSceneHolder sceneHolder;
            public BadgeLayout layout;
            public Snapshot capture;
            public long? MatchBadgeCapture(ItemLocator.ItemMatch area) => layout.reader.ReadItemQuantity(capture, area, false, false);
        }
        private sealed class AreaReader
        {
            public Rectangle area;
            public ItemLocator reader;
            public DigitReader.GlyphSample[] glyphs;
        }
        private sealed class GridHolder
        {
            public Bitmap grid;
        }
        private sealed class ChaosHolder
        {
            public Bitmap chaos;
        }
        private sealed class DivineHolder
        {
            public Bitmap divine;
        }
        private sealed class CurrencyRowDrawer
        {
            public DivineHolder divineHolder;
            public ChaosHolder chaosHolder;
            public GridHolder gridHolder;
            public AreaReader areaReader;
            public Bitmap frame;
            /// <summary>
            /// Clears the frame to black, then copies one grid cell into four targets stepped 55 px
            /// to the right. The third target is also moved 55 px down, so index 2 lands at offset
            /// (110, 55). Only nonzero counts get an icon and digits: the fourth slot uses divine,
            /// the others chaos.
            /// </summary>
            public void DrawCurrencyRow(int first, int second, int third, int fourth)
            {
                // The source rectangle is computed from the grid size each call, so it follows the
                // grid bitmap currently held.
                Rectangle source = StashDetector.GetCellBounds(gridHolder.grid.Size, 12, 1, 1, 1, 1);
                using (var graphics = Graphics.FromImage(frame))
                {
                    graphics.Clear(Color.Black);
                    int[] counts = { first, second, third, fourth };
                    for (int index = 0; index < counts.Length; index++)
                    {
                        Rectangle target = areaReader.area;
                        target.Offset(55 * index, index == 2 ? 55 : 0);
                        graphics.DrawImage(gridHolder.grid, target, source, GraphicsUnit.Pixel);
                        if (counts[index] != 0)
                        {
                            graphics.DrawImage(index == 3 ? divineHolder.divine : chaosHolder.chaos, target);
                            CraftingChecks.DrawGlyphText(graphics, target.X + 3, target.Y + 4, areaReader.glyphs, counts[index].ToString());
                        }
                    }
                }
            }
        }
        private sealed class CurrencyReader
        {
            public CurrencyRowDrawer drawer;
            public DivineHolder divineHolder;
            public ChaosHolder chaosHolder;
            public GridHolder gridHolder;
            public AreaReader areaReader;
            public WindowLayout layout;
            public SpendRun run;
            /// <summary>
            /// Reads whatever the frame holds at the time, so DrawCurrencyRow must run first for
            /// the counts to appear. The Snapshot is disposed only after Spend returns, because the
            /// lambda reads from it.
            /// </summary>
            public Dictionary<string, int> ReadCurrencies(int first, int second)
            {
                using (var capture = Snapshot.Create(drawer.frame, layout, Point.Empty))
                    return run.Spend(area => areaReader.reader.ReadItemQuantity(capture, area, false, false), first, second, false, false);
            }
        }
        private sealed class CurrencyMatcher
        {
            public CurrencyReader currencyReader;
            public CurrencyRowDrawer drawer;
            public DivineHolder divineHolder;
            public ChaosHolder chaosHolder;
            public GridHolder gridHolder;
            public AreaReader areaReader;
            public Snapshot capture;
            /// <summary>
            /// Reads a quantity from the capture field, not from the drawn frame, with both flags
            /// false.
            /// </summary>
            public long? MatchSlot(ItemLocator.ItemMatch area) => areaReader.reader.ReadItemQuantity(capture, area, false, false);
        }
        private sealed class CurrencyAreaMatcher
        {
            public CurrencyReader currencyReader;
            public CurrencyRowDrawer drawer;
            public DivineHolder divineHolder;
            public ChaosHolder chaosHolder;
            public GridHolder gridHolder;
            public AreaReader areaReader;
            public Snapshot capture;
            public long? MatchCurrencyCell(ItemLocator.ItemMatch area) => areaReader.reader.ReadItemQuantity(capture, area, false, false);
        }
        private sealed class NameList
        {
            public string[] names;
        }
        /// <summary>
        /// index and names are read at call time, so changing either field changes what matches.
        /// The &amp;&amp; means the names lookup, which throws for an out-of-range index, runs only
        /// for entries whose template matches.
        /// </summary>
        private sealed class TemplateNameMatcher
        {
            public NameList nameList;
            public int index;
            public bool MatchesTemplateName(SlotMap.SlotEntry entry) => entry.template == "template-07" && entry.Name == nameList.names[index];
        }
        private sealed class TemplateNameFilter
        {
            public NameList nameList;
            public int index;
            public bool MatchesNamedTemplate(SlotMap.SlotEntry entry) => entry.template == "template-07" && entry.Name == nameList.names[index];
        }
        private sealed class DigitMatcher
        {
            public char digit;
            /// <summary>
            /// Compares strings, so the char is converted before comparison.
            /// </summary>
            public bool MatchesDigit(DigitReader.GlyphSample sample) => sample.digit == digit.ToString();
        }
        /// <summary>
        /// Holds ids created by earlier steps so later steps can act on them as delegates.
        /// RemoveSecondRecord calls RenameRecord on the second record. AddChaosOrb stores directly
        /// through storage with fromClick false, while AddRegalEntry goes through SaveClickExpense.
        /// Each Expense is stamped with the UTC time at the moment its delegate is called.
        /// </summary>
        private sealed class SampleDataSeeder
        {
            public long firstGroup;
            public long firstRecord;
            public long secondRecord;
            public string regalFamily;
            public CraftingChecks owner;
            public void RemoveSecondRecord() => owner.RenameRecord(secondRecord);
            public Task<LedgerSnapshot> AddChaosOrb() => owner.storage.AddExpenseAsync(new Expense(firstRecord, "Chaos Orb", 99, DateTimeOffset.UtcNow), false);
            public Task AddRegalEntry() => owner.SaveClickExpense(new Expense(firstRecord, regalFamily, 1, DateTimeOffset.UtcNow));
            public Task<LedgerSnapshot> LoadFirstGroup() => owner.storage.DeleteGroupAsync(firstGroup);
            public Task<LedgerSnapshot> LoadSecondRecord() => owner.storage.DeleteRecordAsync(secondRecord);
        }
    }
}

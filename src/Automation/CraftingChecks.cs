/*
 * Builds a two-pane crafting ledger view: groups on the left, the selected group's records on the
 * right, spending totals in footers, a currency/quantity entry row and a status bar. Every change
 * to the ledger, including the first load and each saved expense, goes through QueueLoad, which
 * chains it onto Pending so changes run one after another. While any change is queued,
 * RefreshState disables editing. Expenses arrive from the manual tracker or the optional click
 * tracker and are moved onto the UI thread before they are queued. CloseAsync stops capture and
 * then waits until Pending stops changing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Tracking;
using Menu = System.Windows.Forms.ContextMenuStrip;

namespace Automation
{
    internal sealed partial class CraftingChecks : UserControl
    {
        private const TextFormatFlags LineText = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter;
        private readonly LedgerStore storage;
        private readonly StackTracker clickTracker;
        /// <summary>
        /// Owned by this control; its spent events are saved as manual expenses, separate from the
        /// optional click tracker passed in.
        /// </summary>
        private readonly CraftTracker manual = new CraftTracker();
        private readonly ListBox groups;
        private readonly Panel recordScroll;
        private readonly TableLayoutPanel recordRows;
        private readonly Panel totalPanel, recordTotalPanel;
        private readonly FlowLayoutPanel total, recordTotal;
        private readonly Label groupsTitle, recordsTitle, emptyGroups, emptyRecords, totalTitle, totalEmpty;
        private readonly Label recordTotalTitle, recordTotalEmpty, status;
        private readonly Button addGroup, addRecord, expand, addExpense, retry;
        private readonly ComboBox currency;
        private readonly NumericUpDown quantity;
        private readonly ToolStripItem groupRename, groupDelete, recordRename;
        /// <summary>
        /// OwnerDraw makes the Popup and Draw handlers wired in the constructor size and paint this
        /// tip; the delays are in milliseconds.
        /// </summary>
        private readonly ToolTip expenseTip = new ToolTip { OwnerDraw = true, InitialDelay = 350, ReshowDelay = 100, AutoPopDelay = 12000 };
        private readonly ToolTip actionTip = new ToolTip();
        private readonly Menu groupMenu = CreateMenu(), recordMenu = CreateMenu();
        /// <summary>
        /// Lookups ignore case, so keys differing only in letter case share one image.
        /// </summary>
        private readonly Dictionary<string, Image> icons = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<long, Label> recordLabels = new Dictionary<long, Label>();
        private readonly Dictionary<long, Button> recordButtons = new Dictionary<long, Button>();
        /// <summary>
        /// Stays null until a load completes; RefreshState treats null as still loading and keeps
        /// every editing control disabled.
        /// </summary>
        private LedgerSnapshot data;
        /// <summary>
        /// Ids use 0 for "none": with selectedGroup at 0 the add-record button stays disabled, and
        /// SelectedGroup resolves to null.
        /// </summary>
        private long selectedGroup, selectedRecord, contextGroup, contextRecord;
        private bool rebuilding, collapsed;
        /// <summary>
        /// Count of changes handed to QueueLoad and not yet settled; any nonzero value disables
        /// editing and shows the saving status.
        /// </summary>
        private int queued;
        private string error;
        /// <summary>
        /// Capture details from the click tracker, appended to the status text only while a record
        /// is being tracked.
        /// </summary>
        private string captureError, captureStatus, captureCurrency;
        private long? captureCount;
        /// <summary>
        /// Set by EnsureLoaded so a second call cannot start another load while the first is still
        /// queued.
        /// </summary>
        private bool pendingLoad;
        /// <summary>
        /// Created on the first CloseAsync call and returned to every later caller, so shutdown
        /// runs only once.
        /// </summary>
        private Task closing;

        /// <summary>
        /// A null path leaves storage null, so EnsureLoaded never loads and the view stays in its
        /// loading state; a null tracker means manual entry only.
        /// </summary>
        internal CraftingChecks(string path, StackTracker tracker = null)
        {
            if (path != null) storage = new LedgerStore(path);
            // Starts as an already completed task, so the first queued change has something to
            // chain onto and closing with nothing queued finishes at once.
            Pending = Task.FromResult(0);
            clickTracker = tracker;
            manual.CurrencySpent += SaveManualExpense;
            if (tracker != null)
            {
                tracker.CurrencySpent += SaveClickExpense;
                tracker.StatusChanged += ShowCaptureStatus;
            }
            DoubleBuffered = true;
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            Dock = DockStyle.Fill;
            Padding = new Padding(12);
            groupsTitle = CreateGoldLabel();
            recordsTitle = CreateGoldLabel();
            totalTitle = CreateGoldLabel();
            totalTitle.Dock = DockStyle.Top;
            totalTitle.Height = 23;
            addGroup = CreateActionButton("+");
            addRecord = CreateActionButton("+");
            expand = CreateActionButton("▾");
            retry = CreateActionButton("");
            retry.Width = 132;
            groups = new ListBox
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Panel,
                ForeColor = Theme.Text,
                BorderStyle = BorderStyle.None,
                DrawMode = DrawMode.OwnerDrawFixed,
                IntegralHeight = false,
                Margin = Padding.Empty,
                Visible = false
            };
            // With OwnerDrawFixed every item uses one ItemHeight, so it is recomputed on font
            // changes; 32 is the starting value.
            groups.FontChanged += UpdateItemHeight;
            groups.ItemHeight = 32;
            groups.DrawItem += DrawGroupItem;
            groups.SelectedIndexChanged += OnGroupSelectionChanged;
            groups.MouseUp += OnGroupsRightClick;
            groups.KeyDown += OnGroupsKeyDown;
            // Menu items start with empty text; ApplyTexts fills in the translated captions.
            groupRename = groupMenu.Items.Add("", null, OnRenameGroupClick);
            groupDelete = groupMenu.Items.Add("", null, OnDeleteGroupClick);
            recordRename = recordMenu.Items.Add("", null, OnDeleteRecordClick);
            emptyGroups = CreateMutedLabel();
            // The list and its empty-state label share one fill area; the list starts hidden.
            Panel groupArea = new Panel { Dock = DockStyle.Fill };
            groupArea.Controls.Add(groups);
            groupArea.Controls.Add(emptyGroups);
            Panel left = CreateCardPanel();
            left.Controls.Add(groupArea);
            left.Controls.Add(CreateHeaderRow(groupsTitle, new[] { addGroup }));
            // Auto-sizing and docked to the top inside an AutoScroll panel, the table grows with
            // its rows, so the outer panel scrolls once rows overflow.
            recordRows = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, Margin = Padding.Empty, Padding = Padding.Empty };
            recordRows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            recordScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            recordScroll.Controls.Add(recordRows);
            emptyRecords = CreateMutedLabel();
            Panel recordArea = new Panel { Dock = DockStyle.Fill };
            recordArea.Controls.Add(recordScroll);
            recordArea.Controls.Add(emptyRecords);
            recordTotalTitle = CreateGoldLabel();
            recordTotalTitle.Dock = DockStyle.Top;
            recordTotalTitle.Height = 23;
            recordTotal = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                WrapContents = false,
                Padding = new Padding(0, 3, 0, 0)
            };
            recordTotalEmpty = CreateMutedLabel();
            recordTotalEmpty.TextAlign = ContentAlignment.MiddleLeft;
            recordTotalEmpty.Padding = Padding.Empty;
            recordTotalPanel = new Panel { Dock = DockStyle.Fill };
            recordTotalPanel.Controls.Add(recordTotal);
            recordTotalPanel.Controls.Add(recordTotalEmpty);
            // Docked last inside the right card, this footer takes the bottom strip before the
            // record area fills the remaining space.
            Panel recordTotalFooter = CreateCardPanel();
            recordTotalFooter.Dock = DockStyle.Bottom;
            recordTotalFooter.Height = 86;
            recordTotalFooter.Padding = new Padding(10, 6, 10, 5);
            recordTotalFooter.Controls.Add(recordTotalPanel);
            recordTotalFooter.Controls.Add(recordTotalTitle);
            Panel right = CreateCardPanel();
            right.Controls.Add(recordArea);
            right.Controls.Add(CreateHeaderRow(recordsTitle, new[] { expand, addRecord }));
            right.Controls.Add(recordTotalFooter);
            // Left and right cards split the width 30/70.
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 1, ColumnCount = 2, Margin = Padding.Empty };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70));
            left.Margin = new Padding(0, 0, 10, 0);
            right.Margin = Padding.Empty;
            layout.Controls.Add(left, 0, 0);
            layout.Controls.Add(right, 1, 0);
            currency = new ComboBox
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Surface,
                ForeColor = Theme.Text,
                AutoCompleteMode = AutoCompleteMode.Suggest,
                AutoCompleteSource = AutoCompleteSource.ListItems,
                FlatStyle = FlatStyle.Flat,
                MaxLength = 120,
                Margin = new Padding(0, 4, 8, 0),
                IntegralHeight = false,
                MaxDropDownItems = 12
            };
            currency.TextChanged += OnRefreshClick;
            // Quantity is held between 1 and int.MaxValue, so it is never zero or negative.
            quantity = new NumericUpDown
            {
                Dock = DockStyle.Fill,
                TextAlign = HorizontalAlignment.Center,
                Minimum = 1,
                Maximum = int.MaxValue,
                Value = 1,
                BackColor = Theme.Surface,
                ForeColor = Theme.Text,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 4, 8, 0)
            };
            addExpense = CreateActionButton("");
            addExpense.Dock = DockStyle.Fill;
            addExpense.Margin = Padding.Empty;
            // Three columns: the currency box takes all spare width, quantity gets 90 px and the
            // add button 156 px.
            TableLayoutPanel entry = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 40,
                Padding = new Padding(0, 6, 0, 2),
                ColumnCount = 3,
                RowCount = 1
            };
            entry.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            entry.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            entry.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 156));
            entry.Controls.Add(currency, 0, 0);
            entry.Controls.Add(quantity, 1, 0);
            entry.Controls.Add(addExpense, 2, 0);
            total = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                WrapContents = false,
                Padding = new Padding(0, 3, 0, 0)
            };
            totalEmpty = CreateMutedLabel();
            totalEmpty.TextAlign = ContentAlignment.MiddleLeft;
            totalEmpty.Padding = Padding.Empty;
            totalPanel = new Panel { Dock = DockStyle.Fill };
            totalPanel.Controls.Add(total);
            totalPanel.Controls.Add(totalEmpty);
            Panel footer = CreateCardPanel();
            footer.Dock = DockStyle.Bottom;
            footer.Height = 86;
            footer.Padding = new Padding(10, 6, 10, 5);
            footer.Controls.Add(totalPanel);
            footer.Controls.Add(totalTitle);
            // AutoEllipsis trims long status text; RefreshState also puts the full text in a
            // tooltip.
            status = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Theme.Muted,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            retry.Dock = DockStyle.Right;
            retry.Visible = false;
            Panel statusBar = new Panel { Dock = DockStyle.Bottom, Height = 29, Padding = new Padding(0, 1, 0, 3) };
            statusBar.Controls.Add(status);
            statusBar.Controls.Add(retry);
            // WinForms docks controls in reverse order of addition. The footer, added last, sits
            // at the very bottom, then the entry row, then the status bar, and the layout added
            // first fills what is left.
            Controls.Add(layout);
            Controls.Add(statusBar);
            Controls.Add(entry);
            Controls.Add(footer);
            retry.Click += OnExportClick;
            addGroup.Click += OnUndoClick;
            addRecord.Click += OnLayoutChanged;
            expand.Click += OnCollapseToggle;
            addExpense.Click += OnSaveClick;
            currency.KeyDown += OnCurrencyKeyDown;
            quantity.KeyDown += OnAddExpenseKeyDown;
            expenseTip.Popup += SizeTotalsTooltip;
            expenseTip.Draw += DrawTotalsTooltip;
            // Runs only after every control exists, because ApplyTexts and RefreshState write to
            // all of them; with data still null, ApplyTexts skips its rebuild branch.
            ApplyTexts();
            RebuildRecords();
            RefreshState();
        }

        /// <summary>
        /// Does nothing without storage, once data is loaded, or while a load is queued. Otherwise
        /// it starts one queued load, which still counts in queued and so shows as loading.
        /// </summary>
        internal void EnsureLoaded()
        {
            if (storage == null || data != null || pendingLoad) return;
            CraftLog.LogInfo("db.load", new object[0]);
            pendingLoad = true;
            QueueLoad(storage.LoadAsync, false);
        }

        /// <summary>
        /// Can be called again after a language change: besides the captions, it rebuilds the
        /// currency list and record rows and repaints the owner-drawn group list once data exists.
        /// </summary>
        internal void ApplyTexts()
        {
            AccessibleName = Localizer.Translate("Калькулятор крафта");
            groupsTitle.Text = Localizer.Translate("Группы");
            groups.AccessibleName = groupsTitle.Text;
            recordsTitle.Text = Localizer.Translate("Записи");
            totalTitle.Text = Localizer.Translate("ВСЕГО ПОТРАЧЕНО");
            totalEmpty.Text = Localizer.Translate("Расходов пока нет");
            recordTotalTitle.Text = Localizer.Translate("ПОТРАЧЕНО НА ЗАПИСЬ");
            recordTotalEmpty.Text = Localizer.Translate("Расходов пока нет");
            emptyGroups.Text = Localizer.Translate("Добавьте группу с помощью +");
            // This hint depends on whether selectedGroup resolves to a group in the current data.
            emptyRecords.Text = Localizer.Translate(SelectedGroup == null ? "Выберите группу" : "Добавьте запись с помощью +");
            addExpense.Text = Localizer.Translate("Добавить расход");
            currency.AccessibleName = Localizer.Translate("Валюта");
            quantity.AccessibleName = Localizer.Translate("Количество");
            retry.Text = Localizer.Translate("Повторить");
            groupRename.Text = recordRename.Text = Localizer.Translate("Переименовать");
            groupDelete.Text = Localizer.Translate("Удалить");
            SetAccessibleText(addGroup, "Добавить группу");
            SetAccessibleText(addRecord, "Добавить запись");
            UpdateExpandState();
            RefreshState();
            if (data != null)
            {
                RebuildCurrencies(true);
                RebuildRecords();
                groups.Invalidate();
            }
        }

        /// <summary>
        /// The two save entry points differ only in the fromClick flag, which reaches the request
        /// and the log's source field.
        /// </summary>
        private Task SaveManualExpense(Expense expense)
        {
            return SaveExpense(expense, false);
        }

        private Task SaveClickExpense(Expense expense)
        {
            return SaveExpense(expense, true);
        }

        /// <summary>
        /// Raised by the click tracker, which may fire off the UI thread. The values are packed
        /// into a CaptureUpdate and applied through BeginInvoke. The log entry is written even when
        /// the control can no longer accept the update.
        /// </summary>
        private void ShowCaptureStatus(long record, string message, string name, long? count)
        {
            CaptureUpdate update = new CaptureUpdate();
            update.record = record;
            update.message = message;
            update.name = name;
            update.count = count;
            update.page7 = this;
            CraftLog.LogInfo("capture.status", new object[] { "record", update.record, "message", update.message, "currency", update.name, "count", update.count });
            // BeginInvoke needs a live window handle, so the update is dropped once the control is
            // disposed or before its handle exists.
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(update.ApplyCapture));
        }

        /// <summary>
        /// Returns a task that stands for storing the expense. If the control is unusable, it logs
        /// the drop and returns a completed task, so the caller is not left waiting although
        /// nothing was stored.
        /// </summary>
        private Task SaveExpense(Expense expense, bool fromClick)
        {
            ExpenseRequest request = new ExpenseRequest();
            request.expense = expense;
            request.fromClick = fromClick;
            request.page8 = this;
            CraftLog.LogInfo("expense.save", new object[] { "record", request.expense.RecordId, "currency", request.expense.Currency, "quantity", request.expense.Quantity, "source", request.fromClick ? "click" : "manual", "time", request.expense.Timestamp });
            if (IsDisposed || !IsHandleCreated)
            {
                CraftLog.LogWarning("expense.dropped", new object[] { "record", request.expense.RecordId, "currency", request.expense.Currency, "quantity", request.expense.Quantity, "reason", "page-not-usable" });
                return Task.FromResult(0);
            }
            // On the UI thread the store is queued directly with expenseOnly set; from another
            // thread, a completion source is attached to the request before RunAsync is posted,
            // and its task is what the caller receives.
            if (!InvokeRequired) return QueueLoad(request.StoreExpense, true, false);
            request.completion = new TaskCompletionSource<bool>();
            BeginInvoke(new Action(request.RunAsync));
            return request.completion.Task;
        }

        /// <summary>
        /// Repeated calls share one task, so waiting on close from several places runs shutdown
        /// once.
        /// </summary>
        internal Task CloseAsync()
        {
            if (closing == null) closing = RunCloseAsync();
            return closing;
        }

        /// <summary>
        /// Stops click capture, lets the tracker publish what it still holds, then waits until no
        /// queued change is left.
        /// </summary>
        private async Task RunCloseAsync()
        {
            manual.Refresh();
            if (clickTracker != null) await clickTracker.Drain();
            // Awaits Pending until it stops changing, because queued or drained work can queue
            // further changes. For example, with Pending = A, awaiting A may replace it with B;
            // the loop then awaits B, finds Pending still B and ends.
            for (Task last = null; last != Pending;) await (last = Pending);
        }

        /// <summary>
        /// Each change waits for the previous Pending before it runs, so changes apply in call
        /// order. Raising queued and refreshing first disables editing at once, before the change
        /// even starts.
        /// </summary>
        private Task QueueLoad(Func<Task<LedgerSnapshot>> change, bool expenseOnly = false, bool selectNewGroup = false)
        {
            queued++;
            RefreshState();
            Pending = RunQueuedLoad(Pending, change, expenseOnly, selectNewGroup);
            return Pending;
        }

        /// <summary>
        /// The group count is compared first because Zip stops at the shorter list. Groups are
        /// paired by position, so the same groups in a different order do not match.
        /// </summary>
        private static bool SameState(LedgerSnapshot left, LedgerSnapshot right)
        {
            return left.ActiveRecord == right.ActiveRecord && left.Groups.Count == right.Groups.Count
                && left.Groups.Zip(right.Groups, SameGroupContents).All(IsTrue);
        }

        /// <summary>
        /// Returns early until addExpense and status both exist.
        /// </summary>
        private void RefreshState()
        {
            if (addExpense == null || status == null) return;
            // Editing needs loaded data and an empty queue; entry of expenses also needs an active
            // record, and the add button needs non-blank currency text.
            bool ready = data != null && queued == 0;
            bool tracking = ready && data.ActiveRecord != 0;
            addGroup.Enabled = ready;
            addRecord.Enabled = ready && selectedGroup != 0;
            groupRename.Enabled = groupDelete.Enabled = recordRename.Enabled = ready;
            foreach (Control row in recordRows.Controls) row.Enabled = ready;
            currency.Enabled = quantity.Enabled = tracking;
            addExpense.Enabled = tracking && !string.IsNullOrWhiteSpace(currency.Text);
            // Retry is offered only when loading failed outright: no data, an error set and
            // nothing still queued.
            retry.Visible = data == null && error != null && queued == 0;
            // Messages go by priority: database error, loading, saving, capture error, not
            // tracking, then the active group and record. For example, loaded data with one queued
            // save shows saving even when a capture error is set.
            if (error != null)
                status.Text = Localizer.Translate("Ошибка базы крафта") + " — " + error;
            else if (data == null)
                status.Text = Localizer.Translate("Загрузка…");
            else if (queued > 0)
                status.Text = Localizer.Translate("Сохранение…");
            else if (captureError != null)
                status.Text = Localizer.Translate("Учёт по кликам недоступен") + " — " + captureError;
            else if (!tracking)
                status.Text = Localizer.Translate(clickTracker == null ? "Ручной учёт · Нажмите ▶ у записи, чтобы начать" : "Нажмите ▶ для учёта по остатку валюты");
            else
            {
                // Relies on the active record id belonging to a record in some loaded group, since
                // First throws when nothing matches.
                Group group = data.Groups.First(HasActiveRecord);
                Record record = group.Records.First(IsActiveRecord);
                status.Text = Localizer.Translate(clickTracker == null ? "Ручной учёт" : "Учёт по остатку") + " · " + group.Name + " / " + record.Name;
                if (clickTracker != null)
                {
                    status.Text += " · " + Localizer.Translate(captureStatus ?? "Выберите стак правым кликом");
                    if (captureCurrency != null) status.Text += " · " + CurrencyCatalog.Describe(captureCurrency);
                    if (captureCount.HasValue) status.Text += " ×" + captureCount.Value.ToString(CultureInfo.CurrentCulture);
                }
            }
            // The status uses the active colour for errors and while tracking, and the muted theme
            // colour otherwise.
            status.ForeColor = error != null || captureError != null || tracking ? ActiveText : Theme.Muted;
            actionTip.SetToolTip(status, status.Text);
        }

        /// <summary>
        /// The most recently queued change; RunCloseAsync watches it to know when the queue is
        /// empty.
        /// </summary>
        internal Task Pending { get; private set; }
        private Group SelectedGroup
        {
            // Looked up on every read against the current data, so it is null when nothing is
            // loaded or when the stored id, such as 0, matches no group.
            get { return data == null ? null : data.Groups.FirstOrDefault(item => item.Id == selectedGroup); }
        }
    }
}

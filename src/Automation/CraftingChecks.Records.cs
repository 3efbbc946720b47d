/*
 * Builds and refreshes the groups and records panel of the crafting checks control: the currency
 * picker, the owner-drawn group list, one row per record in the selected group, and the spending
 * chips for the group and the selected record. RebuildGroups cascades into RebuildRecords, which
 * ends with UpdateExpandState and UpdateRecordTotals. UpdateRecordTotals then calls
 * RefreshSelection. The selectedGroup and selectedRecord ids survive each rebuild when they still
 * exist. Add, rename and delete only collect input, then hand the storage call to QueueLoad, which
 * refreshes the view afterwards. The totals tooltip reads each record label's Tag, which
 * UpdateRecordTotals fills with sorted spending.
 */
namespace Automation;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using App.Vision;
using W = System.Windows.Forms;

internal sealed partial class CraftingChecks : W::UserControl {
    /// <summary>
    /// Repopulates the currency combo and keeps what the user had. A prior selection is looked up
    /// again in the new list, and a miss gives FindIndex -1, which clears the selection. Failing
    /// that, typed text is put back. With neither, the first entry is selected only when
    /// storedVersion is false.
    /// </summary>
    private void RebuildCurrencies(bool storedVersion) {
        var prior = currency.SelectedItem as DisplayName;
        var entered = currency.Text;
        DisplayName[] items = [.. CurrencyCatalog.GetSearchNames(data).Select(ToDisplayName)];
        currency.BeginUpdate();
        try {
            currency.Items.Clear();
            currency.Items.AddRange(items);
            if (prior != null) currency.SelectedIndex = Array.FindIndex(items, new PriorNameMatcher { prior = prior }.Matches);
            else if (entered.Length > 0) currency.Text = entered;
            else if (!storedVersion) currency.SelectedIndex = 0;
        } finally { currency.EndUpdate(); }
    }
    /// <summary>
    /// The rebuilding flag stays true for the whole repopulation and is reset in finally even if
    /// filling the list throws.
    /// </summary>
    private void RebuildGroups() {
        int selected;
        rebuilding = true;
        groups.BeginUpdate();
        try {
            groups.Items.Clear();
            groups.Items.AddRange([.. data.Groups]);
            // A selected group that no longer exists falls back to the first group. For example, a
            // stored id of 7 that was deleted gives index -1, so index 0 is used and selectedGroup
            // becomes that group's Id. With no groups, selectedGroup becomes 0.
            selected = data.Groups.FindIndex(group => group.Id == selectedGroup);
            if (selected < 0 && data.Groups.Count > 0) selected = 0;
            // Shown before selecting: Mono's ListBox keeps a stale top index for a selection made while hidden.
            emptyGroups.Visible = data.Groups.Count == 0;
            groups.Visible = data.Groups.Count > 0;
            groups.SelectedIndex = selected;
            selectedGroup = selected < 0 ? 0 : data.Groups[selected].Id;
        } finally { rebuilding = false; groups.EndUpdate(); }
        RebuildRecords();
    }
    /// <summary>
    /// Chooses which record stays selected. The current one is kept if it is still in the group.
    /// Otherwise the active record is used when it belongs to this group, otherwise 0, meaning
    /// none.
    /// </summary>
    private void RebuildRecords() {
        var group = SelectedGroup;
        if (group == null) selectedRecord = 0;
        else if (group.Records.All(record => record.Id != selectedRecord)) selectedRecord = group.Records.Any(record => record.Id == data.ActiveRecord) ? data.ActiveRecord : 0;
        recordRows.SuspendLayout();
        try {
            // Tooltips are detached while recordButtons still holds the old buttons. Only after
            // that are the lookup maps cleared and the old row controls disposed.
            expenseTip.RemoveAll();
            foreach (W::Button button in recordButtons.Values) actionTip.SetToolTip(button, null);
            recordLabels.Clear();
            recordButtons.Clear();
            ClearControls(recordRows);
            recordRows.RowStyles.Clear();
            recordRows.RowCount = 0;
            if (group != null) foreach (var record in group.Records) {
                    // RowCount++ yields the old count as the row index, so the first record goes
                    // to row 0 and RowCount becomes 1.
                    int row = recordRows.RowCount++;
                    recordRows.RowStyles.Add(new(W::SizeType.AutoSize));
                    recordRows.Controls.Add(CreateRecordRow(record), 0, row);
                }
        } finally { recordRows.ResumeLayout(); }
        // Row labels must exist before the totals pass, because UpdateRecordTotals looks each
        // record's label up by id.
        UpdateExpandState();
        UpdateRecordTotals();
    }
    private void UpdateExpandState() {
        var group = SelectedGroup;
        recordScroll.Visible = !collapsed && group != null && group.Records.Count > 0;
        emptyRecords.Visible = !collapsed && (group == null || group.Records.Count == 0);
        emptyRecords.Text = Localizer.Translate(group == null ? "Выберите группу" : "Добавьте запись с помощью +");
        expand.Text = collapsed ? "▸" : "▾";
        SetAccessibleText(expand, collapsed ? "Развернуть записи" : "Свернуть записи");
    }
    /// <summary>
    /// Builds one card row. Start/stop is docked left, delete right, and the name label fills the
    /// rest. The label is added first so that docking, which handles the last-added control first,
    /// leaves it the space between the buttons. The active record gets inverted colours and a stop
    /// glyph.
    /// </summary>
    private W::Panel CreateRecordRow(Record record) {
        bool active = record.Id == data.ActiveRecord;
        var buttonColor = active ? ActiveText : Theme.Gold;
        var panel = CreateCardPanel();
        panel.BackColor = active ? ActiveBackground : Theme.Surface;
        panel.Height = Math.Max(35, Font.Height + 15);
        panel.Margin = new(0, 0, 0, 5);
        panel.Padding = new(1);
        var start = CreateActionButton(active ? "■" : "▶");
        start.Dock = W::DockStyle.Left;
        start.ForeColor = buttonColor;
        start.BackColor = panel.BackColor;
        SetAccessibleText(start, active ? "Остановить учёт" : "Начать учёт");
        // The handler captures whether the record was active when the row was built, so every
        // rebuild creates a fresh handler for the current state.
        start.Click += new RecordRowHandlers { active = active, owner = this, record = record }.OnPrimaryClick;
        recordButtons.Add(record.Id, start);
        var remove = CreateActionButton("×");
        remove.Dock = W::DockStyle.Right;
        remove.BackColor = panel.BackColor;
        remove.AccessibleName = Localizer.Translate("Удалить запись");
        remove.Click += (_, _) => DeleteRecord(record.Id);
        var name = new W::Label {
            Text = record.Name,
            ForeColor = active ? ActiveText : Theme.Text,
            Dock = W::DockStyle.Fill,
            Padding = new(10, 0, 2, 0),
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Cursor = W::Cursors.Hand
        };
        // Выбор — по нажатию, сделанному над меткой; кнопки выбором не перехватываются.
        name.MouseClick += (_, e) => { if (e.Button == W::MouseButtons.Left) SelectRecord(record.Id); };
        // contextRecord is set before the menu opens, so the menu's actions know which record was
        // right-clicked.
        name.MouseUp += (_, e) => { if (e.Button == W::MouseButtons.Right) { contextRecord = record.Id; recordMenu.Show(W::Cursor.Position); } };
        name.DoubleClick += (_, _) => RenameRecord(record.Id);
        // The Apps (menu) key on the start button opens the same record menu, anchored to the
        // button, for keyboard users.
        start.KeyDown += (_, e) => {
            if (e.KeyCode != W::Keys.Apps) return;
            contextRecord = record.Id;
            recordMenu.Show(start, new Point(0, 0));
            e.Handled = true;
        };
        panel.Controls.Add(name);
        panel.Controls.Add(remove);
        panel.Controls.Add(start);
        recordLabels.Add(record.Id, name);
        return panel;
    }
    /// <summary>
    /// Repeated clicks on the selected record do nothing. A new selection only recolours labels and
    /// redraws the record totals; no rows are rebuilt.
    /// </summary>
    private void SelectRecord(long id) {
        if (selectedRecord == id) return;
        selectedRecord = id;
        RefreshSelection(SelectedGroup);
    }
    private void UpdateRecordTotals() {
        var group = SelectedGroup;
        foreach (var record in group?.Records ?? []) {
            var label = recordLabels[record.Id];
            // The sorted spending goes into the label's Tag, where the totals tooltip's size and
            // draw handlers read it.
            label.Tag = SortExpenses(record.Totals);
            // A tooltip text must be set for the popup to show at all. It is set only once per
            // label, and RemoveAll in RebuildRecords resets it.
            if (string.IsNullOrEmpty(expenseTip.GetToolTip(label))) expenseTip.SetToolTip(label, record.Name);
        }
        RefreshSelection(group);
        total.SuspendLayout();
        try {
            foreach (W::Control control in total.Controls) actionTip.SetToolTip(control, null);
            ClearControls(total);
            bool any = group != null && group.Totals.Count > 0;
            totalEmpty.Visible = !any;
            total.Visible = any;
            // Returning here still runs finally, so layout is resumed on the empty path too.
            if (!any) return;
            foreach (var item in SortExpenses(group!.Totals)) {
                var amount = new CurrencyChip(this, item.Key, item.Value);
                total.Controls.Add(amount);
                actionTip.SetToolTip(amount, amount.AccessibleName);
            }
        } finally { total.ResumeLayout(); }
    }
    private void RefreshSelection(Group? group) {
        // Only the selected record's label is tinted; every other label goes transparent.
        foreach (var item in recordLabels) item.Value.BackColor = item.Key == selectedRecord ? SelectedBackground : Color.Transparent;
        var record = group?.Records.FirstOrDefault(@record => @record.Id == selectedRecord);
        recordTotalTitle.Text = record == null ? Localizer.Translate("ПОТРАЧЕНО НА ЗАПИСЬ") : Localizer.Translate("ПОТРАЧЕНО НА ЗАПИСЬ") + " · " + record.Name;
        recordTotal.SuspendLayout();
        try {
            foreach (W::Control control in recordTotal.Controls) actionTip.SetToolTip(control, null);
            ClearControls(recordTotal);
            bool any = record != null && record.Totals.Count > 0;
            recordTotalEmpty.Visible = !any;
            recordTotal.Visible = any;
            if (!any) return;
            foreach (var item in SortExpenses(record!.Totals)) {
                var amount = new CurrencyChip(this, item.Key, item.Value);
                recordTotal.Controls.Add(amount);
                actionTip.SetToolTip(amount, amount.AccessibleName);
            }
        } finally { recordTotal.ResumeLayout(); }
    }
    /// <summary>
    /// Owner-draws a group entry: the background, a bronze bar on the left edge when selected, the
    /// name ellipsised on the left, and the record count right-aligned. Example: a width of 200 and
    /// a count "12" measuring 14 give area 22. The name then gets 160 px from x+11, and the count
    /// sits in a 22 px box ending 6 px before the right edge.
    /// </summary>
    private void DrawGroupItem(object? sender, W::DrawItemEventArgs e) {
        if (e.Index < 0 || e.Index >= groups.Items.Count) return;
        var group = (Group) groups.Items[e.Index];
        bool selected = (e.State & W::DrawItemState.Selected) != 0;
        using (var background = new SolidBrush(selected ? SelectedBackground : Theme.Panel)) e.Graphics.FillRectangle(background, e.Bounds);
        if (selected) using (var accent = new Pen(Bronze, 2)) e.Graphics.DrawLine(accent, e.Bounds.Left + 1, e.Bounds.Top, e.Bounds.Left + 1, e.Bounds.Bottom);
        string count = group.Records.Count.ToString(System.Globalization.CultureInfo.CurrentCulture);
        int area = W::TextRenderer.MeasureText(count, e.Font!).Width + 8;
        W::TextRenderer.DrawText(e.Graphics, group.Name, e.Font!, new Rectangle(e.Bounds.X + 11, e.Bounds.Y, Math.Max(1, e.Bounds.Width - area - 18), e.Bounds.Height), selected ? Theme.Gold : Theme.Text, W::TextFormatFlags.EndEllipsis | W::TextFormatFlags.SingleLine | W::TextFormatFlags.VerticalCenter);
        W::TextRenderer.DrawText(e.Graphics, count, e.Font!, new Rectangle(e.Bounds.Right - area - 6, e.Bounds.Y, area, e.Bounds.Height), selected ? Theme.Gold : Theme.Muted, W::TextFormatFlags.EndEllipsis | W::TextFormatFlags.Right | W::TextFormatFlags.SingleLine | W::TextFormatFlags.VerticalCenter);
        e.DrawFocusRectangle();
    }
    /// <summary>
    /// Largest amount first, with ties ordered by name ignoring case. For example, {b:5, A:5, c:9}
    /// sorts as c, A, b.
    /// </summary>
    private static KeyValuePair<string, long>[] SortExpenses(Dictionary<string, long> values) =>
        [.. values.OrderByDescending(item => item.Value).ThenBy(item => item.Key, StringComparer.OrdinalIgnoreCase)];
    private const int ExpensesPerColumn = 12;
    // Высота строки берётся из шрифта окна, а не из константы в пикселях
    private int ExpenseHeight => Math.Max(25, Font.Height + 7);
    private void SizeTotalsTooltip(object? sender, W::PopupEventArgs e) {
        var items = (KeyValuePair<string, long>[]) e.AssociatedControl!.Tag!;
        if (items.Length == 0) {
            e.ToolTipSize = new(W::TextRenderer.MeasureText(totalEmpty.Text, Font).Width + 20, ExpenseHeight + 4);
            return;
        }
        // Ceiling division over 12 rows per column: 13 entries give 2 columns, while the height
        // counts at most 12 rows.
        int columns = (items.Length + ExpensesPerColumn - 1) / ExpensesPerColumn;
        // The column width is the widest chip, capped at 290 px.
        int width = Math.Min(290, items.Max(MeasureChipWidth));
        e.ToolTipSize = new(12 + columns * width, 10 + Math.Min(items.Length, ExpensesPerColumn) * ExpenseHeight);
    }
    private void DrawTotalsTooltip(object? sender, W::DrawToolTipEventArgs e) {
        e.Graphics.Clear(Theme.Background);
        using (var border = new Pen(Bronze)) e.Graphics.DrawRectangle(border, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
        var items = (KeyValuePair<string, long>[]) e.AssociatedControl!.Tag!;
        if (items.Length == 0) {
            W::TextRenderer.DrawText(e.Graphics, totalEmpty.Text, Font, Rectangle.Inflate(e.Bounds, -9, 0), Theme.Muted, W::TextFormatFlags.EndEllipsis | W::TextFormatFlags.SingleLine | W::TextFormatFlags.VerticalCenter);
            return;
        }
        // Uses the same column count as SizeTotalsTooltip. Each column gets an equal share of the
        // width left after 12 px of margins.
        int columns = (items.Length + ExpensesPerColumn - 1) / ExpensesPerColumn;
        int margin = 7, gap = 4, icon = 20, column = (e.Bounds.Width - 12) / columns;
        for (int i = 0; i < items.Length; i++) {
            // Entries fill a column top to bottom before moving right. Entry 13 (i = 13) lands in
            // column 1, row 1.
            int x = e.Bounds.X + margin + i / ExpensesPerColumn * column;
            int y = e.Bounds.Y + margin - 2 + i % ExpensesPerColumn * ExpenseHeight;
            DrawExpenseIcon(e.Graphics, items[i].Key, new(x, y + (ExpenseHeight - icon) / 2, icon, icon));
            W::TextRenderer.DrawText(e.Graphics, FormatExpense(items[i]), Font, new Rectangle(x + icon + gap, y, column - icon - gap - 2, ExpenseHeight), Theme.Text, W::TextFormatFlags.EndEllipsis | W::TextFormatFlags.SingleLine | W::TextFormatFlags.VerticalCenter);
        }
    }
    /// <summary>
    /// Formats the amount with thousands grouping in the current culture, e.g. 12345 becomes
    /// "12,345" in en-US.
    /// </summary>
    private static string FormatExpense(KeyValuePair<string, long> item) =>
        CurrencyCatalog.Describe(item.Key) + " ×" + item.Value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    private void DrawExpenseIcon(Graphics graphics, string name, Rectangle box) {
        string key = CurrencyCatalog.StripTier(name);
        // The cache is keyed by the name with its tier stripped, and it also stores null for icons
        // that failed to load, so a failed load is not retried on every draw.
        if (!icons.TryGetValue(key, out Image? icon)) {
            try { icon = CurrencyCatalogue.GetIcon(key); } catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) {}
            icons[key] = icon;
        }
        if (icon != null) graphics.DrawImage(icon, box);
        else {
            using var pen = new Pen(Bronze, 1.5f);
            var outer = Rectangle.Inflate(box, -3, -3);
            graphics.DrawEllipse(pen, outer);
            graphics.DrawEllipse(pen, Rectangle.Inflate(outer, -3, -3));
        }
    }
    private void AddGroup() {
        var name = PromptText("Добавить группу", "");
        if (name != null) QueueLoad(() => storage.AddGroupAsync(name), false, true);
    }
    private void AddRecord() {
        // The group id is read before the dialog opens, so the record goes to the group that was
        // selected when Add was pressed.
        long groupId = selectedGroup;
        var name = PromptText("Добавить запись", "");
        if (name == null) return;
        // The record list is expanded so the new record is visible once the reload finishes.
        collapsed = false;
        QueueLoad(() => storage.InsertRecordAsync(groupId, name), false, false);
    }
    private void RenameGroup(long id) {
        var group = data.Groups.FirstOrDefault(item => item.Id == id);
        if (group == null) return;
        var name = PromptText("Переименовать группу", group.Name);
        // PromptText returns trimmed text, so a rename that only adds spaces matches the old name
        // and is not saved.
        if (name != null && name != group.Name) QueueLoad(() => storage.RenameGroupAsync(id, name), false, false);
    }
    private void RenameRecord(long id) {
        var record = SelectedGroup!.Records.FirstOrDefault(item => item.Id == id);
        if (record == null) return;
        var name = PromptText("Переименовать запись", record.Name);
        if (name != null && name != record.Name) QueueLoad(() => storage.RenameRecordAsync(id, name), false, false);
    }
    private void DeleteGroup(long id) {
        var group = data.Groups.FirstOrDefault(item => item.Id == id);
        if (group != null && ConfirmDelete("Удалить группу", "Записи группы и их расходы будут удалены.", group.Name)) QueueLoad(() => storage.DeleteGroupAsync(id), false, false);
    }
    private void DeleteRecord(long id) {
        var record = SelectedGroup!.Records.FirstOrDefault(item => item.Id == id);
        if (record != null && ConfirmDelete("Удалить запись", "Расходы записи будут удалены.", record.Name)) QueueLoad(() => storage.DeleteRecordAsync(id), false, false);
    }
    /// <summary>
    /// The default button is No (Button2), so pressing Enter does not delete.
    /// </summary>
    private bool ConfirmDelete(string title, string detail, string name) =>
        W::MessageBox.Show(this, name + Environment.NewLine + Environment.NewLine + Localizer.Translate(detail), Localizer.Translate(title), W::MessageBoxButtons.YesNo, W::MessageBoxIcon.Warning, W::MessageBoxDefaultButton.Button2) == W::DialogResult.Yes;
    /// <summary>
    /// Shows a modal name dialog. Save is enabled only while the text has a non-whitespace
    /// character, and input is limited to 160 characters. Returns the trimmed text on Save, and
    /// null on Cancel, Escape or close.
    /// </summary>
    private string? PromptText(string title, string value) {
        using var form = new W::Form { Text = Localizer.Translate(title), StartPosition = W::FormStartPosition.CenterParent, FormBorderStyle = W::FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, AutoScaleMode = W::AutoScaleMode.Dpi, BackColor = Theme.Panel, Font = Font, ClientSize = new(390, 118), Padding = new(14) };
        var field = new W::TextBox { Text = value, MaxLength = 160, Dock = W::DockStyle.Top, BackColor = Theme.Surface, ForeColor = Theme.Text, BorderStyle = W::BorderStyle.FixedSingle, AccessibleName = Localizer.Translate("Название") };
        W::Button accept = CreateActionButton(Localizer.Translate("Сохранить")), cancel = CreateActionButton(Localizer.Translate("Отмена"));
        accept.Width = 144; accept.DialogResult = W::DialogResult.OK; accept.Enabled = !string.IsNullOrWhiteSpace(field.Text);
        cancel.Width = 112; cancel.DialogResult = W::DialogResult.Cancel;
        field.TextChanged += (_, _) => accept.Enabled = !string.IsNullOrWhiteSpace(field.Text);
        var buttons = new W::FlowLayoutPanel { Dock = W::DockStyle.Bottom, Height = 35, FlowDirection = W::FlowDirection.RightToLeft };
        // With right-to-left flow the first-added Cancel sits rightmost and Save to its left.
        buttons.Controls.Add(cancel); buttons.Controls.Add(accept);
        form.Controls.Add(field); form.Controls.Add(buttons); form.AcceptButton = accept; form.CancelButton = cancel;
        // The starting text is selected so typing replaces it.
        form.Shown += (_, _) => field.SelectAll();
        return form.ShowDialog(this) == W::DialogResult.OK ? field.Text.Trim() : null;
    }
    /// <summary>
    /// The tooltip repeats the accessible name, so hover text and screen-reader text stay the same.
    /// </summary>
    private void SetAccessibleText(W::Control control, string name) {
        control.AccessibleName = Localizer.Translate(name);
        actionTip.SetToolTip(control, control.AccessibleName);
    }
    private static W::Label CreateGoldLabel() => new() { ForeColor = Theme.Gold, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoEllipsis = true };
    private static W::Label CreateMutedLabel() => new() { Dock = W::DockStyle.Fill, ForeColor = Theme.Muted, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, AutoEllipsis = true, Padding = new(5) };
    private static W::Panel CreateCardPanel() {
        var panel = new W::Panel { Dock = W::DockStyle.Fill, BackColor = Theme.Panel, Padding = new(8) };
        // The border is drawn to Width-1 and Height-1 so its right and bottom lines fall inside
        // the panel. Invalidating on resize redraws the border along the new edges.
        panel.Paint += (_, e) => { using var pen = new Pen(Theme.Line); e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1); };
        panel.Resize += (_, _) => panel.Invalidate();
        return panel;
    }
    /// <summary>
    /// Buttons added later are docked first, so they read left to right in the order passed, with
    /// the title filling what remains.
    /// </summary>
    private static W::Panel CreateHeaderRow(W::Label title, params W::Button[] buttons) {
        var panel = new W::Panel { Dock = W::DockStyle.Top, Height = 38, Padding = new(2, 0, 0, 6) };
        title.Dock = W::DockStyle.Fill;
        panel.Controls.Add(title);
        foreach (var button in buttons) { button.Dock = W::DockStyle.Right; panel.Controls.Add(button); }
        return panel;
    }
    private static W::Button CreateActionButton(string text) => new HoverButton { Text = text, Width = 34, Height = 30, ForeColor = Theme.Gold, BackColor = Theme.Surface, FlatStyle = W::FlatStyle.Flat, Cursor = W::Cursors.Hand };
    private static W::ContextMenuStrip CreateMenu() => new() { BackColor = Theme.Surface, ForeColor = Theme.Text, ShowImageMargin = false };
    /// <summary>
    /// Walks backwards because disposing a child removes it from its parent's collection, which
    /// would shift the indices ahead of a forward loop.
    /// </summary>
    private static void ClearControls(W::Control control) { for (int i = control.Controls.Count - 1; i >= 0; i--) control.Controls[i].Dispose(); }
    protected override void Dispose(bool disposing) {
        if (disposing) {
            // Unsubscribes from the trackers so they no longer call back into this control once it
            // is disposed.
            manual.CurrencySpent -= SaveManualExpense;
            manual.Refresh();
            if (clickTracker != null) {
                clickTracker.CurrencySpent -= SaveClickExpense;
                clickTracker.StatusChanged -= ShowCaptureStatus;
                clickTracker.Refresh();
            }
            expenseTip.Dispose();
            actionTip.Dispose();
            groupMenu.Dispose();
            recordMenu.Dispose();
            // Cache entries may be null for icons that failed to load.
            foreach (var icon in icons.Values) icon?.Dispose();
        }
        base.Dispose(disposing);
    }
}

/*
 * Event handlers and small helpers for a crafting-check page: they react to clicks and keys on a
 * group list and expense entry, and supply comparison, selection and formatting delegates for LINQ
 * queries over groups, records and item matches. Group handlers keep selectedGroup and
 * contextGroup, where 0 means no group, and do nothing while rebuilding is set or while queued is
 * above zero. The test helpers drive the UI by reflection or a timer and throw
 * InvalidOperationException through Require when a check fails. CurrencyChip and DisplayName
 * render currency names through CurrencyCatalog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using App.Vision;

namespace Automation
{
	internal sealed partial class CraftingChecks : UserControl
	{
		/// <summary>
		/// Border color drawn around each CurrencyChip.
		/// </summary>
		private static readonly Color Bronze = Color.FromArgb(106, 85, 59);
		private static readonly Color SelectedBackground = Color.FromArgb(70, 53, 34);
		private static readonly Color ActiveBackground = Color.FromArgb(61, 29, 27);
		private static readonly Color ActiveText = Color.FromArgb(245, 153, 138);

		/// <summary>
		/// Calls the protected OnMouseClick by reflection so the label for recordId runs its click
		/// handlers as if left-clicked once at (15, 15).
		/// </summary>
		private void RaiseRecordClick(long recordId)
		{
			MethodInfo mouseClick = typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic);
			mouseClick.Invoke(recordLabels[recordId], new object[] { new MouseEventArgs(MouseButtons.Left, 1, 15, 15, 0) });
		}

		/// <summary>
		/// A Windows Forms timer ticks on the UI thread, so the filler's 30 ms ticks run only while
		/// trigger pumps messages, for example while a modal dialog is shown. The timer is disposed
		/// as soon as trigger returns, and the check then passes only if input.entered was set to
		/// true meanwhile.
		/// </summary>
		private static void RunWithDialogTimer(Action trigger, string name)
		{
			var input = new DialogInput();
			input.name = name;
			input.entered = false;
			var filler = new DialogAutoFiller();
			filler.Input = input;
			filler.timer = new Timer { Interval = 30 };
			using (filler.timer)
			{
				filler.timer.Tick += filler.OnTimerTick;
				filler.timer.Start();
				trigger();
			}
			Require(input.entered, "Name dialog for " + input.name);
		}

		private static void Require(bool condition, string message)
		{
			if (!condition)
				throw new InvalidOperationException(message);
		}

		private bool IsSelectedGroup(Group group)
		{
			return group.Id == selectedGroup;
		}

		private void UpdateItemHeight(object sender, EventArgs e)
		{
			// Keeps rows at least 32 pixels tall: a 13 px font gives max(32, 28) = 32, a 20 px
			// font gives 35.
			groups.ItemHeight = Math.Max(32, groups.Font.Height + 15);
		}

		private void OnGroupSelectionChanged(object sender, EventArgs e)
		{
			// Selection changes raised while the list is being refilled are ignored, so a rebuild
			// does not set off another rebuild.
			if (rebuilding)
				return;
			Group group = groups.SelectedItem as Group;
			// A null selection is stored as 0, the value other handlers treat as no group.
			selectedGroup = group == null ? 0L : group.Id;
			RebuildRecords();
			RefreshState();
		}

		private void OnGroupsRightClick(object sender, MouseEventArgs e)
		{
			int index = groups.IndexFromPoint(e.Location);
			// The rectangle check makes sure the pointer is on the item itself, not just in the
			// list; no menu opens while queued is above zero.
			if (e.Button != MouseButtons.Right || index < 0 || !groups.GetItemRectangle(index).Contains(e.Location) || queued > 0)
				return;
			groups.SelectedIndex = index;
			// The menu handlers act on contextGroup, so it is set before the menu is shown.
			contextGroup = ((Group)groups.Items[index]).Id;
			groupMenu.Show(groups, e.Location);
		}

		private void OnGroupsKeyDown(object sender, KeyEventArgs e)
		{
			// F2 and Delete need a selected group and no queued work.
			if (queued > 0 || selectedGroup == 0L)
				return;
			if (e.KeyCode == Keys.F2)
				RenameGroup(selectedGroup);
			if (e.KeyCode == Keys.Delete)
				DeleteGroup(selectedGroup);
		}

		private void OnRenameGroupClick(object sender, EventArgs e)
		{
			RenameGroup(contextGroup);
		}

		private void OnDeleteGroupClick(object sender, EventArgs e)
		{
			DeleteGroup(contextGroup);
		}

		private void OnDeleteRecordClick(object sender, EventArgs e)
		{
			// Acts on contextRecord, which the record context menu relies on.
			RenameRecord(contextRecord);
		}

		private void OnRefreshClick(object sender, EventArgs e)
		{
			RefreshState();
		}

		private void OnExportClick(object sender, EventArgs e)
		{
			EnsureLoaded();
		}

		private void OnUndoClick(object sender, EventArgs e)
		{
			AddGroup();
		}

		private void OnLayoutChanged(object sender, EventArgs e)
		{
			AddRecord();
		}

		private void OnCollapseToggle(object sender, EventArgs e)
		{
			collapsed = !collapsed;
			UpdateExpandState();
		}

		private async void OnSaveClick(object sender, EventArgs e)
		{
			// The currency text is resolved through CurrencyCatalog.FindName against data, and the
			// quantity is cast to int, which drops any fraction.
			await manual.PublishSpend(CurrencyCatalog.FindName(data, currency.Text), (int)quantity.Value);
		}

		private void OnCurrencyKeyDown(object sender, KeyEventArgs e)
		{
			OnExpenseKeyDown(e);
		}

		private void OnAddExpenseKeyDown(object sender, KeyEventArgs e)
		{
			OnExpenseKeyDown(e);
		}

		/// <summary>
		/// Enter in the currency or quantity box adds the expense, as the button would.
		/// </summary>
		private void OnExpenseKeyDown(KeyEventArgs e)
		{
			if (e.KeyCode != Keys.Enter || !addExpense.Enabled)
				return;
			// SuppressKeyPress keeps the Enter key from also reaching the text box.
			e.SuppressKeyPress = true;
			addExpense.PerformClick();
		}

		private static bool SameGroupContents(Group left, Group right)
		{
			// Records are compared pairwise by position, so two groups holding the same records in
			// a different order are not equal; the equal-count test makes Zip cover every record.
			if (left.Id == right.Id && left.Name == right.Name && left.Records.Count == right.Records.Count)
				return left.Records.Zip(right.Records, SameRecord).All(PassThrough);
			return false;
		}

		private static bool IsTrue(bool value)
		{
			return value;
		}

		private static bool SameRecord(Record left, Record right)
		{
			return left.Id == right.Id && left.Name == right.Name;
		}

		private static bool PassThrough(bool value)
		{
			return value;
		}

		private bool HasActiveRecord(Group group)
		{
			return group.Records.Any(MatchesActiveRecord);
		}

		private bool IsActiveRecord(Record record)
		{
			return record.Id == data.ActiveRecord;
		}

		private bool MatchesActiveRecord(Record record)
		{
			return record.Id == data.ActiveRecord;
		}

		private static DisplayName ToDisplayName(string name)
		{
			return new DisplayName(name);
		}

		private bool MatchesSelectedGroup(Group group)
		{
			return group.Id == selectedGroup;
		}

		private bool MatchesSelectedRecord(Record record)
		{
			return record.Id == selectedRecord;
		}

		private bool IsCurrentActiveRecord(Record record)
		{
			return record.Id == data.ActiveRecord;
		}

		private bool IsSelectedRecord(Record record)
		{
			return record.Id == selectedRecord;
		}

		private static long SelectCount(KeyValuePair<string, long> pair)
		{
			return pair.Value;
		}

		private static string SelectName(KeyValuePair<string, long> pair)
		{
			return pair.Key;
		}

		private int MeasureChipWidth(KeyValuePair<string, long> pair)
		{
			// Text width plus 36 pixels, the same padding CurrencyChip adds for its icon and
			// margins.
			return TextRenderer.MeasureText(FormatExpense(pair), Font).Width + 36;
		}

		private static Func<GlyphMatcher.MatchResult, string> ItemNameSelector, ItemNameSelector2;
		private static Func<ItemLocator.ItemMatch, Rectangle> AreaSelector;
		private static Func<string, bool> FamilyFilter;

		private static string FormatCapture(GlyphMatcher.MatchResult result)
		{
			// The error is rounded to three decimals in the current culture, so 0.12345 gives
			// 0.123 with a dot or a comma.
			return result.Name + " " + result.Error.ToString("0.000") + " " + result.Area;
		}

		private static Rectangle SelectArea(ItemLocator.ItemMatch match)
		{
			return match.Area;
		}

		/// <summary>
		/// Fixed selectors from here to CapEightAlt ignore the match and each return one constant
		/// or null.
		/// </summary>
		private static long? MinimumNone(ItemLocator.ItemMatch match)
		{
			return null;
		}

		private static long? MinimumNine(ItemLocator.ItemMatch match)
		{
			return 9L;
		}

		private static long? MaximumNone(ItemLocator.ItemMatch match)
		{
			return null;
		}

		private static long? MaximumTen(ItemLocator.ItemMatch match)
		{
			return 10L;
		}

		private static long? ThresholdNone(ItemLocator.ItemMatch match)
		{
			return null;
		}

		private static long? ThresholdNine(ItemLocator.ItemMatch match)
		{
			return 9L;
		}

		private static long? CapEight(ItemLocator.ItemMatch match)
		{
			return 8L;
		}

		private static long? LimitEight(ItemLocator.ItemMatch match)
		{
			return 8L;
		}

		private static long? LimitTen(ItemLocator.ItemMatch match)
		{
			return 10L;
		}

		private static long? CapEightAlt(ItemLocator.ItemMatch match)
		{
			return 8L;
		}

		private static bool HasPositiveValue(long? value)
		{
			// A null value reads as 0 here, so null, zero and negative values all give false.
			return value.GetValueOrDefault() > 0L && value.HasValue;
		}

		private static long? PassThroughCount(long? value)
		{
			return value;
		}

		private static bool IsChaosOrb(SlotMap.SlotEntry entry)
		{
			// True only when both the template and the name match.
			return entry.template == "template-07" && entry.Name == "Chaos Orb";
		}

		private static string FormatCaptureText(GlyphMatcher.MatchResult result)
		{
			return result.Name + " " + result.Error.ToString("0.000") + " " + result.Area;
		}

		private static bool HasCatalogEntry(string name)
		{
			return CurrencyCatalogue.GetLocalFile(name) != null;
		}

		private void RefreshSelectedGroup()
		{
			RenameGroup(selectedGroup);
		}

		private static void VerifyWalScenario(SqliteDatabase.RowReader row)
		{
			// Reads column 0 of the row and fails with "WAL" unless it is exactly "wal".
			Require(row.ReadString(0) == "wal", "WAL");
		}

		private static void VerifySeparateEvents(SqliteDatabase.RowReader row)
		{
			// Needs exactly 5 in column 0 and a positive value in column 1.
			Require(row.ReadInt64(0) == 5L && row.ReadInt64(1) > 0L, "Separate timestamped events");
		}

		private static void VerifyCascadingDelete(SqliteDatabase.RowReader row)
		{
			Require(row.ReadInt64(0) == 0L, "Cascading event deletion");
		}

		/// <summary>
		/// Keeps the raw name in Name while ToString shows CurrencyCatalog.Describe, so list
		/// controls display the described text.
		/// </summary>
		private sealed class DisplayName
		{
			internal readonly string Name;
			internal DisplayName(string name)
			{
				Name = name;
			}
			public override string ToString()
			{
				return CurrencyCatalog.Describe(Name);
			}
		}

		private sealed class CurrencyChip : Control
		{
			private readonly CraftingChecks page;
			private readonly string name;
			private readonly string caption;

			internal CurrencyChip(CraftingChecks owner, string itemName, long stackSize)
			{
				page = owner;
				name = itemName;
				// Formatted with group separators in the current culture, for example 1234 gives
				// ×1,234 in English.
				string count = "×" + stackSize.ToString("N0", CultureInfo.CurrentCulture);
				Font = owner.Font;
				AccessibleName = CurrencyCatalog.Describe(itemName) + " " + count;
				// Known currencies show only the count and tier suffix next to the icon; other
				// names show the full described name and count.
				caption = CurrencyCatalog.IsKnown(itemName)
					? count + CurrencyCatalog.GetTierSuffix(itemName)
					: AccessibleName;
				// Width is 36 px plus the text width, capped at 260: text 100 px wide gives a 136
				// by 30 chip.
				Size = new Size(36 + Math.Min(260, TextRenderer.MeasureText(caption, Font).Width), 30);
				Margin = new Padding(0, 0, 7, 0);
				SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				e.Graphics.Clear(Theme.Surface);
				using (var border = new Pen(Bronze))
					e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
				// The icon fills a 20 px square at (5, 5), and the text starts at x = 29 with 5 px
				// left on the right, trimmed with an ellipsis when it is too long.
				page.DrawExpenseIcon(e.Graphics, name, new Rectangle(5, 5, 20, 20));
				TextRenderer.DrawText(e.Graphics, caption, Font,
					new Rectangle(29, 0, Width - 34, Height), Theme.Text,
					TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
			}
		}
	}
}

/*
 * Drives the crafting control end to end through its own buttons and fields, checking the visible
 * state and the data after each step with Require. Every action is followed by awaiting Pending,
 * so checks run only once the queued work has finished. Ids captured along the way are kept on a
 * SampleDataSeeder and reused later, so the steps depend on their order. The run also reloads the
 * saved ledger, checks the layout at the form's minimum size, saves a screenshot and queries the
 * SQLite file directly. DialogAutoFiller fills a name dialog from a timer tick and accepts it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Tracking;
namespace Automation {
	internal sealed partial class CraftingChecks : UserControl {
		internal async Task RunAllChecksAsync(string database, string directory) {
			// The seeder keeps the group and record ids created below, so later steps can reach
			// them after the selection has moved elsewhere.
			var seeder = new SampleDataSeeder { owner = this };
			await Pending;
			Require(
				(data != null) && (data.Groups.Count == 0),
				"Empty database: " + status.Text
			);
			Require(
				(emptyGroups.Visible) && (!groups.Visible) && (addGroup.Enabled) && (!addRecord.Enabled) && (!addExpense.Enabled),
				"Empty controls"
			);
			RunWithDialogTimer(
				addGroup.PerformClick,
				"Сапоги '24'"
			);
			await Pending;
			seeder.firstGroup = selectedGroup;
			RunWithDialogTimer(
				addRecord.PerformClick,
				"Первая попытка"
			);
			await Pending;
			// Single() throws unless the new group holds exactly one record.
			seeder.firstRecord = SelectedGroup.Records.Single().Id;
			RaiseRecordClick(seeder.firstRecord);
			// Clicking the label only selects the record: ActiveRecord stays 0 and the button
			// still shows the play glyph.
			Require(
				(selectedRecord == seeder.firstRecord) && (data.ActiveRecord == 0L) && (recordButtons[seeder.firstRecord].Text == "▶") && (recordTotalTitle.Text.EndsWith("Первая попытка", StringComparison.Ordinal)) && (recordTotalEmpty.Visible),
				"Select without Play"
			);
			recordButtons[seeder.firstRecord].PerformClick();
			await Pending;
			Require(
				(data.ActiveRecord == seeder.firstRecord) && (recordButtons[seeder.firstRecord].Text == "■") && (addExpense.Enabled),
				"Play"
			);
			// Add a title-case currency event through the expense button
			currency.Text = "Chaos Orb";
			quantity.Value = 7M;
			addExpense.PerformClick();
			await Pending;
			// Add a lowercase spelling of the same currency
			currency.Text = "chaos orb";
			// The two spellings are expected to merge into one entry: 7 + 5 gives 12, read back
			// from the label's Tag array.
			quantity.Value = 5M;
			addExpense.PerformClick();
			await Pending;
			var expectedTotals = (KeyValuePair<string, long>[])recordLabels[seeder.firstRecord].Tag;
			var single = expectedTotals.Single();
			Require(
				(single.Value == 12) && (total.Controls.Count == 1),
				"Tooltip and totals after manual expenses: " + status.Text
			);
			// The first click collapses only the record list and leaves the totals shown; the
			// second click brings the list back.
			expand.PerformClick();
			Require(
				(!recordScroll.Visible) && (total.Visible),
				"Collapse records only"
			);
			expand.PerformClick();
			Require(
				recordScroll.Visible,
				"Expand records"
			);
			// A second click on the same button stops tracking and disables adding expenses.
			recordButtons[seeder.firstRecord].PerformClick();
			await Pending;
			Require(
				(data.ActiveRecord == 0L) && (!addExpense.Enabled),
				"Stop"
			);
			Require(
				(selectedRecord == seeder.firstRecord) && (recordTotal.Controls.Count == 1),
				"Stop keeps the selected record totals visible"
			);
			// Resume from the persisted total and append another expense
			recordButtons[seeder.firstRecord].PerformClick();
			await Pending;
			currency.Text = "Divine Orb";
			quantity.Value = 2M;
			addExpense.PerformClick();
			await Pending;
			// After the restart the Chaos Orb total is still 12 and Divine Orb adds a second key.
			Require(
				(SelectedGroup.Totals.Count == 2) && (SelectedGroup.Totals["Chaos Orb"] == 12),
				"Resume accumulates"
			);
			RunWithDialogTimer(
				addGroup.PerformClick,
				"Jewels"
			);
			await Pending;
			// Selecting the new group shows empty totals while the first record goes on tracking.
			Require(
				(selectedGroup != seeder.firstGroup) && (data.ActiveRecord == seeder.firstRecord) && (totalEmpty.Visible),
				"Group totals independent of active tracking"
			);
			RunWithDialogTimer(
				addRecord.PerformClick,
				"Reroll"
			);
			await Pending;
			seeder.secondRecord = SelectedGroup.Records.Single().Id;
			recordButtons[seeder.secondRecord].PerformClick();
			await Pending;
			Require(
				data.ActiveRecord == seeder.secondRecord,
				"Switch tracking across groups"
			);
			currency.Text = "Regal Orb";
			quantity.Value = 3M;
			addExpense.PerformClick();
			await Pending;
			RunWithDialogTimer(
				seeder.RemoveSecondRecord,
				"Перековка"
			);
			await Pending;
			// The restore check below expects the second group under this name, holding a single
			// record named "Перековка".
			RunWithDialogTimer(
				RefreshSelectedGroup,
				"Самоцветы"
			);
			await Pending;
			// Loads a fresh snapshot from the database file rather than the in-memory data, so
			// only persisted state is checked.
			LedgerSnapshot restored = await new LedgerStore(database).LoadAsync();
			Require(
				(restored.Groups[0].Name == "Сапоги '24'") && (restored.Groups[0].Totals["Divine Orb"] == 2) && (restored.Groups[1].Name == "Самоцветы") && (restored.ActiveRecord == seeder.secondRecord) && (restored.Groups[1].Records.Single().Name == "Перековка") && (restored.Groups[1].Totals["Regal Orb"] == 3),
				"Restore persisted state"
			);
			// The queued expense must be rejected, which leaves Chaos Orb at 12.
			await QueueLoad(seeder.AddChaosOrb, true, false);
			Require(
				(data.Groups[0].Totals["Chaos Orb"] == 12),
				"Reject stale expense"
			);
			seeder.regalFamily = CurrencyCatalog.ApplyTier("Regal Orb", 0);
			// Adds the entry from a thread-pool thread; the total is expected under the key that
			// ApplyTier returned for tier 0.
			await Task.Run(seeder.AddRegalEntry);
			Require(
				(data.Groups[0].Totals[seeder.regalFamily] == 1) && (data.ActiveRecord == seeder.secondRecord),
				"Recorded click stays with its original record"
			);
			// Selecting the first group stops its play glyph and shows three group totals.
			groups.SelectedIndex = 0;
			Require(
				(recordButtons[seeder.firstRecord].Text == "▶") && (total.Controls.Count == 3),
				"Stopped previous record and restored group totals"
			);
			RaiseRecordClick(seeder.firstRecord);
			Require(
				(data.ActiveRecord == seeder.secondRecord) && (selectedRecord == seeder.firstRecord) && (recordTotal.Controls.Count == 3) && (recordLabels[seeder.firstRecord].BackColor == SelectedBackground),
				"View inactive record totals while another record tracks"
			);
			var form = FindForm();
			// The form is shrunk to its minimum size and laid out and painted again before the
			// record rows and widths are measured.
			form.Size = form.MinimumSize;
			PerformLayout();
			Update();
			Require(
				(ClientRectangle.Contains(RectangleToClient(recordRows.RectangleToScreen(recordRows.ClientRectangle)))) && (recordLabels[seeder.firstRecord].Width > 100) && (addExpense.Width > 100) && (totalPanel.Height >= 35),
				"Craft layout at minimum window size"
			);
			// Saves a screenshot of the whole control as craft-preview.png in the given directory.
			using (var preview = new Bitmap(Width, Height)) {
				DrawToBitmap(preview, ClientRectangle);
				preview.Save(Path.Combine(directory, "craft-preview.png"));
			}
			using (var db = new SqliteDatabase(database)) {
				db.ExecuteWithRows("PRAGMA journal_mode", VerifyWalScenario);
				db.ExecuteWithRows("SELECT COUNT(*), MIN(created_at) FROM currency_events", VerifySeparateEvents);
			}
			// After these two loads the checks expect one group with no records and no active
			// record.
			await QueueLoad(seeder.LoadFirstGroup, false, false);
			await QueueLoad(seeder.LoadSecondRecord, false, false);
			Require(
				(data.Groups.Single().Records.Count == 0) && (data.ActiveRecord == 0L) && (totalEmpty.Visible),
				"Delete effects"
			);
			// Counts event rows again after the deletion.
			using (var db = new SqliteDatabase(database)) {
				db.ExecuteWithRows("SELECT COUNT(*) FROM currency_events", VerifyCascadingDelete);
			}
			var tracker = new StackTracker();
			tracker.Spend(seeder.firstRecord);
			tracker.Spend(seeder.secondRecord);
			await tracker.Drain();
		}
		/// <summary>
		/// entered becomes true only after a name has been typed into a dialog.
		/// </summary>
		private sealed class DialogInput {
			public bool entered;
			public string name;
		}
		private sealed class DialogAutoFiller {
			public DialogInput Input;
			public Timer timer;
			/// <summary>
			/// Returns quietly while no open form has both an AcceptButton and a TextBox, so a
			/// later tick tries again. The timer is stopped before filling, so the same dialog is
			/// not filled twice. Single() throws if the form holds more than one direct TextBox.
			/// </summary>
			public void OnTimerTick(object sender, EventArgs e) {
				var form = Application.OpenForms.Cast<Form>().FirstOrDefault(
					candidate => (candidate.AcceptButton != null) && candidate.Controls.OfType<TextBox>().Any()
				);
				if (form == null) {
					return;
				}
				timer.Stop();
				form.Controls.OfType<TextBox>().Single().Text = Input.name;
				Input.entered = true;
				form.AcceptButton.PerformClick();
			}
		}
	}
}

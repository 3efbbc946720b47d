using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Vision;

namespace Automation
{
    internal partial class OverlayForm : Form
    {
        /// <summary>
        /// Reads the saved league and valuation, shows cached prices, fetches the league list and
        /// refreshes. Both buttons stay disabled until this finishes.
        /// </summary>
        private async Task SaveStateAsync()
        {
            settingsButton.Enabled = false;
            refreshButton.Enabled = false;
            // Used as the league name when the settings file is missing or cannot be read.
            string saved = "Forbidden Rites";
            try
            {
                // The settings file holds the league name on the first line and the valuation on
                // the second, the same order it is written in.
                if (File.Exists(SettingsPath)) saved = File.ReadAllLines(SettingsPath)[0].Trim();
                string[] parts = File.Exists(SettingsPath) ? File.ReadAllLines(SettingsPath) : new string[0];
                // A second line is accepted only if it names one of the four dialog options;
                // otherwise the current valuation is kept. Read errors are swallowed, so the
                // defaults stay.
                if (parts.Length > 1 && Array.IndexOf(new[] { "Divine", "Exalted", "Chaos", "Adaptive" }, parts[1]) >= 0) valuation = parts[1];
            }
            catch { }
            try
            {
                // Cached prices are shown before the slower league fetch, but only when nothing is
                // loaded yet.
                if (prices == null) await ImportAsync(saved, requestVersion);
                // The form can close during any await, so each await is followed by a check.
                if (closing) return;
                leagues = await MarketData.GetLeaguesAsync();
                if (closing) return;
                league = leagues.Find(x => x.Name == saved);
                // A saved league that is not in the list skips the refresh and leaves the refresh
                // button disabled.
                if (league == null)
                {
                    SetPriceStatus("LeagueUnavailable");
                    return;
                }
                await RefreshAsync(false);
            }
            catch
            {
                if (!closing) SetPriceStatus("LeaguesUnavailable");
            }
            finally
            {
                if (!closing)
                {
                    settingsButton.Enabled = true;
                    refreshButton.Enabled = league != null;
                }
            }
        }
        private async Task ShowSettingsAsync()
        {
            // No dialog while a refresh is running.
            if (loading) return;
            // An empty league list triggers one more fetch. If it is still empty, no dialog is
            // shown.
            if (leagues.Count == 0)
            {
                await SaveStateAsync();
                if (leagues.Count == 0) return;
            }
            Form dialog = new Form
            {
                Text = "Настройки — лига poe.ninja",
                BackColor = DarkBackground,
                ForeColor = Gold,
                Font = Font,
                Size = new Size(490, 310),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false
            };
            bool unchanged;
            try
            {
                RoundedComboBox combo = new RoundedComboBox
                {
                    Left = 20,
                    Top = 58,
                    Width = 430,
                    DropDownStyle = ComboBoxStyle.DropDownList
                };
                foreach (Label2 value in leagues) combo.Items.Add(value);
                combo.SelectedItem = league;
                // A current league that is not in the list leaves no selection, so the first entry
                // is used.
                if (combo.SelectedIndex < 0) combo.SelectedIndex = 0;
                dialog.Controls.Add(new Label
                {
                    Left = 20,
                    Top = 18,
                    Width = 430,
                    Height = 36,
                    Text = "Лига в оценщике соответствует лиге на poe.ninja."
                });
                dialog.Controls.Add(combo);
                RoundedComboBox mode = new RoundedComboBox
                {
                    Left = 20,
                    Top = 140,
                    Width = 430,
                    DropDownStyle = ComboBoxStyle.DropDownList
                };
                mode.Items.AddRange(new object[] { "Divine", "Exalted", "Chaos", "Adaptive" });
                mode.SelectedItem = valuation;
                dialog.Controls.Add(new Label { Left = 20, Top = 108, Width = 430, Text = "Валюта оценки" });
                dialog.Controls.Add(mode);
                Button apply = CreateButton("Применить", delegate { dialog.DialogResult = DialogResult.OK; });
                apply.Location = new Point(20, 190);
                dialog.Controls.Add(apply);
                dialog.AcceptButton = apply;
                // Cancelling returns before anything changes. The later refresh is not reached, so
                // the unassigned flag is never read.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                Label2 selected = (Label2)combo.SelectedItem;
                valuation = Convert.ToString(mode.SelectedItem);
                UpdateTotals();
                RefreshTemplatePreview();
                // Leagues are compared by name, not by instance.
                unchanged = league != null && selected.Name == league.Name;
                league = selected;
                if (!unchanged)
                {
                    // Bumping the version makes any in-flight import or refresh for the old league
                    // drop its result.
                    requestVersion++;
                    ResetPrices();
                }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                    File.WriteAllLines(SettingsPath, new[] { league.Name, valuation });
                }
                catch (Exception ex)
                {
                    // A failed save is only reported. The new league and valuation stay in effect
                    // for this session.
                    status.Text = "Не удалось сохранить настройки: " + ex.Message;
                }
            }
            finally
            {
                if (dialog != null) ((IDisposable)dialog).Dispose();
            }
            // Runs after the dialog is disposed. A forced refresh skips the freshness check.
            if (!unchanged) await RefreshAsync(true);
        }
    }
}

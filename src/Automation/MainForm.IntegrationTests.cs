/*
 * Drives the main window through end-to-end checks and throws on the first state that does not
 * match. The stash test runs several component self-tests and checks each language code's
 * translation of the tracker caption. It then toggles settings, page navigation and the overlay,
 * asserting tracker state after each change. The Twitch test loads the live homepage on page 5 and
 * checks its host and title. AppRunHelper runs one test from an event handler, keeps any exception
 * and closes the form, while PollUntil waits on a condition with a deadline.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Automation
{
	internal partial class MainForm : Form
	{
		private async Task RunStashIntegrationTest(string directory)
		{
			selfTest = false;
			ScrollbarTests.RunScrollbarTest();
			ProfitScenarios.RunProfitScenarios();
			OverlayForm.RunOverlayResizeTest();
			RunSelfChecks();
			RunOverlayIconChecks();
			await TestNavigationMotionAsync();
			// The active code is saved here and restored after the loop, which would otherwise
			// leave the last listed code active.
			string fileName = Localizer.Code;
			string[] codes = Localizer.Codes;
			foreach (string code in codes)
			{
				Localizer.Code = code;
				// A language other than ru whose translation of the caption comes back unchanged
				// counts as untranslated; ru is skipped because the key itself is Russian.
				if (code != "ru" && Localizer.Translate("Трекер тайника") == "Трекер тайника")
				{
					throw new Exception("Stash translation " + code);
				}
			}
			Localizer.Code = fileName;
			if (pages.Length != 8 || !pages[6].IsLocal || !stashTracker.IntegratedClean)
			{
				throw new Exception("Stash tab not clean");
			}
			NavigateToPage(6);
			Application.DoEvents();
			if (!pages[6].Host.Visible || browserTools.Visible || !stashTracker.Visible)
			{
				throw new Exception("Local tab visibility");
			}
			SetSettingsOpen(true);
			if (!stashAutomatic.Visible || !stashBackgroundProfit.Visible || !stashTablets.Visible || stashLeague.Items.Count < 1 || stashCurrency.Items.Count != 4)
			{
				throw new Exception("Stash settings missing");
			}
			if (!stashTablets.Checked || !stashTracker.IntegratedTabletTracking)
			{
				throw new Exception("Tablet tracking default");
			}
			// The checkbox must switch tablet scanning both off and on, and is left unchecked
			// afterwards.
			stashTablets.Checked = false;
			if (stashTracker.IntegratedTabletTracking)
			{
				throw new Exception("Tablet setting did not disable scanning");
			}
			stashTablets.Checked = true;
			if (!stashTracker.IntegratedTabletTracking)
			{
				throw new Exception("Tablet setting did not enable scanning");
			}
			stashTablets.Checked = false;
			// DoEvents lets the selection change reach the tracker before its currency is compared
			// with the item's code.
			foreach (CurrencyInfo currency in stashCurrency.Items)
			{
				stashCurrency.SelectedItem = currency;
				Application.DoEvents();
				if (stashTracker.IntegratedCurrency != currency.Code)
				{
					throw new Exception("Currency setting");
				}
			}
			stashAutomatic.Checked = true;
			Application.DoEvents();
			if (!stashTracker.IntegratedTracking)
			{
				throw new Exception("Automatic tracking did not start");
			}
			SetSettingsOpen(false);
			// Leaving the tracker page must not stop automatic tracking.
			NavigateToPage(0);
			if (!stashTracker.IntegratedTracking || !browserTools.Visible)
			{
				throw new Exception("Tracking stopped on browser tab");
			}
			NavigateToPage(6);
			Application.DoEvents();
			overlayToggle.Checked = true;
			Application.DoEvents();
			if (!overlayEnabled || selected != 6 || !pages[6].Host.Visible || browserTools.Visible)
			{
				throw new Exception("Tracker overlay selection");
			}
			CycleOverlayPage();
			overlayToggle.Checked = false;
			SetSettingsOpen(true);
			stashAutomatic.Checked = false;
			Application.DoEvents();
			if (stashTracker.IntegratedTracking)
			{
				throw new Exception("Automatic tracking did not stop");
			}
			// The window stays hidden during the background profit test, and finally shows it
			// again even if that test throws.
			Hide();
			try
			{
				await stashTracker.RunBackgroundProfitTestAsync();
			}
			finally
			{
				Show();
			}
			if (directory != null)
			{
				await stashTracker.RunUniqueGuideTestAsync(directory);
			}
			stashTracker.RunSelfCheck();
			stashTracker.RunHourlyProfitTest();
			stashTracker.LoadFixturePrices();
			SetSettingsOpen(false);
			NavigateToPage(6);
			// The fixed size and the DoEvents calls around UpdateBounds let layout settle before
			// the tracker's client size is compared with its host's.
			Size = new Size(1420, 850);
			Application.DoEvents();
			pages[6].UpdateBounds();
			Application.DoEvents();
			if (stashTracker.ClientSize != pages[6].Host.ClientSize)
			{
				throw new Exception("Stash bounds mismatch");
			}
			using (Bitmap bitmap = new Bitmap(Width, Height))
			{
				DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
				bitmap.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "integration-preview.png"));
			}
			stashTracker.Close();
			if (stashTracker.IntegratedTracking)
			{
				throw new Exception("Tracking after close");
			}
		}

		private async Task RunTwitchHomeTest()
		{
			selfTest = false;
			NavigateToPage(5);
			OnSaveClicked();
			await PollUntil(IsPageFiveReady, "Twitch initialization", 45000);
			WebViewPane page = pages[5];
			// The failure message is built before polling starts, so it carries NavigationResult
			// as it was at that moment.
			await PollUntil(() => page.NavigationResult == "success", "Twitch home navigation: " + page.NavigationResult, 45000);
			string hostName = await page.RunScriptAsync("location.hostname");
			// The result is compared as a quoted JSON string, so the quotes are part of each
			// accepted host.
			if (hostName != "\"www.twitch.tv\"" && hostName != "\"twitch.tv\"")
			{
				throw new Exception("Unexpected Twitch host: " + hostName);
			}
			string pageTitle = await page.RunScriptAsync("document.title");
			if (pageTitle.IndexOf("Twitch", StringComparison.OrdinalIgnoreCase) < 0)
			{
				throw new Exception("Twitch title missing: " + pageTitle);
			}
			File.WriteAllText("twitch-test.txt", "PASS: real Twitch homepage loaded in its managed profile; " + pageTitle);
		}

		private sealed class AppRunHelper
		{
			public Exception error;

			public MainForm app;

			public Func<Task> test;

			/// <summary>
			/// Task.Yield lets the handler return before the test starts; exceptions go to error
			/// because an async void cannot be awaited, and finally closes the form on pass or
			/// fail.
			/// </summary>
			public async void RunAndClose(object sender, EventArgs e)
			{
				try
				{
					await Task.Yield();
					await test();
				}
				catch (Exception ex)
				{
					error = ex;
				}
				finally
				{
					app.Close();
				}
			}
		}

		private static async Task PollUntil(Func<bool> ready, string message, int timeout)
		{
			DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
			// Checks every 40 ms, so a 45000 ms timeout allows roughly 1125 checks; the check
			// after the loop still passes a condition that turns true at the deadline.
			while (!ready() && DateTime.UtcNow < deadline)
			{
				await Task.Delay(40);
			}
			if (!ready())
			{
				throw new Exception(message);
			}
		}

		private async Task<Dictionary<string, object>> LoadPageStateAsync(WebViewPane page2)
		{
			JavaScriptSerializer serializer = new JavaScriptSerializer();
			// Missing values fall back to an empty string or 0, but paused has no fallback and is
			// undefined when the page has no video.
			return serializer.Deserialize<Dictionary<string, object>>(await page2.RunScriptAsync("({tag:window.tag||'',text:document.querySelector('input')?.value||'',y:window.scrollY,ticks:window.ticks||0,paused:document.querySelector('video')?.paused})"));
		}
	}
}

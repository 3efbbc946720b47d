using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Vision;
using Controls;
using Hotkeys;
using Widgets;
namespace Automation{internal partial class MainForm:Form{async void removeClick(object c,EventArgs e){await OnStashAutomaticChangedAsync();}async void highlightClick(object c,EventArgs e){await OnStashAutomaticChangedAsync();}async void settingsControlChanged(object c,EventArgs e){await OnStashAutomaticChangedAsync();}
/// <summary>
/// Skips while settings are being loaded, while closing, or while either combo has no selection,
/// since both selections are cast below. Tracker errors become a translated message instead of
/// escaping these async void handlers.
/// </summary>
async Task OnStashAutomaticChangedAsync(){if(updatingStashSettings||closing||stashCurrency.SelectedItem==null||stashLeague.SelectedItem==null)return;try{stashTracker.SetExpeditionTracking(stashExpedition.Checked);stashTracker.SetRitualTracking(stashRitual.Checked);await stashTracker.ApplyModeAsync(stashAutomatic.Checked,((League)stashLeague.SelectedItem).Name,((CurrencyInfo)stashCurrency.SelectedItem).Code,stashBackgroundProfit.Checked);}catch{settingsMessage.Text=Localizer.Translate("Не удалось обновить настройки трекера.");}}
/// <summary>
/// Progress ae runs 0 to 1. The page starts shifted by direction × height and lands on
/// slidingBounds at 1; height 600, direction 1, ae 0.25 puts it 450 px up. The rail highlight stays
/// empty while settings are open.
/// </summary>
private sealed class ShellSlideFrame{public RectangleF target;public RectangleF start;public float gearTarget;public IconButton gear;public FadingLabel title;public MainForm owner;public ShellSlideFrame(){}public void Animate(float ae){owner.shellLinks.SetHighlight(owner.settingsOpen?RectangleF.Empty:Animator.BlendRectangle(start,target,ae));gear.VisualSelection=owner.shellGearStart+(gearTarget-owner.shellGearStart)*ae;gear.Invalidate();title.SetProgress(ae);if(owner.slidingPage!=null&&!owner.slidingPage.IsDisposed)owner.slidingPage.Location=new Point(owner.slidingBounds.X,owner.slidingBounds.Y-owner.shellDirection*(int)(owner.slidingBounds.Height*(1f-ae)));}}
/// <summary>
/// Each tab gets ((links height − 10) / tab count) − 6, kept within 27–48; height 400 with 7 tabs
/// gives 49, capped to 48.
/// </summary>
private sealed class RailBuilder{public HighlightPanel links;public MainForm owner;public RailBuilder(){}public void ResizeTabs(object ae,EventArgs af){int ag=Math.Max(27,Math.Min(48,(links.Height-10)/owner.tabs.Length-6));foreach(Button ah in owner.tabs)ah.Height=ag;}}
/// <summary>
/// Re-runs only when the width or the language changes, since translated text alters wrapping.
/// Under 780 px the cards stack in one column; otherwise keys and actions span both columns, so
/// spans are reset before re-adding. Flows are the card width − 40 (at least 240), and hotkey boxes
/// take half of it less 25, within 85–190; a 500 px flow gives 190.
/// </summary>
private sealed class SettingsBuilder{public FlowLayoutPanel generalFlow;public FlowLayoutPanel trackerFlow;public FlowLayoutPanel hotFlow;public RoundedPanel general;public RoundedPanel tracking;public RoundedPanel keys;public FlowLayoutPanel actions;public TableLayoutPanel board;public Panel scroll;public int measuredWidth;public string measuredLanguage;public Action resize;public MainForm owner;public SettingsBuilder(){}public void RelayoutCards(){int az=measuredWidth;bool ae;CardFlow<RoundedPanel,FlowLayoutPanel> af;int ag;Size ak=scroll.ClientSize;if(az==ak.Width&&measuredLanguage==Localizer.Code)return;SettingsBuilder by=this;Size al=scroll.ClientSize;by.measuredWidth=al.Width;measuredLanguage=Localizer.Code;Size am=scroll.ClientSize;ae=am.Width<780;board.SuspendLayout();board.Controls.Clear();board.SetColumnSpan(keys,1);board.SetColumnSpan(actions,1);if(ae){board.ColumnStyles[0].Width=100;board.ColumnStyles[1].Width=0;board.Controls.Add(general,0,0);board.Controls.Add(tracking,0,1);board.Controls.Add(keys,0,2);board.Controls.Add(actions,0,3);}else{board.ColumnStyles[0].Width=50;board.ColumnStyles[1].Width=50;board.Controls.Add(general,0,0);board.Controls.Add(tracking,1,0);board.Controls.Add(keys,0,1);board.SetColumnSpan(keys,2);board.Controls.Add(actions,0,2);board.SetColumnSpan(actions,2);}board.ResumeLayout(true);CardFlow<RoundedPanel,FlowLayoutPanel>[] ao=new CardFlow<RoundedPanel,FlowLayoutPanel>[]{new CardFlow<RoundedPanel,FlowLayoutPanel>(general,generalFlow),new CardFlow<RoundedPanel,FlowLayoutPanel>(tracking,trackerFlow),new CardFlow<RoundedPanel,FlowLayoutPanel>(keys,hotFlow)};for(int ap=0;ap<ao.Length;ap++){af=ao[ap];ag=Math.Max(240,af.Card.ClientSize.Width-40);af.Flow.Width=ag;foreach(Control ah in af.Flow.Controls){if(ah is RoundedComboBox||ah is TrackBar)ah.Width=Math.Min(380,ag);if(ah is Label||ah is CheckBox)ah.MaximumSize=new Size(ag,0);if(ah is FlowLayoutPanel){ah.Width=ag;foreach(Control ai in ah.Controls)if(ai is HotkeyBox)ai.Width=Math.Min(190,Math.Max(85,(ag-50)/2));}}af.Flow.PerformLayout();af.Card.Height=af.Flow.PreferredSize.Height+40;}actions.Width=Math.Max(260,scroll.ClientSize.Width-20);foreach(Control aj in actions.Controls){if(aj is Label)aj.MaximumSize=new Size(actions.Width-20,0);}}public void OnScrollResized(object ae,EventArgs af){resize();}public void OnSettingsPageResized(object ae,EventArgs af){if(owner.settingsPage.Visible)resize();}}
/// <summary>
/// The 320 ms waits let a slide finish, while the 40 and 35 ms checks land mid-slide. The finally
/// block always ends the animation and clears the test flag.
/// </summary>
async Task TestNavigationMotionAsync(){allowShellMotionForTest=true;try{NavigateToPage(0);await Task.Delay(320);NavigateToPage(1);if(!ShellMotionRunning)throw new Exception("Navigation motion did not start");await Task.Delay(40);if(shellBackdrop==null||slidingPage==null||slidingPage.Top>=slidingBounds.Top||slidingPage.Top<=slidingBounds.Top-slidingBounds.Height)throw new Exception("Downward page is not covering the prior page");NavigateToPage(3);await Task.Delay(320);if(shellBackdrop!=null||ShellMotionRunning||selected!=3||Current.Host.Dock!=DockStyle.Fill||shellLinks.Highlight!=shellLinks.GetSlotBounds(tabs[3]))throw new Exception("Rapid navigation did not settle");NavigateToPage(0);await Task.Delay(35);if(slidingPage==null||slidingPage.Top<=slidingBounds.Top||shellBackdrop==null)throw new Exception("Upward page is not covering the prior page");await Task.Delay(320);NavigateToPage(6);await Task.Delay(320);await stashTracker.RunImageGridTestAsync();stashTracker.RunBatchQuoteTest();stashTracker.ScheduleImageWork();await stashTracker.WaitForImageWorkAsync();SetSettingsOpen(true);if(!ShellMotionRunning)throw new Exception("Settings motion did not start");SetSettingsOpen(false);await Task.Delay(320);if(settingsOpen||Current.Host.Dock!=DockStyle.Fill)throw new Exception("Settings motion interruption");NavigateToPage(2);overlayToggle.Checked=true;Application.DoEvents();if(ShellMotionRunning||overlayToggle.Vertical||overlayToggle.Parent!=overlayBox||overlayToggle.Dock!=DockStyle.Fill)throw new Exception("Overlay did not stop navigation motion");overlayToggle.Checked=false;}finally{FinishShellAnimation();allowShellMotionForTest=false;}}}}

/*
 * Self-tests drive the overlay with fixture prices and captured or generated images, and throw an
 * Exception on the first mismatch. The image grid test swaps in a counting loader and fills the
 * grid with 240 items. It then checks that only visible rows are fetched, that concurrency stays
 * at four or fewer, and that eviction keeps pinned icons. The timer-switch and resize tests feed
 * bitmaps through testFrame with watch checked, then check activeLayout, templatePreview, watchers
 * and the HUD. Each test's finally block restores shared form state. Small nested classes at the
 * end carry state for delegates and event handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Vision;
using Widgets;

namespace Automation {
 internal partial class OverlayForm : Form {
  /// <summary>
  /// The 80x40 crimson PNG is the payload for every fake fetch. The visible-row check later
  /// requires a 40x40 cached copy with crimson at its center, so stored icons must be fitted to
  /// that size.
  /// </summary>
  internal async Task RunImageGridTestAsync(){var counters=new LoaderCounters();stashTotalsTab.Checked=true;StopSectionAnimation();using(Bitmap i=new Bitmap(80,40)){using(Graphics g=Graphics.FromImage(i))g.Clear(Color.Crimson);using(MemoryStream m=new MemoryStream()){i.Save(m,ImageFormat.Png);counters.bytes=m.ToArray();}}
   // The counters are reset before the loader is swapped in, so the checks below see only this
   // test's fetches.
   counters.requests=0;counters.active=0;counters.peak=0;marketImageLoader=counters.FetchBytesAsync;
   // Each of the 240 items has a distinct Image URL, so every icon would need its own request if
   // nothing limited fetching to the viewport.
   try{var catalog=new PriceBook{League="ImageResourceTest"};for(int index=0;index<240;index++)catalog.Items.Add(new MarketItem{Id="image-"+index,Name="Image "+index.ToString("D3"),Category=MarketData.Categories[0][1],Value=1,Image="https://web.poecdn.com/resource-test-"+index});ApplyPriceList(catalog);ScheduleImageWork(); await WaitForImageWorkAsync();
   // Fewer than 120 requests means well under half of the 240 rows were fetched, and peak caps
   // simultaneous fetches at four.
   if(counters.requests==0||counters.requests>=120||counters.peak>4)throw new Exception("Images were not limited to the viewport/four requests");
   // Cell 4 must stay null for displayed rows, so the icon is read from the cache rather than held
   // by the grid, where eviction could not free it.
   foreach(DataGridViewRow row in grid.Rows)if(row.Displayed){var item=(MarketItem)row.Tag;var small=GetCachedImage(item.Image) as Bitmap;if(small==null||small.Size!=new Size(40,40)||small.GetPixel(20,20).ToArgb()!=Color.Crimson.ToArgb())throw new Exception("Visible icon quality changed");if(row.Cells[4].Value!=null)throw new Exception("Grid retains evictable bitmap");}
   // Jumping to row 120 exposes rows never shown before; before marks the count so only the new
   // fetches are compared.
   int before=counters.requests;grid.FirstDisplayedScrollingRowIndex=120;ScheduleImageWork(); await WaitForImageWorkAsync();
   // Scrolling must add requests, yet the running total must stay below 120.
   if(counters.requests<=before||counters.requests>=120)throw new Exception("Scrolling did not fetch only newly visible icons");
   // The pinned key is registered before storing, so the 414 later stores cannot evict it.
   string pinned="pinned-resource-test";pinnedMarketImages.Add(pinned);StoreImage(pinned,new Bitmap(40,40));
   for(int i=0;i<414;i++)StoreImage("evict-"+i,new Bitmap(40,40));
   // Cache size may exceed MarketImageLimit only by the number of pinned keys. The final wait
   // comes after the finally block so work queued by the Fixture reset drains before returning.
   if(images.Count>MarketImageLimit+pinnedMarketImages.Count||GetCachedImage(pinned)==null)throw new Exception("Image budget or pinned currency icon failed");}finally{ApplyPriceList(new PriceBook{League="Fixture"});ScheduleImageWork();marketImageLoader=null;}await WaitForImageWorkAsync();}
  /// <summary>
  /// Polls every 20 ms for up to 6 seconds until no work is queued or pending, then throws if work
  /// remains.
  /// </summary>
  internal async Task WaitForImageWorkAsync(){var deadline=DateTime.UtcNow.AddSeconds(6);while((imageWorkQueued||pendingImages.Count>0)&&DateTime.UtcNow<deadline)await Task.Delay(20);
   if(imageWorkQueued||pendingImages.Count>0)throw new Exception("Image work did not settle");}
  internal async Task RunTimerSwitch2KTestAsync(string directory){var frames=new List<Bitmap>();
   try{prices=new PriceBook{League="Fixture",PrimaryName="Divine Orb",SecondaryName="Chaos Orb"};prices.Prices["Divine Orb"]=100m;prices.Prices["Chaos Orb"]=10m;
    // Expected is indexed by c-39; for example, frame 44 reads Expected[5]. The 3.2 second delay
    // gives the watch timer time to react to each frame.
    foreach(var c in new[]{44,49,40,43,46,55}){var b=new Bitmap(Native2KChecks.FindFrameImage(directory,c));frames.Add(b);testFrame=b;watch.Checked=true;await Task.Delay(3200);
     if(activeLayout==null||activeLayout.Name!=Native2KChecks.Expected[c-39]||templatePreview==null||!watcher3.Enabled)throw new Exception("2K timer switch "+c+": "+status.Text);if(templatePreview.Bounds!=activeLayout.Area)throw new Exception("2K overlay bounds");
      // Frames 40, 43, 46 and 55 show empty tabs, so any positive count means quantities leaked
      // from the previous frame. The message lists the offending cell keys.
      if(new[]{40,43,46,55}.Contains(c)&&slotReadings.Any(HasPositiveCount))throw new Exception("2K empty tab "+c+" retained quantities; rows="+slotReadings.Count+"; "+string.Join(" | ",slotReadings.Where(HasPositiveCount).Select(BuildCellKey)));}
   }finally{watch.Checked=false;testFrame=null;foreach(var b in frames)b.Dispose();}
  }
  internal async Task RunTimerSwitchNative4KTestAsync(string directory){var frames=new List<Bitmap>();
   try{prices=new PriceBook{League="Fixture",PrimaryName="Divine Orb",SecondaryName="Chaos Orb"};prices.Prices["Divine Orb"]=100m;prices.Prices["Chaos Orb"]=10m;
    // The arrays are parallel: frame positive[i] must select layout expected[i].
    var positive=new[]{"05","21","22","03","38"};var expected=new[]{"stash-24","template-13","template-14","stash-12","template-07"};
    for(int i=0;i<positive.Length;i++){var b=new Bitmap(Path.Combine(directory,Native4KChecks.FrameFileName(positive[i])));frames.Add(b);testFrame=b;watch.Checked=true;await Task.Delay(3600);
      if(activeLayout==null||activeLayout.Name!=expected[i]||templatePreview==null||!watcher3.Enabled)throw new Exception("Native 4K timer switch "+positive[i]+": "+status.Text);if(templatePreview.Bounds!=activeLayout.Area)throw new Exception("Native 4K physical overlay size");
    }
    // watch is still checked from the loop, so frame 17 is scanned. After 2.6 seconds no guide may
    // remain and watcher3 must be stopped.
    var unsupported=new Bitmap(Path.Combine(directory,Native4KChecks.FrameFileName("17")));frames.Add(unsupported);testFrame=unsupported;await Task.Delay(2600);if(templatePreview!=null||watcher3.Enabled)throw new Exception("Unsupported native 4K page kept guide");
   }finally{watch.Checked=false;testFrame=null;foreach(var b in frames)b.Dispose();}}
  /// <summary>
  /// The Full HD Sanctum capture and the closed-stash capture are fitted to each client size the
  /// way ResolutionRegression does; every size must reach the guide, the HUD and close gating.
  /// </summary>
  internal async Task LoadDirectoryAsync(string directory){var frames=new List<Bitmap>();
   try{prices=new PriceBook{League="Fixture",PrimaryName="Divine Orb",SecondaryName="Chaos Orb"};prices.Prices["Divine Orb"]=100m;prices.Prices["Chaos Orb"]=10m;
    using(var open=new Bitmap(Path.Combine(directory,"image(20261029-144844).png")))using(var closed=new Bitmap(Path.Combine(directory,"image(20261029-144738).png"))){
     // The last case uses the capture's own size, so the fit is one-to-one.
     var cases=new[]{Tuple.Create(new Size(1280,720),"left-height"),Tuple.Create(new Size(2560,1080),"center-height"),Tuple.Create(new Size(1920,1200),"left-height"),Tuple.Create(new Size(3840,2160),"left-height"),Tuple.Create(open.Size,"left-height")};
     foreach(var c in cases){string name=c.Item1.Width+"x"+c.Item1.Height+" "+c.Item2;var b=BitmapTools.ResizeToFit(open,c.Item1,c.Item2,out Rectangle placed);frames.Add(b);testFrame=b;watch.Checked=true;
      // Waits until every condition holds or the limit passes. The explicit checks below then
      // report which one failed.
      await WaitUntilAsync(()=>activeLayout!=null&&activeLayout.Name=="Sanctum"&&templatePreview!=null&&watcher3.Enabled&&totalHud!=null,8000);
      if(activeLayout==null||activeLayout.Name!="Sanctum"||templatePreview==null||!watcher3.Enabled)throw new Exception("Resize "+name+": "+status.Text);if(templatePreview.Bounds!=activeLayout.Area)throw new Exception("Resize "+name+" physical guide bounds");
      // The HUD sits at the game's top-left plus a margin that scales with the area height.
      int margin=Math.Max(1,(int)Math.Round(10.0*activeLayout.Area.Height/637.0));
      // For example, an area height of 637 gives a margin of 10, and 1274 gives 20; very small
      // heights floor at 1. The HUD bounds must also lie inside the client rectangle.
      if(totalHud==null||totalHud.Left!=margin||totalHud.Top!=margin||!new Rectangle(Point.Empty,c.Item1).Contains(LayoutScale.ComputeHudBounds(activeLayout.Area,c.Item1)))throw new Exception("Resize "+name+" totals");
      // The closed-stash capture is fitted the same way, reusing placed.
      var shut=BitmapTools.ResizeToFit(closed,c.Item1,c.Item2,out placed);frames.Add(shut);testFrame=shut;await WaitUntilAsync(AreWatchersRunning,3000);
      // With the stash closed, the guide, the HUD and both watchers must be gone.
      if(templatePreview!=null||totalHud!=null||watcher2.Enabled||watcher3.Enabled)throw new Exception("Resize "+name+" close gating");}
    }
   }finally{watch.Checked=false;testFrame=null;foreach(var b in frames)b.Dispose();}}
  /// <summary>
  /// Being async void, a failure in ScanExpeditionAsync cannot be awaited here and surfaces on the
  /// synchronization context.
  /// </summary>
  async void ScanAtlasInBackground(){await ScanExpeditionAsync();}
  /// <summary>
  /// Returns whatever now was last set to, so time can be fixed by a test.
  /// </summary>
  private sealed class TimeCapture{public DateTime now;public DateTime GetNow(){return now;}}
  private sealed class RowSnapshot{public List<ItemReading> rows;}
  /// <summary>
  /// Scans row y from x = 0 up to the right edge of the first reading's SourceCell, returning true
  /// on any pixel with nonzero alpha. Rows.rows must be non-empty.
  /// </summary>
  private sealed class ImageRowScan{public RowSnapshot Rows;public TimeCapture Clock;public Bitmap image;public bool HasOpaqueColumn(int y){return Enumerable.Range(0,Rows.rows[0].SourceCell.Right).Any(x=>image.GetPixel(x,y).A>0);}}
  /// <summary>
  /// Keeps only the latest thread exception, since each call overwrites failure.
  /// </summary>
  private sealed class ThreadExceptionRecorder{public Exception failure;public int duringDispose;public void OnThreadException(object sender,ThreadExceptionEventArgs e){failure=e.Exception;}}
  /// <summary>
  /// Counts Disposed events raised while overlay.Disposing is true, into the shared recorder.
  /// </summary>
  private sealed class OverlayDisposeWatcher{public ThreadExceptionRecorder Recorder;public global::Widgets.OverlayForm overlay;public void OnOverlayDisposed(object sender,EventArgs e){if(overlay.Disposing)Recorder.duringDispose++;}}
  private sealed class FrameReadContext{public Bitmap frame;public OverlayForm Owner;
   /// <summary>
   /// Creates the owner's PanelScanner on first use, then scans this context's frame with it.
   /// </summary>
   public async Task<OverlayState> ReadAsync(){if(Owner.expeditionReader==null)Owner.expeditionReader=new PanelScanner(null);return await Owner.expeditionReader.ScanPanelAsync(frame);}}
  /// <summary>
  /// An entry matches only if its key and its frame size both equal this source's.
  /// </summary>
  private sealed class SourceMatcher{public FrameReadContext Context;public Rectangle panel;public ulong sourceKey;public bool MatchesSource(ExpeditionEntry entry){return entry.Key==sourceKey&&entry.FrameSize==Context.frame.Size;}}
  /// <summary>
  /// Adds the panel rectangle from Source to the key and frame-size test.
  /// </summary>
  private sealed class PanelMatcher{public SourceMatcher Source;public FrameReadContext Context;public ulong key;public bool Matches(ExpeditionEntry entry){return entry.Key==key&&entry.FrameSize==Context.frame.Size&&entry.Panel==Source.panel;}}
 }
}

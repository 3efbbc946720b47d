/*
 * Entry point that either runs one of several command-line self-test modes or launches the overlay
 * normally. Each test mode writes its result or exception text to a fixed .txt file and exits with
 * code 1 on failure. Modes driving asynchronous overlay work pump the message loop until the task
 * finishes. The file also holds a drag-to-select screen region dialog, a form that never takes
 * activation, and the mutable ItemReading record that CountConfirmer rewrites.
 */
using Automation;using App.Vision;using System;using System.IO;
using System.Threading.Tasks;using System.Threading;
using System.Windows.Forms;using System.Drawing;

namespace Widgets {
static class Program {
    [STAThread] public static void Main(string[] a){
        Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
        // The plain --self-test mode needs no extra argument and reads its fixtures from
        // price-fixture.json and items-fixture.json in the working directory.
        if(a.Length>0&&a[0]=="--self-test"){try{
            MarketData.VerifyPriceConversions(File.ReadAllText("price-fixture.json"));
            MarketData.VerifyDisplayFormatting();
            MarketData.VerifyItemOverview(File.ReadAllText("items-fixture.json"));
                       MarketData.VerifyMarketMetadata(File.ReadAllText("price-fixture.json"));
                       // The overlay is shown and DoEvents runs once before the checks, so its
                       // window exists and pending messages are processed.
                       using(Automation.OverlayForm overlay=new Automation.OverlayForm(true,false)){overlay.Show();Application.DoEvents();overlay.RunSelfTest();overlay.RunBindingTest();overlay.RunMarketGridTest();overlay.RunItemGroupTest();overlay.RunOverlaySelfTest();overlay.RunSelfAudit();overlay.RunScalingTest();}
            File.WriteAllText("experimental-test.txt", "PASS: live-response fixture conversion, four valuation modes, Adaptive threshold, per-unit base rates, league mapping, missing data rejected, totals, invalid input, overlay, template comparison, category filtering, search, charts and market metadata, watcher controls visible, template overlay, 1000/100/500ms timers and gating; total HUD left/top margins and stable surface across seven sizes and four valuation modes");}catch(Exception x){File.WriteAllText("experimental-test.txt",x.ToString());Environment.Exit(1);}return;}
        // Every mode below needs a second argument, passed to the check as a path or input; with
        // only one argument the launch falls through to normal startup.
        if(a.Length>1&&a[0]=="--item-cases-test"){try{File.WriteAllText("item-cases-test.txt", UniqueItemChecks.RunUniqueItemChecks(a[1]));}catch(Exception x){File.WriteAllText("item-cases-test.txt", x.ToString());Environment.Exit(1);}return;}
        if(a.Length>1&&a[0]=="--problem-counter-test"){try{File.WriteAllText("problem-counter-test.txt", ProblemCounterChecks.RunProblemCounterChecks(a[1]));}catch(Exception x){File.WriteAllText("problem-counter-test.txt", x.ToString());Environment.Exit(1);}return;}
        // Polling the task with DoEvents and a 10 ms sleep keeps the UI thread handling messages
        // while the awaited overlay work runs. GetResult then rethrows any failure into the catch.
        // This mode appends both its pass line and any exception to the checks' output file.
        if(a.Length>1&&a[0]=="--native-2k-test"){try{File.WriteAllText("native-2k-test.txt", Native2KChecks.RunNative2KChecks(a[1]));using(Automation.OverlayForm overlay=new Automation.OverlayForm(true,false)){overlay.Show();Task work=overlay.RunTimerSwitch2KTestAsync(a[1]);while(!work.IsCompleted){Application.DoEvents();Thread.Sleep(10);}work.GetAwaiter().GetResult();}File.AppendAllText("native-2k-test.txt","PASS: native 2K live watcher transitions, filled-to-empty clearing and physical guide bounds.");}catch(Exception x){File.AppendAllText("native-2k-test.txt", x.ToString());Environment.Exit(1);}return;}
        if(a.Length>1&&a[0]=="--digits-4k-test"){try{File.WriteAllText("digits-4k-test.txt", FourKCalibration.RunFourKCalibration(a[1]));}catch(Exception x){File.WriteAllText("digits-4k-test.txt", x.ToString());Environment.Exit(1);}return;}
        if(a.Length>1&&a[0]=="--native-4k-test"){try{File.WriteAllText("native-4k-test.txt", Native4KChecks.RunNative4KChecks(a[1]));using(Automation.OverlayForm overlay=new Automation.OverlayForm(true,false)){overlay.Show();Task work=overlay.RunTimerSwitchNative4KTestAsync(a[1]);while(!work.IsCompleted){Application.DoEvents();Thread.Sleep(10);}work.GetAwaiter().GetResult();}File.AppendAllText("native-4k-test.txt","PASS: native 4K live watcher transitions, physical overlay bounds, unsupported page hides guide.");}catch(Exception x){File.AppendAllText("native-4k-test.txt", x.ToString());Environment.Exit(1);}return;}
        if(a.Length>1&&a[0]=="--resolution-test"){try{File.WriteAllText("resolution-test.txt", ResolutionRegression.RunRegression(a[1]));}catch(Exception x){File.AppendAllText("resolution-test.txt", x.ToString());Environment.Exit(1);}return;}
        if(a.Length>1&&a[0]=="--resize-test"){try{using(Automation.OverlayForm overlay=new Automation.OverlayForm(true,false)){overlay.Show();Task work=overlay.LoadDirectoryAsync(a[1]);while(!work.IsCompleted){Application.DoEvents();Thread.Sleep(10);}work.GetAwaiter().GetResult();}File.WriteAllText("resize-test.txt","PASS: live timers across HD, centered 21:9, 16:10, 4K and original Full HD, physical guide bounds, totals, close gating");}catch(Exception x){File.WriteAllText("resize-test.txt", x.ToString());Environment.Exit(1);}return;}
        if(a.Length>1&&a[0]=="--unique-test"){try{using(Automation.OverlayForm overlay=new Automation.OverlayForm(true,false)){overlay.Show();Task work=overlay.RunUniqueGuideTestAsync(a[1]);while(!work.IsCompleted){Application.DoEvents();Thread.Sleep(10);}work.GetAwaiter().GetResult();}File.WriteAllText("unique-test.txt","PASS: empty 12x12, filled 12x12, 24x24 switch, remove-only 12x12 without folder header, one reading per object, no overlap, stable identity, native 1920x1080 Ingenuity with confirmed price, left HUD margin, totals, persistent guide and close gating");}catch(Exception x){File.WriteAllText("unique-test.txt", x.ToString());Environment.Exit(1);}return;}
        if(a.Length>1&&a[0]=="--automation-test"){try{using(Automation.OverlayForm overlay=new Automation.OverlayForm(true,false)){overlay.Show();Task work=overlay.ProcessDirectoryAsync(a[1]);while(!work.IsCompleted){Application.DoEvents();Thread.Sleep(10);}work.GetAwaiter().GetResult();}File.WriteAllText("automation-test.txt","PASS: real timers, closed/open stash, persistent overlay, automatic tab switch, quantities gated, unknown tab hides overlay, return to watcher 1");}catch(Exception x){File.WriteAllText("automation-test.txt",x.ToString());Environment.Exit(1);}return;}
        // Normal launch with both constructor flags false. Any startup exception shows a message
        // box telling the user to unpack the whole archive so Templates and stash-header.png sit
        // next to the EXE.
        try{Application.Run(new Automation.OverlayForm(false,false));}catch(Exception x){MessageBox.Show("Не удалось запустить Experimental: "+x.Message+"\nРаспакуйте ZIP целиком: Templates и stash-header.png должны находиться рядом с EXE.","PoE Hub Experimental");}}
}
/// <summary>
/// Semi-transparent borderless window covering the whole virtual screen, where the user drags out a
/// rectangle. Selected holds it in screen coordinates, and DialogResult reports OK or Cancel.
/// </summary>
class RegionSelectForm : Form {
    Point start,end;bool dragging;public Rectangle Selected;
    public RegionSelectForm(){FormBorderStyle=FormBorderStyle.None;Bounds=SystemInformation.VirtualScreen;TopMost=true;
        BackColor=System.Drawing.Color.Black;Opacity=.35;Cursor=Cursors.Cross;DoubleBuffered=true;KeyPreview=true;
        // Setting DialogResult closes the form when it is shown as a dialog, so Escape cancels.
        KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Escape)DialogResult=DialogResult.Cancel;};
        MouseDown+=(s,e)=>{start=end=e.Location;dragging=true;};
        MouseMove+=(s,e)=>{if(dragging){end=e.Location;Invalidate();}};
        // Mouse positions are client-relative, so the form's Left/Top are added to get
        // virtual-screen coordinates. The dialog closes with OK only for selections 12 to 800 px
        // wide and 12 to 300 px high; any other drag is discarded and the user can try again.
        MouseUp+=(s,e)=>{end=e.Location;Selected=Rectangle.FromLTRB(Math.Min(start.X,end.X)+Left,Math.Min(start.Y,end.Y)+Top,Math.Max(start.X,end.X)+Left,Math.Max(start.Y,end.Y)+Top);if(Selected.Width>=12&&Selected.Height>=12&&Selected.Width<=800&&Selected.Height<=300)DialogResult=DialogResult.OK;else{dragging=false;Invalidate();}};}
    protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);
        e.Graphics.DrawString("Выделите небольшой заголовок тайника (без предметов). Esc — отмена.",new Font("Segoe UI",16),Brushes.White,30,30);
        if(dragging)e.Graphics.DrawRectangle(Pens.Gold,Rectangle.FromLTRB(Math.Min(start.X,end.X),Math.Min(start.Y,end.Y),Math.Max(start.X,end.X),Math.Max(start.Y,end.Y)));
    }
}
class NoActivateForm : Form {
    /// <summary>
    /// Adds the Win32 extended styles WS_EX_NOACTIVATE and WS_EX_TRANSPARENT, so the window does
    /// not take focus and mouse input passes through it.
    /// </summary>
    protected override CreateParams CreateParams {get{CreateParams cp=base.CreateParams;cp.ExStyle|=0x08000000|0x00000020;return cp;}}
    protected override bool ShowWithoutActivation{get{return true;}}
}
/// <summary>
/// Mutable per-cell reading. Count is the usable quantity, while DisplayCount may hold an
/// unconfirmed or recently confirmed value for display only.
/// </summary>
internal sealed class ItemReading { public bool RecognizedWithoutQuote;public bool RitualDeferred;public string RitualName,RitualCategory,RitualImage,RitualTooltipKey;public int? RitualCurrencyTier;
    public int Index; public Rectangle SourceCell; public long? Count,DisplayCount; public bool Empty; public string Status; public string ItemKey;
    /// <summary>
    /// Copies every field into a new object; reference-typed fields still point at the same
    /// instances.
    /// </summary>
    internal ItemReading ShallowCopy(){ return (ItemReading)MemberwiseClone();}
}
}

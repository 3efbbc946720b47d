/*
 * Maps rectangles laid out on a 1920x1080 reference screen onto a real screen size, and confirms
 * item counts read from successive frames. ComputeLayouts returns candidate LayoutScale values for
 * a screen size, each a pair of axis factors plus a pixel offset, and ScaleRect applies one of
 * them to a reference rectangle. CountConfirmer keeps per-key state across ApplyReading calls. It
 * exposes a count in ItemReading.Count only after two consecutive readings agree; before that the
 * count is shown through DisplayCount only. Reset or ClearKey discards that state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Widgets {
internal sealed class LayoutScale {
    /// <summary>The overlay changes as a whole (identical rationally-related factors),
    /// preserving the same relative position and small/Full-HD proportion on HD,
    /// ultrawide, 16:10 and 4K monitors.</summary>
    public readonly double XScale, YScale; public readonly int OffsetX, OffsetY;
    /// <summary>
    /// Stores the factors and offsets exactly as given; there is no validation, so zero or negative
    /// factors pass straight into ScaleRect.
    /// </summary>
    public LayoutScale(double xScale,double yScale,int x,int y){XScale=xScale;YScale=yScale;OffsetX=x;OffsetY=y;}
    /// <summary>
    /// Scales position and size by the axis factors, rounds each value, then adds the offset to the
    /// position only; width and height never drop below 1. For example, (100,50,20,10) with factors
    /// 2 and offset (0,320) gives (200,420,40,20).
    /// </summary>
    public Rectangle ScaleRect(Rectangle r){
        return new Rectangle(OffsetX + (int)Math.Round(r.X * XScale), OffsetY + (int)Math.Round(r.Y * YScale), Math.Max(1, (int)Math.Round(r.Width * XScale)), Math.Max(1, (int)Math.Round(r.Height * YScale)));
    }
    /// <summary>
    /// Built from the constants declared below; being const, they are already valid when this
    /// static field is initialized.
    /// </summary>
    internal static readonly Size Reference=new Size(Reference_Width,Reference_Height);
    /// <summary>
    /// Returns candidates in a fixed order. A stretched fit comes first when the aspect matches;
    /// then a height-based uniform scale, uncentred and centred; then a width-based uniform scale,
    /// uncentred and centred. For 2560x1080, fit=1.333, tall=1.0 and the aspect differs, so
    /// leftHd=320 and topHd=-180. The result is (1,1,0,0) and (1,1,320,0).
    /// </summary>
    public static List<LayoutScale> ComputeLayouts(Size s){
        List<LayoutScale> l=new List<LayoutScale>();
        double fit = (double)s.Width / Reference.Width;
        double tall = (double)s.Height / Reference.Height;
        // Aspects count as matching when width/height differs from 16:9 by less than 0.04.
        bool matchingAspect=Math.Abs((double)s.Width/s.Height-(double)Reference.Width/Reference.Height)<0.04;
        if(matchingAspect)l.Add(new LayoutScale(fit,tall,0,0));
        int leftHd=(int)Math.Round((s.Width-Reference.Width*tall)/2.0); // equal black bars on the shorter axis
        int topHd=(int)Math.Round((s.Height-Reference.Height*fit)/2.0);
        // Zero-offset height scale is added when the aspect differs or the horizontal bar exceeds
        // 2 px either way.
        if(!matchingAspect||Math.Abs(leftHd)>2)l.Add(new LayoutScale(tall,tall,0,0));
        if(leftHd>2)l.Add(new LayoutScale(tall,tall,leftHd,0));                         // centered HD/21:9 fallback
        // Width scale is considered only when 920 reference rows, scaled by fit, still fit within
        // the screen height.
        if(920*fit<=s.Height&&Math.Abs(topHd)>2)l.Add(new LayoutScale(fit,fit,0,0));
        if(topHd>2)l.Add(new LayoutScale(fit,fit,0,topHd));
        return l;
    }
    private const int Reference_Width = 1920;
    private const int Reference_Height = 1080;
    /// <summary>
    /// Positions tolerate up to 3 px of drift and sizes up to 2 px before a change counts.
    /// </summary>
    public static bool DiffersSignificantly(Rectangle old, Rectangle rect){return Math.Abs(old.X-rect.X)>3||Math.Abs(old.Y-rect.Y)>3||Math.Abs(old.Width-rect.Width)>2||Math.Abs(old.Height-rect.Height)>2;}
    /// <summary>
    /// Scales margin 10, width 800 and height 44 by b.Height/637, then clamps width and height to
    /// the clip size minus both margins. For a height of 1274 the scale is 2, giving m=20,
    /// w=min(clip.Width-40,1600) and hh=min(clip.Height-40,88).
    /// </summary>
    public static Rectangle ComputeHudBounds(Rectangle b,Size clipBounds){
        double scale=b.Height/637.0;
        int m=Math.Max(1,(int)Math.Round(10*scale));
        int w=Math.Max(1,Math.Min(clipBounds.Width-2*m,(int)Math.Round(800*scale)));
        int hh=Math.Max(1,Math.Min(clipBounds.Height-2*m,(int)Math.Round(44*scale)));
        return new Rectangle(m,m,w,hh);
    }
}
internal sealed class CountConfirmer {
    /// <summary>
    /// Candidate and Hits track the run of equal consecutive counts; Confirmed and ConfirmedAt hold
    /// the last count that reached two hits.
    /// </summary>
    private sealed class CountState { public long Candidate; public int Hits; public long? Confirmed; public DateTime ConfirmedAt; } private readonly Dictionary<string,CountState> states =new Dictionary<string,CountState>();
    public void Reset(){states.Clear();}
    internal void ClearKey(string key){states.Remove(key);}
    /// <summary>
    /// Rewrites result in place. Count survives only when confirmed, and DisplayCount carries
    /// values meant for display only. Any missing key gets fresh state.
    /// </summary>
    public void ApplyReading(string key,ItemReading result,DateTime now){
        CountState state; if(!states.TryGetValue(key,out state))states[key]=state=new CountState();
        result.DisplayCount=null;
        if(result.Count.HasValue){
            long count=result.Count.Value;
            // A differing count drops the earlier confirmation immediately.
            if(state.Confirmed.HasValue&&state.Confirmed.Value!=count)state.Confirmed=null;
            state.Hits=state.Hits>0&&state.Candidate==count?state.Hits+1:1; state.Candidate=count;
            // On a first sighting the count moves to DisplayCount and Count is nulled, so callers
            // cannot use an unconfirmed value.
            if(state.Hits<2){result.DisplayCount=count;result.Count=null;result.Status="Подтверждение следующим кадром";return;}
            state.Confirmed=count;state.ConfirmedAt=now;result.Status=result.Empty?"Пусто":"Подтверждено двумя кадрами";
        } else if(state.Confirmed.HasValue&&(now-state.ConfirmedAt).TotalMilliseconds<=1000){
            result.DisplayCount=state.Confirmed;result.Status="Последнее подтвержденное число; текущий кадр не прочитан";
        } else {state.Hits=0;state.Confirmed=null;}
    }
    /// <summary>
    /// Traces one key. A count of 79 at 0 ms is display-only, and again at 500 ms it is confirmed.
    /// No count at 1000 ms still displays 79. Then 97 at 1200 ms clears the confirmation and is
    /// display-only. No count at 1700 ms therefore shows nothing, and after Reset nothing is shown.
    /// </summary>
    public static void RunSelfTest(){
        CountConfirmer tracker=new CountConfirmer();DateTime t0=new DateTime(2026,1,1);ItemReading first=new ItemReading{Count=79};tracker.ApplyReading("a",first,t0);
        if(first.Count.HasValue||first.DisplayCount!=79)throw new Exception("First count must remain unconfirmed");
        first=new ItemReading{Count=79};tracker.ApplyReading("a",first,t0.AddMilliseconds(500));
        if(first.Count!=79)throw new Exception("Confirmation");
        first=new ItemReading();tracker.ApplyReading("a",first,t0.AddMilliseconds(1000));
        if(first.Count.HasValue||first.DisplayCount!=79)throw new Exception("Unknown must retain display only, never price");
        first=new ItemReading{Count=97};tracker.ApplyReading("a",first,t0.AddMilliseconds(1200));
        if(first.Count.HasValue||first.DisplayCount!=97)throw new Exception("Changed count confirmation");
        first=new ItemReading();tracker.ApplyReading("a",first,t0.AddMilliseconds(1700));
        if(first.Count.HasValue||first.DisplayCount.HasValue)throw new Exception("Expired value must not remain");
        tracker.Reset();first=new ItemReading();tracker.ApplyReading("a",first,t0.AddMilliseconds(1800));
        if(first.DisplayCount.HasValue)throw new Exception("Tab cache must clear");
    }
}
}

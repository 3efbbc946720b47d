/*
 * Runs three regression checks that load labelled fixtures, feed them to the digit and grid
 * recognisers and return a PASS summary string, throwing an Exception at the first mismatch. The
 * boots check compares counts read from crops with a JSON case file, then requires three priced
 * boot detections at two image scales and no overlapping detections. The 4K check finds the stash
 * layout in each frame, maps each labelled sample to its nearest read cell and compares
 * quantities. The focus check draws one catalogue icon into blank grids across grid sizes,
 * backgrounds, socket overlays and scales, and requires recognition at the drawn cell.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using App.Vision;
using Widgets;
using DrawingColor = System.Drawing.Color;
using DrawingPoint = System.Drawing.Point;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingSize = System.Drawing.Size;
namespace Automation {
 static class BootsCalibration {
  /// <summary>
  /// index is 1-based: it is read as readings[index-1], so 0 or a value past the reading count
  /// throws ArgumentOutOfRangeException.
  /// </summary>
  public class ExpectedCount{public int index{get;set;}public long value{get;set;}}
  public class CalibrationEntry {
   public string File{get;set;}
   public string Name{get;set;}
   public int X{get;set;}
   public int Y{get;set;}
   public int Width{get;set;}
   public int Height{get;set;}
   public List<ExpectedCount> expected{get;set;}
  }

  /// <summary>
  /// Each case names a crop file under cropDirectory, a template loaded from Templates as Name plus
  /// ".png", and the tab rectangle inside the crop.
  /// </summary>
  public static string RunBootsCalibration(string cropDirectory, string casesPath) {
   List<CalibrationEntry> entries = new JavaScriptSerializer().Deserialize<List<CalibrationEntry>>(File.ReadAllText(casesPath));
   StashReader reader=new StashReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Templates"));
   int quantities=0, zeros=0;
   
   foreach(CalibrationEntry entry in entries) {
    using(Bitmap crop=new Bitmap(Path.Combine(cropDirectory,entry.File)))
    using(Bitmap template=new Bitmap(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Templates",entry.Name+".png"))){
     DrawingRectangle tabArea=new DrawingRectangle(entry.X,entry.Y,entry.Width,entry.Height);
     // Result blocks until the asynchronous read finishes.
     List<ItemReading> readings=new Widgets.DigitReader(null).ReadCellCounts(crop,new LayoutMatch{Name=entry.Name,Area=tabArea},template,reader.GetInteriors(entry.Name),false,null).Result;
     foreach(ExpectedCount sample in entry.expected) {ItemReading reading=readings[sample.index-1];
      // Count is nullable, so a null reading never equals the expected value and fails the case.
      if(reading.Count!=sample.value)throw new Exception(entry.File+" #"+sample.index+" expected="+sample.value+" got="+reading.Count);
      if(sample.value==0)zeros++;else quantities++;}
    }
   }

    string[] names={"Luminous Pace","Amor Mandragora","Wanderlust","Bushwhack","Blackheart","The Everlasting Gaze"};
    // Ids run fixture-0 to fixture-5; the last two names are filed as UniqueAccessories and the
    // rest as UniqueArmours.
    List<MarketItem> cat=names.Select((name,i)=>new MarketItem{Name=name,Id="fixture-"+i,Category=(name=="Blackheart"||name=="The Everlasting Gaze")?"UniqueAccessories":"UniqueArmours",Value=100M}).ToList();
    using(Bitmap content=new Bitmap(Path.Combine(cropDirectory,"sample6.png")))
    foreach(double scale in new[]{1.0,1.5}){
    using(Bitmap input=new Bitmap((int)Math.Round(content.Width*scale),(int)Math.Round(content.Height*scale))){
    using(Graphics g=Graphics.FromImage(input)){g.InterpolationMode=InterpolationMode.HighQualityBilinear;g.DrawImage(content,new Rectangle(Point.Empty,input.Size));}
    // The stash area is scaled from base coordinates, e.g. at 1.5 it becomes (3, 87, 1272, 1272).
    DrawingRectangle area=new DrawingRectangle((int)Math.Round(2*scale),(int)Math.Round(58*scale),(int)Math.Round(848*scale),(int)Math.Round(848*scale));
    // The 638x638 reference size matches the one given to GetCellBounds below, so SourceCell can
    // be compared by exact equality in that space whatever the image scale.
    List<ItemReading> found=new GridRecognizer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"UniqueModels.json"),null,false).Recognise(input,new LayoutMatch{Name="stash-12",Area=area},new DrawingSize(638,638),cat,default(CancellationToken));
    foreach(DrawingPoint p in new[]{new DrawingPoint(0,0),new DrawingPoint(2,0),new DrawingPoint(10,10)}){
     var loc=new {cell=StashDetector.GetCellBounds(new DrawingSize(638,638),12,p.X,p.Y,2,2)};
     // A hit needs the exact cell rectangle, a status naming the boots and a non-null ItemKey.
     bool ok=found.Any(k=>k.SourceCell==loc.cell && k.Status.StartsWith("Unique: Luminous Pace /") && k.ItemKey!=null);if(!ok)throw new Exception("Priced boots missing "+p+" scale="+scale);
    }
   // Pairwise check over all detections; any with zero width are left out of the overlap test.
   for(int i=0;i<found.Count;i++)for(int j=i+1;j<found.Count;j++)if(found[i].SourceCell.Width>0&&found[j].SourceCell.Width>0&&found[i].SourceCell.IntersectsWith(found[j].SourceCell))throw new Exception("Overlapping unique detections");}}
      return "PASS: supplied unscaled diagnostic crops: "+quantities+" quantities, "+zeros+" zero counts; all three boots priced, including empty/filled sockets; second boot test uses controlled 1.5x rescaling, not another native game capture. Mageblood exists in catalogue; no native Mageblood screenshot supplied.";
  }
 }
}
namespace Automation {
 static class FourKCalibration {
  /// <summary>
  /// value 0 marks an empty slot; samples with training false are the ones counted as held out.
  /// </summary>
  public sealed class CalibrationSample{public string File{get;set;}public int X{get;set;}public int Y{get;set;}public int value{get;set;}public bool training{get;set;}}
  public static string RunFourKCalibration(string frameDirectory){
   string appDir=AppDomain.CurrentDomain.BaseDirectory;
   List<CalibrationSample> samples=new JavaScriptSerializer().Deserialize<List<CalibrationSample>>(File.ReadAllText(Path.Combine(appDir,"Digits4kTestCases.json")));
   StashReader reader=new StashReader(Path.Combine(appDir,"Templates"));
   int counted=0,heldOut=0,empty=0;
   StringBuilder sb=new StringBuilder();
   // Guards the scale gate: a Full HD sized input must not be treated as large scale.
   if(LargeDigitReader.IsLargeScale(new DrawingSize(638,639),new DrawingRectangle(14,124,636,636)))throw new Exception("4K calibration enabled on Full HD");
   // Grouping by file loads and reads each frame once for all of its samples.
   foreach(var file in samples.GroupBy(k=>k.File)){
    using(Bitmap frame=new Bitmap(Path.Combine(frameDirectory,Native4KChecks.FrameFileName(file.Key)))){
     var layout=reader.ReadStash(frame,false);
     if(!layout.Accepted)throw new Exception("4K calibration layout not found: "+file.Key);
     using(Bitmap template=new Bitmap(Path.Combine(appDir,"Templates",layout.Name+".png"))){
      List<ItemReading> found=new Widgets.DigitReader(null).ReadCellCounts(frame,layout,template,reader.GetInteriors(layout.Name),false,null).GetAwaiter().GetResult();
      foreach(CalibrationSample sample in file){
       // Picks the cell whose top-left corner is nearest in Manhattan distance; First throws if
       // nothing was read.
       var reading=found.OrderBy(c=>Math.Abs(c.SourceCell.X-sample.X)+Math.Abs(c.SourceCell.Y-sample.Y)).First();
       // e.g. sample (100, 200) and cell (108, 205) give distance 13 and pass, while 16 or more
       // throws.
       if(Math.Abs(reading.SourceCell.X-sample.X)+Math.Abs(reading.SourceCell.Y-sample.Y)>15)throw new Exception("Calibration sample mapped to wrong slot");
       // An empty slot passes when the count is null or 0.
       if(sample.value==0){if(reading.Count.HasValue&&reading.Count.Value>0)throw new Exception("Empty slot false quantity: "+file.Key+" "+sample.X+","+sample.Y+" = "+reading.Count);empty++;continue;}
       if(reading.Count!=sample.value)throw new Exception("4K quantity mismatch: "+file.Key+" "+sample.X+","+sample.Y+" expected "+sample.value+", got "+reading.Count);
       counted++;if(!sample.training)heldOut++;
      }
      sb.AppendLine("PASS native 4K "+file.Key+" ("+layout.Name+") manually labeled quantities");
     }
    }
   }
   sb.AppendLine("PASS: "+counted+" positive counts, "+heldOut+" not used to create digit glyph samples; "+empty+" empty slots with no false positive counts; Full HD gate disabled.");
   return sb.ToString();
  }
 }
}
namespace Automation {
 static class FocusMatrixCheck {
  public static string RunFocusMatrixCheck(string directory){
   // MaxJsonLength is raised to 16,000,000 characters for a large catalogue; each entry needs
   // "name" and "file" keys.
   var cat=new JavaScriptSerializer{MaxJsonLength=16000000}.Deserialize<List<Dictionary<string,object>>>(File.ReadAllText(Path.Combine(directory,"catalog.json")));
   // First throws if the catalogue lacks the item; its file path is used as stored.
   var first=cat.First(k=>(string)k["name"]=="Rathpith Globe");int pass=0;
   var category=new List<MarketItem>{new MarketItem{Name="Rathpith Globe",Category="UniqueArmours",Id="focus",Value=10M}};
   using(var src=new Bitmap((string)first["file"]))
   foreach(int grid in new[]{12,24})
   foreach(bool red in new[]{false,true})
   foreach(bool empty in new[]{false,true}){
    using(var input=new Bitmap(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"ItemGrids/stash-"+grid+".png"))){
     // The cell is computed on the unscaled image, which is also passed as the reference size
     // below, so the expected rectangle holds at every scale.
     DrawingRectangle cell=StashDetector.GetCellBounds(input.Size,grid,6,6,2,3);
     using(Graphics g=Graphics.FromImage(input)){
      using(var bg=new SolidBrush(red?DrawingColor.FromArgb(40,0,0):DrawingColor.FromArgb(0,0,30)))
      using(var p=new Pen(DrawingColor.AntiqueWhite,Math.Max(1,cell.Width/50f))){
       g.FillRectangle(bg,cell);
       g.InterpolationMode=InterpolationMode.HighQualityBilinear;
       // Uniform fit: a 100x150 cell and 200x400 icon give scale 0.375, drawn 75x150 and offset
       // 12.5 horizontally to centre it.
       float scale=Math.Min((float)cell.Width/src.Width,(float)cell.Height/src.Height);
       float w=src.Width*scale,h=src.Height*scale;
       g.DrawImage(src,cell.Left+(cell.Width-w)/2,cell.Top+(cell.Height-h)/2,w,h);
       // Two black circles with a pale outline sit at one and three quarters of the width, mid
       // height, with radius 18% of the cell width.
       if(empty)foreach(float frac in new[]{.25f,.75f}){
        float q=(float)frac, r=cell.Width*.18f, cx=cell.Left+cell.Width*q, cy=cell.Top+cell.Height*.5f;
        g.FillEllipse(Brushes.Black,cx-r,cy-r,2*r,2*r);
        g.DrawEllipse(p,cx-r,cy-r,2*r,2*r);
       }
      }
     }
     foreach(double scale in new[]{1.0,1.3333333333333333,2.0})
     using(var scaled=new Bitmap((int)Math.Round(input.Width*scale),(int)Math.Round(input.Height*scale))){
      using(Graphics g=Graphics.FromImage(scaled)){g.InterpolationMode=InterpolationMode.HighQualityBilinear;g.DrawImage(input,new DrawingRectangle(DrawingPoint.Empty,scaled.Size));}
      var debug=new List<string>();
      // Only diagnostic lines for cell 6,6 are kept, so a failure reports the focus cell's trace.
      List<ItemReading> found=new GridRecognizer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"UniqueModels.json"),null,false){Diagnostic=m=>{if(m.StartsWith("6,6 "))debug.Add(m);}}.Recognise(scaled,new LayoutMatch{Name="stash-"+grid,Area=new DrawingRectangle(DrawingPoint.Empty,scaled.Size)},input.Size,category,default(CancellationToken));
      // ItemKey is expected as Category and Id joined by a colon.
      if(!found.Any(k=>k.SourceCell==cell && k.ItemKey=="UniqueArmours:focus"))throw new Exception(string.Join(Environment.NewLine,debug)+Environment.NewLine+"Focus matrix grid="+grid+" red="+red+" holes="+empty+" scale="+scale);
      pass++;
     }
    }
   }
   return "PASS: "+pass+" public-icon focus checks, 12/24 grids, empty/two sockets, blue/red backgrounds, three controlled UI scales. These are constructed fixtures, not extra native game screenshots.";
  }
 }

}

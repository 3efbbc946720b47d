/*
 * Runs self-checking profit scenarios against LeagueCache and throws on the first failed check.
 * Each scenario starts a fresh cache that quotes one item. It feeds scans at minute offsets from a
 * fixed UTC start and asserts on the fixture league's total Profit, Baseline and Pending state.
 * The scenarios cover scan timing, transfers between tabs, price changes, league isolation, a
 * five-tab group, gem band collection, and save and reload. Within a scenario the order of scans
 * matters, because each check depends on the cache state left by the earlier calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Vision;
using Widgets;
namespace Automation {
 internal static class ProfitScenarios {
  /// <summary>
  /// A fixed start makes every minute offset map to exact ticks, which the persistence check
  /// compares against Pending AtUtc.
  /// </summary>
  static readonly DateTime Start=new DateTime(2026,1,1,10,0,0,DateTimeKind.Utc);
  private const string League="Profit fixture";
  /// <summary>
  /// The message carries the scenario text, so a failure names the broken expectation.
  /// </summary>
  static void Check(bool condition,string scenario){if(!condition)throw new Exception("Stash hourly: "+scenario);}
  static readonly string[] Members=new[]{"runes","cores","idols","warding","special"};
  /// <summary>
  /// Eight sources in all: three plain tabs followed by the five group members.
  /// </summary>
  static readonly string[] Sources=new[]{"currency","essence","stash-gems"}.Concat(Members).ToArray();
  /// <summary>
  /// Chaos Orb is priced at 1 and the single item at the given value, so a null item leaves that
  /// item unquoted.
  /// </summary>
  static PriceBook Quotes(decimal? item=1,string league=League){var book=new PriceBook{League=league};book.Prices["Chaos Orb"]=1;book.Items.Add(new MarketItem{Category="Currency",Id="item",Value=item});return book;}
  /// <summary>
  /// Every generated row carries this key, and the checks read baseline and pending counts under
  /// it.
  /// </summary>
  private const string Item="Currency:item";
  static LeagueCache NewCache(string path=null){var cache=new LeagueCache(path,Sources,"socketables",Members);cache.Load();cache.UpdatePrices(Quotes(1,League));return cache;}
  /// <summary>
  /// A zero count yields an empty list, so the tab is scanned as empty rather than holding a
  /// zero-count row.
  /// </summary>
  static System.Collections.Generic.List<ItemReading> Rows(long count){if(count!=0)return new System.Collections.Generic.List<ItemReading>{new ItemReading{Count=count,ItemKey=Item}};return new System.Collections.Generic.List<ItemReading>();}
  /// <summary>
  /// Period time and scan time are the same instant, and rollover is always passed as true.
  /// </summary>
  static void ScanTab(LeagueCache cache,string tab,int minute,long count){var at=Start.AddMinutes(minute);cache.RecordScan(tab,Rows(count),at,at,true);}
  static void ScanTab(LeagueCache cache,string tab,int minute,System.Collections.Generic.List<ItemReading> rows){var at=Start.AddMinutes(minute);cache.RecordScan(tab,rows,at,at,true);}
  static PeriodLedger TotalOf(LeagueCache cache)=>cache.GetLeague(League,false).Total;
  /// <summary>
  /// Profit works out as an hourly rate. For example, 300 to 390 between minutes 180 and 270 is 90
  /// over 1.5 hours, giving 60. A scan dated earlier than the last one leaves 60 in place and flags
  /// a refresh. The next scan at 285 then measures from the 1000 recorded at 225, giving 0.
  /// </summary>
  internal static void RunProfitScenarios(){var cache=NewCache();ScanTab(cache,"currency",0,0L);ScanTab(cache,"currency",0,5);ScanTab(cache,"currency",59,300);Check(TotalOf(cache).Profit==null,"minimum interval and equal scan times");ScanTab(cache,"currency",180,300);Check(TotalOf(cache).Profit==100m,"300 chaos over 3 hours");ScanTab(cache,"currency",270,390);Check(TotalOf(cache).Profit==60m,"90 chaos over 90 minutes");ScanTab(cache,"currency",225,1000);Check(TotalOf(cache).Profit==60m&&LeagueCache.NeedsProfitRefresh(TotalOf(cache),Start.AddMinutes(225).Ticks),"clock moved backwards");ScanTab(cache,"currency",285,1000);Check(TotalOf(cache).Profit==0m,"new baseline after clock reset");
   // Worked example for 28.57: the common baseline at minute 123 is currency 150 plus essence 0.
   // At 186 the total is currency 170 plus essence 10, so 30 over 63 minutes gives 30*60/63. A row
   // with a Count but no ItemKey, or with only a DisplayCount, does not settle a result.
   cache=NewCache();ScanTab(cache,"currency",0,100);ScanTab(cache,"essence",3,0L);ScanTab(cache,"currency",63,0L);Check(TotalOf(cache).Profit==null,"no common result with one scan missing");ScanTab(cache,"essence",63,100);Check(TotalOf(cache).Profit==0m,"100 chaos transferred between tracked tabs");ScanTab(cache,"essence",123,0L);var under=cache.GetLeague(League,false);Check(cache.GetPeriod(under,"essence").Profit==-100m&&TotalOf(cache).Profit==0m&&LeagueCache.NeedsProfitRefresh(TotalOf(cache),Start.AddMinutes(123).Ticks),"preserve negative tab delta and wait for fresh common scan");ScanTab(cache,"currency",123,150);Check(TotalOf(cache).Profit==50m,"150 minus 100 over a common hour");ScanTab(cache,"currency",183,170);ScanTab(cache,"currency",184,new System.Collections.Generic.List<ItemReading>{new ItemReading{Count=4L}});ScanTab(cache,"essence",184,10);Check(TotalOf(cache).Profit==50m&&LeagueCache.NeedsProfitRefresh(TotalOf(cache),Start.AddMinutes(184).Ticks)&&TotalOf(cache).Baseline["currency"].Counts[Item]==150,"unknown identity invalidates pending, preserves baseline");ScanTab(cache,"currency",185,new System.Collections.Generic.List<ItemReading>{new ItemReading{ItemKey=Item,DisplayCount=170}});Check(TotalOf(cache).Profit==50m,"unconfirmed quantity");ScanTab(cache,"currency",186,170);Check(TotalOf(cache).Profit==28.571428571428571428571428571m&&!LeagueCache.NeedsProfitRefresh(TotalOf(cache),Start.AddMinutes(186).Ticks),"new result after a full scan");ScanTab(cache,"currency",187,190);ScanTab(cache,"stash-gems",188,1000);var preserved=TotalOf(cache).Profit;Check(TotalOf(cache).Profit==preserved&&TotalOf(cache).BaselineUtc==0&&LeagueCache.NeedsProfitRefresh(TotalOf(cache),Start.AddMinutes(188).Ticks),"new tab waits for a new common baseline");ScanTab(cache,"currency",189,190);ScanTab(cache,"essence",190,10);Check(TotalOf(cache).Profit==preserved&&TotalOf(cache).Baseline["stash-gems"].Counts[Item]==1000,"first scan contributes only to the baseline");ScanTab(cache,"stash-gems",250,1000);ScanTab(cache,"currency",250,190);ScanTab(cache,"essence",250,10);Check(TotalOf(cache).Profit==0m,"new tab unchanged in the first comparable period");
   // With 10 items, raising the quote from 10 to 15 revalues the stash to 150 but yields 0 profit.
   // Once the quote returns, the 10 removed items are valued at 15 in both snapshots, giving -150
   // over the hour. Scanning after another league's quotes leaves the fixture total untouched.
   cache=NewCache();cache.UpdatePrices(Quotes(10,League));ScanTab(cache,"currency",0,10);cache.UpdatePrices(Quotes(15,League));var item=cache.GetTotalValue(cache.GetLeague(League,false),"currency",out int affected,out long scanned);Check(item==150m&&affected==0,"market revalues current stash");ScanTab(cache,"currency",60,10);Check(TotalOf(cache).Profit==0m,"price-only increase");cache.UpdatePrices(Quotes(null,League));ScanTab(cache,"currency",120,0);Check(TotalOf(cache).Profit==0m&&TotalOf(cache).Baseline["currency"].Counts[Item]==10&&LeagueCache.NeedsProfitRefresh(TotalOf(cache),Start.AddMinutes(120).Ticks),"missing quote on removed item blocks settlement");cache.UpdatePrices(Quotes(15,League));Check(TotalOf(cache).Profit==-150m,"same quotes applied to both snapshots after price recovery");cache.UpdatePrices(Quotes(80,"Other league"));ScanTab(cache,"currency",200,100);Check(cache.GetLeague("Other league",false).Total.Profit==null&&TotalOf(cache).Profit==-150m,"league isolation");
   // Each remaining scenario builds its own cache.
   Group();Gems();Persistence();}
  static void Group(){var cache=NewCache();
   // Moving 100 from Members[0] to Members[1] gives no result until the last three members are
   // scanned again at 60. The group then nets 0, and the total is the currency gain of 50. The
   // baseline holds six entries: currency plus the five members, since essence and stash-gems were
   // never scanned.
   for(int i=0;i<Members.Length-1;i++)ScanTab(cache,Members[i],0,i==0?100:0);var under=cache.GetLeague(League,false);Check(cache.GetPeriod(under,"socketables").BaselineUtc==0&&under.Total.BaselineUtc==0,"all five members needed for a baseline");ScanTab(cache,"currency",0,0L);ScanTab(cache,Members[4],0,0L);ScanTab(cache,Members[0],60,0L);ScanTab(cache,Members[1],60,100L);ScanTab(cache,"currency",60,50);Check(under.Total.Profit==null&&cache.GetPeriod(under,"socketables").Profit==null,"no carryover from unvisited group members");foreach(string name in Members.Skip(2))ScanTab(cache,name,60,0L);Check(cache.GetPeriod(under,"socketables").Profit==0&&under.Total.Profit==50&&under.Total.Baseline.Count==6,"group transfer cancels and members enter total only once");}
  static void Gems(){var cache=NewCache();var collector=new SectionScanner();
   // Only one band is passed per call. The collector decides the period time and the rollover, and
   // returns null rows when a pass is incomplete, in which case nothing is recorded.
   void Scan(int minute,GemScanner.GemBand view){DateTime scannedUtc=Start.AddMinutes(minute);var rows=collector.CollectRows(League,new List<GemScanner.GemBand>{view},scannedUtc,cache.GetLastCoveredUtc(League,"stash-gems",scannedUtc.Ticks),out DateTime periodUtc,out bool rollover);if(rows!=null)cache.RecordScan("stash-gems",rows,periodUtc,scannedUtc,rollover);}
   // Both bands must be seen for a full pass: the top band reports NextLevel 17, which the bottom
   // band supplies. The first pass totals 2+3=5, and the repeated low band adds nothing.
   var high=new GemScanner.GemBand{Level=20,AtTop=true,Complete=true,NextLevel=17,Rows=Rows(2L)};var low=new GemScanner.GemBand{Level=17,AtBottom=true,Complete=true,Rows=Rows(3L)};var closed=new GemScanner.GemBand{Level=17,AtBottom=true,Complete=true,Rows=new List<ItemReading>{new ItemReading{Count=3}}};Scan(0,low);Check(TotalOf(cache).BaselineUtc==0,"bottom viewport alone");Scan(1,high);Scan(2,low);Scan(3,low);Check(TotalOf(cache).Baseline["stash-gems"].Counts[Item]==5,"full gem pass, repeated viewport not counted twice");
   Scan(61,high);Scan(62,low);Check(TotalOf(cache).Profit==null,"gem pass spans period boundary");
   // From here on the top band reports 4, which the last scenario also sees.
   high.Rows=Rows(4L);
   // Worked example: 4+3=7 against a baseline of 5 is a gain of 2, and 2*60/62 gives 1.9354…,
   // which matches 62 minutes between minute 2 and minute 64.
   Scan(63,high);Scan(64,closed);Check(TotalOf(cache).Profit==null,"unidentified gem in final row");Scan(64,low);var result=TotalOf(cache).Profit;Check(result==1.9354838709677419354838709678m,"closing gem snapshot includes every level exactly once");
   // Currency rising from 10 to 20 over an hour gives 10. The first full gem pass then records 7
   // in a new baseline and flags a refresh.
   cache=NewCache();ScanTab(cache,"currency",0,10);ScanTab(cache,"currency",60,20);Scan(70,high);Scan(71,low);ScanTab(cache,"currency",72,20);Check(TotalOf(cache).Baseline["stash-gems"].Counts[Item]==7&&TotalOf(cache).Profit==10&&LeagueCache.NeedsProfitRefresh(TotalOf(cache),Start.AddMinutes(72).Ticks),"first full gem scroll establishes a new common baseline");}
  /// <summary>
  /// A version-1 file with a monetary BaselineTotal loads without failure but yields no baseline.
  /// Currency goes from 200 to 260 over 90 minutes while essence stays empty, giving 40 per hour
  /// once essence is scanned after the reload. The temp file and its .bak copy are deleted even on
  /// failure.
  /// </summary>
  static void Persistence(){string path=Path.Combine(Path.GetTempPath(),"poehub-profit-test-"+Guid.NewGuid().ToString("N")+".json");try{File.WriteAllText(path,"{\"Version\":1,\"Leagues\":{\"Profit fixture\":{\"Tabs\":{\"currency\":{\"BaselineTotal\":10,\"BaselineUtc\":"+Start.Ticks+"}}}}}");var cache=NewCache(path);Check(!cache.LoadFailed&&TotalOf(cache).BaselineUtc==0,"old monetary cache ignored");ScanTab(cache,"currency",0,200);ScanTab(cache,"essence",0,0L);ScanTab(cache,"currency",90,260);Check(cache.Save(),"save counts and a partially collected closing period");cache=NewCache(path);Check(!cache.LoadFailed&&TotalOf(cache).Baseline["currency"].Counts[Item]==200&&TotalOf(cache).Pending["currency"].AtUtc==Start.AddMinutes(90).Ticks,"restore baseline, counts and scan times");ScanTab(cache,"essence",90,0L);Check(TotalOf(cache).Profit==40,"finish persisted period");}finally{File.Delete(path);File.Delete(path+".bak");}}
 }
}

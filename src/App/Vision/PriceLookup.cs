/*
 * Matches recognised screen items to market price entries, caches fetched price books in SQLite,
 * and maps template cells to slot definitions. PriceLookup resolves a name, category and image to
 * a single MarketItem, comparing image file-name slugs when names alone are ambiguous; it returns
 * null rather than guess between conflicting candidates. SnapshotCache stores one serialized
 * PriceBook per league in one of two tables and treats it as fresh for ten minutes. SlotMap lazily
 * indexes SlotMap.json by template name and exact cell rectangle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Automation;

namespace App.Vision
{
internal static class PriceLookup
{
/// <summary>
/// An absolute URI contributes its path; any other string has its query cut off. For example,
/// "icons/Chaos.png?x=1" becomes "chaos". The result is the lower-cased file name without its
/// extension.
/// </summary>
internal static string SlugFromImage(string image){if(string.IsNullOrEmpty(image))return null;Uri uri;string imagePath=Uri.TryCreate(image,UriKind.Absolute,out uri)?uri.AbsolutePath:image.Split('?')[0];return Path.GetFileNameWithoutExtension(imagePath).ToLowerInvariant();}
/// <summary>
/// A null BaseType strips to null, which equals itself, so such items count as unprefixed.
/// </summary>
internal static bool HasRuneforgedPrefix(MarketItem item){return StripRunePrefix(item.BaseType)!=item.BaseType;}
/// <summary>
/// Case-insensitive, and it removes only the first matching prefix.
/// </summary>
static string StripRunePrefix(string baseType){if(baseType==null)return null;foreach(string prefix in new[]{"Runeforged ","Runemastered "})if(baseType.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))return baseType.Substring(prefix.Length);return baseType;}
/// <summary>
/// Returns null for any category other than "Currency" and for names outside these five orb
/// families.
/// </summary>
internal static string NormalizeCurrencyOrb(string name,string category){if(category!="Currency")return null;switch(name){case "Chaos Orb":case "Greater Chaos Orb":case "Perfect Chaos Orb":return "Chaos Orb";case "Exalted Orb":case "Greater Exalted Orb":case "Perfect Exalted Orb":return "Exalted Orb";case "Regal Orb":case "Greater Regal Orb":case "Perfect Regal Orb":return "Regal Orb";case "Orb of Transmutation":case "Greater Orb of Transmutation":case "Perfect Orb of Transmutation":return "Orb of Transmutation";case "Orb of Augmentation":case "Greater Orb of Augmentation":case "Perfect Orb of Augmentation":return "Orb of Augmentation";default:return null;}}
/// <summary>
/// For orbs the tier alone picks the name: 1 for the base, 2 for Greater, 3 for Perfect. Any other
/// or missing tier gives null, so "Greater Chaos Orb" with tier 3 looks up "Perfect Chaos Orb".
/// Other items fall back to prefixed variants with the same name, category, positive value and
/// image slug. These must all strip to one base type, then Runeforged is preferred, then no
/// variant, most listings, and lowest Id.
/// </summary>
internal static MarketItem FindTieredItem(List<MarketItem> items,string name,string category,string image,int? tier=null){string baseOrb=NormalizeCurrencyOrb(name,category);if(baseOrb!=null){switch(tier??0){case 1:return FindItemByName(items,baseOrb,category,image);case 2:return FindItemByName(items,"Greater "+baseOrb,category,image);case 3:return FindItemByName(items,"Perfect "+baseOrb,category,image);default:return null;}}MarketItem result=FindItemByName(items,name,category,image);if(result!=null)return result;string art=SlugFromImage(image);if(art==null)return null;var candidates=items.Where(item=>item.Name==name&&item.Category==category&&item.Value>0&&HasRuneforgedPrefix(item)&&SlugFromImage(item.Image)==art).ToList();if(candidates.Select(item=>StripRunePrefix(item.BaseType)).Distinct().Count()!=1)return null;return candidates.OrderBy(item=>!item.BaseType.StartsWith("Runeforged ",StringComparison.OrdinalIgnoreCase)).ThenBy(item=>!string.IsNullOrEmpty(item.Variant)).ThenByDescending(item=>item.Listings??0).ThenBy(item=>item.Id,StringComparer.Ordinal).First();}
/// <summary>
/// Considers only priced, unprefixed items. A matching image slug narrows the candidates. If the
/// image matches none while some candidates have images, the call fails. The remaining candidates
/// must share one base type before the tie-break (no variant, most listings, ordinal Id) picks one.
/// </summary>
internal static MarketItem FindItemByName(List<MarketItem> items,string name,string category,string image){var candidates=items.Where(item=>item.Name==name&&item.Category==category&&item.Value.HasValue&&!HasRuneforgedPrefix(item)).ToList();if(candidates.Count==0)return null;string art=SlugFromImage(image);var matching=art==null?new List<MarketItem>():candidates.Where(item=>SlugFromImage(item.Image)==art).ToList();if(matching.Count>0)candidates=matching;else{if(art!=null&&candidates.Any(item=>!string.IsNullOrEmpty(item.Image)))return null;if(candidates.Select(item=>item.BaseType??SlugFromImage(item.Image)??"").Distinct().Count()>1)return null;}if(candidates.Select(item=>item.BaseType??"").Distinct().Count()>1)return null;return candidates.OrderBy(item=>!string.IsNullOrEmpty(item.Variant)).ThenByDescending(item=>item.Listings??0).ThenBy(item=>item.Id,StringComparer.Ordinal).First();}
}
internal class MarketItem
{
/// <summary>
/// PopularRate through PrimaryValue are nullable because entries may lack a price; FindItemByName
/// skips items without Value.
/// </summary>
public string Id,Name,Image,Category,Slug,Popular,PopularCurrency;
public decimal? PopularRate,Value,Volume,Change,PrimaryValue;
public string BaseType,Variant;
public int? Listings;
public bool EstimatedPrice;
public List<decimal?> History=new List<decimal?>();
/// <summary>
/// Cache for Key, holding the Category and Id it was built from.
/// </summary>
private string keyCategory,keyId,keyValue;
/// <summary>
/// MemberwiseClone is shallow, so a clone shares its History list with the original.
/// </summary>
internal MarketItem Clone()=>(MarketItem)MemberwiseClone();
/// <summary>
/// Rebuilt whenever Category or Id differ from the cached pair, e.g. "Currency:chaos".
/// </summary>
public string Key{get{if(keyValue==null||keyCategory!=Category||keyId!=Id){keyCategory=Category;keyId=Id;keyValue=Category+":"+Id;}return keyValue;}}
}
internal sealed class SnapshotCache
{
readonly string path;
internal SnapshotCache(string path){this.path=path;}
/// <summary>
/// Raises the JSON length limit to 32,000,000 characters so that large price books serialize.
/// </summary>
static JavaScriptSerializer CreateSerializer(){return new JavaScriptSerializer{MaxJsonLength=32*1000*1000};}
internal static readonly TimeSpan RefreshInterval=TimeSpan.FromMinutes(10);

/// <summary>
/// Omen quotes and market snapshots use separate tables with the same layout.
/// </summary>
static string TableName(bool omens)=>omens?"omen_quotes_v1":"market_snapshots_v1";

/// <summary>
/// The caller owns and must dispose the returned store; if table creation fails, the store is
/// disposed before rethrowing.
/// </summary>
SqliteDatabase Open(bool omens){Directory.CreateDirectory(Path.GetDirectoryName(path));SqliteDatabase store=new SqliteDatabase(path);try{store.Execute("CREATE TABLE IF NOT EXISTS "+TableName(omens)+" (league TEXT PRIMARY KEY, fetched_at INTEGER NOT NULL, payload TEXT NOT NULL)");return store;}catch{store.Dispose();throw;}}

/// <summary>
/// A missing database file returns null without creating it. A row whose book is for another
/// league, lacks Items, Prices or Errors, or has a default Loaded is discarded. Prices is rebuilt
/// with a case-insensitive comparer, and Loaded is returned in local time.
/// </summary>
internal PriceBook Load(string league,bool omens=false){if(!File.Exists(path))return null;string payload=null;using(var store=this.Open(omens))store.ExecuteWithRows("SELECT payload FROM "+TableName(omens)+" WHERE league=?",row=>payload=row.ReadString(0),league);if(payload==null)return null;PriceBook result=CreateSerializer().Deserialize<PriceBook>(payload);if(result==null||result.League!=league||result.Items==null||result.Prices==null||result.Errors==null||result.Loaded==default(DateTime))return null;result.Prices=new Dictionary<string,decimal>(result.Prices,StringComparer.OrdinalIgnoreCase);result.Loaded=result.Loaded.ToLocalTime();return result;}

/// <summary>
/// Books with errors or no items are never stored. The conditional insert replaces a league's row
/// only if the stored fetched_at (UTC ticks) is not newer, so an older book cannot overwrite a
/// newer one.
/// </summary>
internal void Save(PriceBook book,bool omens=false){if(book.Errors.Count!=0||book.Items.Count==0)return;long fetched=book.Loaded.ToUniversalTime().Ticks;string payload=CreateSerializer().Serialize(book);string table=TableName(omens);using(var store=this.Open(omens))store.Execute("INSERT OR REPLACE INTO "+table+"(league,fetched_at,payload) SELECT ?,?,? WHERE NOT EXISTS(SELECT 1 FROM "+table+" WHERE league=? AND fetched_at>?)",book.League,fetched,payload,book.League,fetched);}

/// <summary>
/// Fresh means loaded between zero and ten minutes ago: 9 minutes is fresh, 10 is not, and a future
/// Loaded is not.
/// </summary>
internal static bool IsFresh(PriceBook book,DateTime now){if(book==null||book.Errors.Count!=0)return false;TimeSpan age=now-book.Loaded.ToUniversalTime();return age>=TimeSpan.Zero&&age<RefreshInterval;}
}
internal static class SlotMap
{
internal sealed class SlotEntry
{
public string template{get;set;}
/// <summary>
/// Four integers read as x, y, width and height by CellRectangle; BuildIndex ignores entries with
/// any other length.
/// </summary>
public int[] Cell{get;set;}
public string category{get;set;}
public string Name{get;set;}
public string variant{get;set;}
}
internal static Rectangle CellRectangle(SlotEntry slot)=>new Rectangle(slot.Cell[0],slot.Cell[1],slot.Cell[2],slot.Cell[3]);
/// <summary>
/// Reads and parses SlotMap.json on every call; Find relies on the cached index instead.
/// </summary>
internal static List<SlotEntry> LoadSlots()=>new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<List<SlotEntry>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"SlotMap.json")));

/// <summary>
/// A later entry with the same template and rectangle overwrites an earlier one. A read or parse
/// failure is swallowed and leaves the index empty, so every Find then returns null.
/// </summary>
static Dictionary<Tuple<string,Rectangle>,SlotEntry> BuildIndex(){var result=new Dictionary<Tuple<string,Rectangle>,SlotEntry>();try{foreach(var item in LoadSlots())if(item.Cell!=null&&item.Cell.Length==4)result[Tuple.Create(item.template,CellRectangle(item))]=item;}catch{}return result;}

/// <summary>
/// Built once, on the first Find.
/// </summary>
static readonly Lazy<Dictionary<Tuple<string,Rectangle>,SlotEntry>> Slots=new Lazy<Dictionary<Tuple<string,Rectangle>,SlotEntry>>(BuildIndex);
/// <summary>
/// Matches only when both the template and the exact rectangle are equal.
/// </summary>
internal static SlotEntry Find(string template,Rectangle cell){SlotEntry result;return Slots.Value.TryGetValue(Tuple.Create(template,cell),out result)?result:null;}
}
}

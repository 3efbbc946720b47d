/*
 * Reads a numeric value from a screen region by running DigitReader instances over several
 * binarisation thresholds and accepting a number only when the readings agree. Each static class
 * builds its readers once, at type initialisation, from DigitSamples.json plus one or more
 * supplementary sample files; a reader whose files fail to load becomes null and is skipped.
 * PriceDigitReader takes a caller-supplied reader first and then its own two fallbacks.
 * ScaledDigitReader, MediumDigitReader and LargeDigitReader choose readers by the ratio of window
 * height to base height. ReaderCatalog tries every supplementary sample set at any scale.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace App.Vision {
internal static class PriceDigitReader {
/// <summary>
/// Both fallbacks differ only in Chroma (40 versus 8); either is null if its sample files could not
/// be loaded.
/// </summary>
static readonly DigitReader extra=CreateReader(40),tight=CreateReader(8);
/// <summary>
/// Any exception while loading either sample file is swallowed and yields null, so ReadDigits skips
/// that reader.
/// </summary>
static DigitReader CreateReader(int chroma){try{var reader=new DigitReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DigitSamples.json"));reader.LoadExtraSamples(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"ExtraDigitSamples.json"));reader.Chroma=chroma;reader.RegionHeight=28;return reader;}catch{return null;}}
/// <summary>
/// First tries the caller's reader at four thresholds; two equal readings are enough, e.g. 120,
/// none, 120, none gives 120. Any two differing readings, such as 120 then 121, reject the whole
/// read immediately, including a conflict inside a fallback pass. Only when fewer than two readings
/// agree are the fallbacks tried at 170, 175 and 180. Each fallback must reach two equal readings,
/// and fallbacks that succeed must agree with each other.
/// </summary>
public static long? ReadDigits(DigitReader digits,Bitmap bitmap,Rectangle region,Size baseSize,Rectangle window){long? primary=null;int exactMatches=0;foreach(int threshold in new[]{190,210,230,245}){var candidate=digits.ReadNumberWithOptions(bitmap,region,baseSize,window,threshold,null,.84);if(candidate.HasValue){if(primary.HasValue&&primary.Value!=candidate.Value)return null;primary=candidate;exactMatches++;}}if(exactMatches>=2)return primary;long? result=null;foreach(var source in new[]{extra,tight}){if(source==null)continue;primary=null;exactMatches=0;foreach(int threshold in new[]{170,175,180}){var candidate=source.ReadNumberWithOptions(bitmap,region,baseSize,window,threshold,null,.84);if(candidate.HasValue){if(primary.HasValue&&primary.Value!=candidate.Value)return null;primary=candidate;exactMatches++;}}if(exactMatches>=2){if(result.HasValue&&result.Value!=primary.Value)return null;result=primary;}}return result;}
}
/// <summary>
/// The stricter path: it handles only scaled windows and requires full agreement across thresholds
/// and across both Chroma settings.
/// </summary>
internal static class ScaledDigitReader {
/// <summary>
/// One pair of readers for scales from 1.15 up to 1.65 and one pair for 1.65 and above; each pair
/// uses Chroma 40 and Chroma 8.
/// </summary>
static readonly DigitReader medium=CreateReader("DigitSamples2k.json",40),mediumTight=CreateReader("DigitSamples2k.json",8),large=CreateReader("DigitSamples4k.json",40),largeTight=CreateReader("DigitSamples4k.json",8);
/// <summary>
/// Throws if any of the four readers failed to load, so missing sample files surface as an error
/// rather than as silent null reads.
/// </summary>
public static void Validate(){if(medium==null||mediumTight==null||large==null||largeTight==null)throw new InvalidOperationException("Supplementary digit samples missing or invalid");}
/// <summary>
/// The 4k set also loads FourDigitSamples.json, giving the large readers an extra sample set.
/// </summary>
static DigitReader CreateReader(string samples,int chroma){try{var reader=new DigitReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DigitSamples.json"));reader.LoadExtraSamples(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,samples));if(samples=="DigitSamples4k.json")reader.LoadExtraSamples(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"FourDigitSamples.json"));reader.RegionHeight=28;reader.Chroma=chroma;reader.RoundBaselineTolerance=true;reader.FilterWeakWhiteArtwork=true;return reader;}catch{return null;}}
/// <summary>
/// Unlike the other readers, every one of the three thresholds must produce a value and all three
/// must be equal; a single miss returns null.
/// </summary>
static long? ReadConsensus(DigitReader digits,Bitmap bitmap,Rectangle region,Size baseSize,Rectangle window){if(digits==null)return null;long? result=null;foreach(int threshold in new[]{170,190,210}){var candidate=digits.ReadNumberWithOptions(bitmap,region,baseSize,window,threshold,null,.84);if(!candidate.HasValue)return null;if(result.HasValue&&result!=candidate)return null;result=candidate;}return result;}
/// <summary>
/// Scale is window height over base height. For example, 1440/1080 ≈ 1.33 selects the medium
/// readers, 2160/1080 = 2.0 selects the large ones, and anything below 1.15 returns null. The
/// Chroma-40 result must contain the digit 4 (145 passes, 123 does not). The Chroma-8 reader must
/// then give the same value; a null from it makes the comparison fail.
/// </summary>
public static long? ReadScaled(Bitmap bitmap,Rectangle region,Size baseSize,Rectangle window){double scale=(double)window.Height/baseSize.Height;if(scale<1.15)return null;long? value=ReadConsensus(scale<1.65?medium:large,bitmap,region,baseSize,window);if(value==null||!value.Value.ToString().Contains("4"))return null;long? tight=ReadConsensus(scale<1.65?mediumTight:largeTight,bitmap,region,baseSize,window);return value==tight?value:null;}
}
/// <summary>
/// Reads at scales of 1.65 and above, trying the Chroma-40 reader before the Chroma-8 one.
/// </summary>
internal static class LargeDigitReader {
static readonly DigitReader reader=CreateReader(40),tight=CreateReader(8);
static DigitReader CreateReader(int chroma){try{var digits=new DigitReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DigitSamples.json"));digits.LoadExtraSamples(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DigitSamples4k.json"));digits.RegionHeight=28;digits.Chroma=chroma;digits.RoundBaselineTolerance=true;return digits;}catch{return null;}}
/// <summary>
/// 2160/1080 = 2.0 qualifies; 1440/1080 ≈ 1.33 does not.
/// </summary>
public static bool IsLargeScale(Size baseSize,Rectangle window)=>(double)window.Height/baseSize.Height>=1.65;
/// <summary>
/// Five thresholds per reader. The first reader with two equal readings and no conflict wins. A
/// conflict in either reader returns null at once rather than falling through. A reader with fewer
/// than two readings passes control to the next.
/// </summary>
public static long? ReadDigits(Bitmap bitmap,Rectangle region,Size baseSize,Rectangle window){if(!IsLargeScale(baseSize,window))return null;foreach(var source in new[]{reader,tight}){if(source==null)continue;long? primary=null;int exactMatches=0;bool conflict=false;foreach(int threshold in new[]{170,190,210,230,245}){var candidate=source.ReadNumberWithOptions(bitmap,region,baseSize,window,threshold,null,.84);if(candidate.HasValue){if(primary.HasValue&&primary.Value!=candidate.Value){conflict=true;break;}primary=candidate;exactMatches++;}}if(conflict)return null;if(exactMatches>=2)return primary;}return null;}
}
/// <summary>
/// The medium-scale counterpart of LargeDigitReader, using the 2k samples with weak white artwork
/// filtered.
/// </summary>
internal static class MediumDigitReader {
static readonly DigitReader reader=CreateReader(40),tight=CreateReader(8);
static DigitReader CreateReader(int chroma){try{var digits=new DigitReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DigitSamples.json"));digits.LoadExtraSamples(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DigitSamples2k.json"));digits.RegionHeight=28;digits.Chroma=chroma;digits.RoundBaselineTolerance=true;digits.FilterWeakWhiteArtwork=true;return digits;}catch{return null;}}
/// <summary>
/// Half-open range [1.15, 1.65), so no scale is both medium and large.
/// </summary>
public static bool IsMediumScale(Size baseSize,Rectangle window){double scale=(double)window.Height/baseSize.Height;return scale>=1.15&&scale<1.65;}
/// <summary>
/// Same acceptance rule as the large reader, but over four thresholds ending at 230.
/// </summary>
public static long? ReadDigits(Bitmap bitmap,Rectangle region,Size baseSize,Rectangle window){if(!IsMediumScale(baseSize,window))return null;foreach(var source in new[]{reader,tight}){if(source==null)continue;long? primary=null;int exactMatches=0;bool conflict=false;foreach(int threshold in new[]{170,190,210,230}){var candidate=source.ReadNumberWithOptions(bitmap,region,baseSize,window,threshold,null,.84);if(candidate.HasValue){if(primary.HasValue&&primary.Value!=candidate.Value){conflict=true;break;}primary=candidate;exactMatches++;}}if(conflict)return null;if(exactMatches>=2)return primary;}return null;}
}
/// <summary>
/// A last-resort reader set with one Chroma-40 reader per supplementary sample file.
/// </summary>
internal static class ReaderCatalog {
/// <summary>
/// Readers that fail to load are dropped; if every one fails, the array is empty and ReadDigits
/// returns null.
/// </summary>
static readonly DigitReader[] readers=new[]{"ExtraDigitSamples.json","DigitSamples2k.json","DigitSamples4k.json","FourDigitSamples.json"}.Select(CreateReader).Where(r=>r!=null).ToArray();
/// <summary>
/// Each reader combines DigitSamples.json with exactly one supplementary file.
/// </summary>
static DigitReader CreateReader(string samples){try{var reader=new DigitReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DigitSamples.json"));reader.LoadExtraSamples(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,samples));reader.RegionHeight=28;reader.Chroma=40;reader.RoundBaselineTolerance=true;return reader;}catch{return null;}}
/// <summary>
/// Last resort at any scale: each catalogue reader needs two equal readings out of four thresholds, and
/// readers that succeed must agree.
/// </summary>
public static long? ReadDigits(Bitmap bitmap,Rectangle region,Size baseSize,Rectangle window){long? result=null;foreach(var source in readers){long? primary=null;int exactMatches=0;foreach(int threshold in new[]{170,190,210,230}){var candidate=source.ReadNumberWithOptions(bitmap,region,baseSize,window,threshold,null,.84);if(candidate.HasValue){if(primary.HasValue&&primary.Value!=candidate.Value)return null;primary=candidate;exactMatches++;}}if(exactMatches>=2){if(result.HasValue&&result.Value!=primary.Value)return null;result=primary;}}return result;}
}
}

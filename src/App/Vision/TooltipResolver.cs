using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using Automation;
using Windows.Globalization;
using Windows.Media.Ocr;
namespace App.Vision {
	internal sealed class TooltipResolver {
		private readonly TooltipLocator locator;
		private readonly Dictionary<string,OcrEngine> engines=new Dictionary<string,OcrEngine>();
		internal TooltipResolver(string root){locator=new TooltipLocator(root);}
		// Shortcut image → OCRed title → match against the chosen market's items.
		// No hover, no panel scraping: the shortcut hands us everything.
		internal async Task<ItemSnapshot> RecognizeAsync(Bitmap frame,Rectangle cell,double popupScale,string language,List<MarketItem>market,string iconName,double gameUiScale){
			var result=new ItemSnapshot{Language=language,IconName=iconName,CapturedUtc=DateTime.UtcNow,State="ocr_language_unsupported"};
			string ocrLanguage=OverlaySettings.ToCultureName(language);
			if(ocrLanguage==null)return result;
			OcrEngine engine;
			// A null engine is cached as well, so a missing language pack keeps returning
			// ocr_language_missing for this resolver's lifetime.
			if(!engines.TryGetValue(language,out engine))engines[language]=engine=OcrEngine.TryCreateFromLanguage(new Language(ocrLanguage));
			if(engine==null){result.State="ocr_language_missing";return result;}
			bool unique;
			result.Header=locator.FindTooltip(frame,cell,popupScale,gameUiScale,out unique);
			if(result.Header.IsEmpty){result.State="tooltip_header_not_found";return result;}
			// One upscaled pass over the tooltip header keeps the title paired with
			// the base type line beneath it.
			const double scaleCap=2.0;
			// Scale is capped at 2 and kept within the OCR engine's size limit; a 400×60 header
			// drawn at 2 becomes 800×120.
			double scale=Math.Min(scaleCap,(double)OcrEngine.MaxImageDimension/Math.Max(result.Header.Width,result.Header.Height));
			int width=(int)Math.Round(result.Header.Width*scale);
			int height=(int)Math.Round(result.Header.Height*scale);
			OcrResult ocr;
			using(var scaled=new Bitmap(width,height,System.Drawing.Imaging.PixelFormat.Format32bppArgb)){
				using(var graphics=Graphics.FromImage(scaled)){
					graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;
					graphics.DrawImage(frame,new Rectangle(Point.Empty,scaled.Size),result.Header,GraphicsUnit.Pixel);
				}
				ocr=await PanelScanner.RecognizeAsync(scaled,engine).ConfigureAwait(false);
				result.Lines=ocr.Lines.Select(line=>line.Text).Where(line=>!string.IsNullOrWhiteSpace(line)).ToArray();
			}
			var match=MatchMarketQuote(result,market,unique,iconName);
			if(match!=null){result.Name=match.Name;result.BaseType=match.BaseType;result.QuoteKey=match.Key;result.UnitPriceExalted=match.Value;}
			return result;
		}
		/// <summary>
		/// Composing to FormC first, then folding ё to е and ß to ss, lets OCR and market spellings
		/// of the same letter compare equal.
		/// </summary>
		private static string NormalizeTitle(string text){return PanelScanner.NormalizeText((text??"").Normalize(NormalizationForm.FormC)).Replace('ё','е').Replace("ß","ss");}
		// Claims are measured first: a guessed item is the one outcome the shortcut
		// path must never reach.
		internal static MarketItem MatchMarketQuote(ItemSnapshot result,IEnumerable<MarketItem>market,bool unique,string iconName){
			// State is set before any check so every early null return carries a reason.
			result.State="tooltip_name_unreadable";
			if(result.Lines.Length==0)return null;
			string title=NormalizeTitle(result.Lines[0]);
			if(title.Length<3)return null;
			if(unique&&result.Lines.Length<2){result.State="unique_base_unreadable";return null;}
			string baseType=unique?NormalizeTitle(result.Lines[1]):null;
			var candidates=market.Where(item=>MarketData.IsUniqueCategory(item.Category)==unique&&!string.IsNullOrEmpty(item.Name)&&!string.IsNullOrEmpty(item.Id)).ToList();
			var exact=candidates.Where(item=>NormalizeTitle(GameNameLocalizer.GetLocalizedName(item.Name,result.Language))==title).ToList();
			// A long title one edit away from the header icon's localized name is read as
			// that item; a unique without an icon may be one edit off only when its base
			// type line reads exactly.
			if(exact.Count==0&&!string.IsNullOrEmpty(iconName)&&title.Length>=8){
				string iconTitle=NormalizeTitle(GameNameLocalizer.GetLocalizedName(iconName,result.Language));
				// When the icon-backed one-edit rule fires, only the item literally named by the
				// icon survives, never its near neighbours.
				if(iconTitle.Length>=8&&PanelScanner.LevenshteinDistance(title,iconTitle)==1)exact=candidates.Where(item=>item.Name==iconName).ToList();
			}
			// baseType is non-null here because this branch requires unique.
			if(exact.Count==0&&unique&&string.IsNullOrEmpty(iconName)&&title.Length>=10&&baseType.Length>=4)exact=candidates.Where(item=>!string.IsNullOrEmpty(item.BaseType)&&NormalizeTitle(GameNameLocalizer.GetLocalizedName(item.BaseType,result.Language))==baseType&&PanelScanner.LevenshteinDistance(title,NormalizeTitle(GameNameLocalizer.GetLocalizedName(item.Name,result.Language)))==1).ToList();
			if(exact.Count==0){result.State="no_matching_market_name";return null;}
			// The header icon names one item, so it picks among whatever the title already
			// matched; a title/icon disagreement is a retake rather than a guess.
			string hintedFamily=PriceLookup.NormalizeCurrencyOrb(iconName,"Currency");
			if(!string.IsNullOrEmpty(iconName)){
				// && binds tighter than ||, so currency family matching applies only when the icon
				// normalizes to a family.
				exact=exact.Where(item=>item.Name==iconName||hintedFamily!=null&&PriceLookup.NormalizeCurrencyOrb(item.Name,item.Category)==hintedFamily).ToList();
				if(exact.Count==0){result.State="icon_and_title_disagree";return null;}
			}
			// On the unique path the base type line must agree as well.
			if(unique){
				exact=exact.Where(item=>!string.IsNullOrEmpty(item.BaseType)&&NormalizeTitle(GameNameLocalizer.GetLocalizedName(item.BaseType,result.Language))==baseType).ToList();
				if(exact.Count==0){result.State="unique_base_unmatched";return null;}
			}
			// More than one distinct category, name and base triple means the title is shared and
			// no item is picked.
			if(exact.Select(item=>new {item.Category,item.Name,item.BaseType}).Distinct().Count()!=1){result.State="ambiguous_identity";return null;}
			result.Name=exact[0].Name;
			result.BaseType=exact[0].BaseType;
			// A non-unique item is quoted only when its matches share one market key;
			// a unique takes the quote without a variant.
			bool singleMarketKey=exact.Select(item=>item.Key).Distinct().Count()==1;
			// A null Value fails the > 0 test, so unpriced rows drop out; ties go to most
			// listings, then ordinal Id, keeping the pick stable.
			var priced=exact.Where(item=>item.Value>0&&item.Value.HasValue&&(unique?string.IsNullOrEmpty(item.Variant):singleMarketKey)).OrderByDescending(item=>item.Listings ?? 0).ThenBy(item=>item.Id,StringComparer.Ordinal).FirstOrDefault();
			result.State=priced==null?"no_unambiguous_quote":"resolved";
			return priced;
		}
	}
}

/*
 * Turns exalted amounts from a PriceBook into display text and colours. TryConvertToCurrency picks
 * a target orb and divides by its exalted price. FormatPrice uses that for fixed units, but for
 * Adaptive it splits the amount into whole divines, whole chaos and an exalted remainder.
 * FormatCompactPrice shortens the numbers, and VerifyDisplayFormatting throws on the first result
 * that differs from its fixed books.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Drawing;

namespace App.Vision
{
    internal static partial class MarketData
    {
        /// <summary>
        /// Returns the book's cached index whenever one is set, so a stale cache keeps being served
        /// until RebuildItemIndex clears it. Otherwise keys compare ordinally, the first item with
        /// a given key wins over later duplicates, and a null book yields an empty dictionary.
        /// </summary>
        internal static Dictionary<string,MarketItem> BuildItemIndex(PriceBook book) { if (book != null && book.CachedItemIndex != null) return book.CachedItemIndex; var result=new Dictionary<string,MarketItem>(StringComparer.Ordinal); if (book != null) foreach (var item in book.Items) { string key=item.Key; if (!result.ContainsKey(key)) result.Add(key,item); } return result; }
        /// <summary>
        /// The cache must be cleared first, or BuildItemIndex would just hand back the old index.
        /// </summary>
        internal static void RebuildItemIndex(PriceBook book) { book.CachedItemIndex=null; book.CachedItemIndex=BuildItemIndex(book); }

        public static bool TryConvertToCurrency(decimal ex, PriceBook book, string unit, out decimal value, out string curr)
        {
            // Any unit other than Divine or Chaos, Adaptive included, starts as Exalted Orb.
            // Adaptive keeps that when the primary rate is not positive.
            value = 0; curr = unit == "Divine" ? "Divine Orb" : unit == "Chaos" ? "Chaos Orb" : "Exalted Orb";
            if (book == null || ex < 0) return false;
            if (unit == "Adaptive") { decimal p=0,q=0; if (book.PrimaryName != null) book.Prices.TryGetValue(book.PrimaryName, out p); if (book.SecondaryName != null) book.Prices.TryGetValue(book.SecondaryName, out q);
                // With both rates positive, the dearer currency is used only when the amount
                // exceeds its price, and the cheaper one otherwise. With primary 100 and secondary
                // 10, 101 picks the primary but 100 picks the secondary.
                if (p>0 && q>0) curr = ex > Math.Max(p,q) ? (p>=q?book.PrimaryName:book.SecondaryName) : (p>=q?book.SecondaryName:book.PrimaryName);
                else if (p>0) curr=book.PrimaryName; }
            decimal rate;
            // Exalted needs no lookup. A missing or non-positive rate fails with value 0 while
            // curr is still set.
            if (curr == "Exalted Orb") rate = 1; else if (!book.Prices.TryGetValue(curr, out rate) || rate <= 0) return false;
            value = ex / rate; return true;
        }

        /// <summary>
        /// Amounts up to one chaos stay white and amounts from thirty divines up are red. In
        /// between, the green and blue channels fall on a log scale: with chaos 10 and divine 100,
        /// an amount of 300 gives pos = ln 30 / ln 300 ≈ 0.596, so n = 103 and the colour is
        /// (255,103,103).
        /// </summary>
        internal static Color GetPriceColor(decimal amount, PriceBook book) { decimal chaos,div; if (book==null || !book.Prices.TryGetValue("Chaos Orb",out chaos) || chaos<=0 || !book.Prices.TryGetValue("Divine Orb",out div) || div<=0 || amount<=chaos) return Color.White; double c=(double)chaos,t=30*(double)div,x=(double)amount; if (t<=c) return Color.White; if (x>=t) return Color.Red; double pos=Math.Log(x/c)/Math.Log(t/c); int n=(int)Math.Round(255*(1-pos)); return Color.FromArgb(255,n,n); }
        public static string FormatPrice(decimal amount, PriceBook book, string unit)
        {
            decimal value; string curr;
            if (unit != "Adaptive") return TryConvertToCurrency(amount, book, unit, out value, out curr) ? FormatCompactPrice(value) + " " + StashText.CurrencyCode(curr) : "?";
            decimal div,ch; if (book == null || !book.Prices.TryGetValue("Divine Orb",out div) || div<=0 || !book.Prices.TryGetValue("Chaos Orb",out ch) || ch<=0) return "?";
            // Greedy floor split: 123.32 with divine 100 and chaos 10 gives d = 1, r = 23.32, c =
            // 2 and e = 3.32 exalted.
            decimal d=Math.Floor(amount/div), r=amount-d*div, c=Math.Floor(r/ch), e=r-c*ch;
            return d.ToString("0",CultureInfo.InvariantCulture)+" "+StashText.CurrencyCode("Divine Orb")+" + "+c.ToString("0",CultureInfo.InvariantCulture)+" "+StashText.CurrencyCode("Chaos Orb")+" + "+FormatCompactPrice(e)+" "+StashText.CurrencyCode("Exalted Orb");
        }
        public static string FormatCompactPrice(decimal value)
        {
            // Truncates rather than rounds to one decimal: 1374 becomes 13.74, then 13, then 1.3
            // thousand, and 1999 shows as 1.9.
            if (value >= 1000000m) { decimal million = Math.Truncate(value / 100000m) / 10m; return million.ToString("0.#", CultureInfo.InvariantCulture) + StashText.Translate("Million"); }
            if (value >= 1000m) { decimal thousand = Math.Truncate(value / 100m) / 10m; return thousand.ToString("0.#", CultureInfo.InvariantCulture) + StashText.Translate("Thousand"); }
            // Positive values that would round to 0.00 show as "<0.01". Zero and negatives fall
            // through to plain two-place rounding.
            if (value > 0 && value < 0.005m) return "<0.01";
            return Math.Round(value, 2, MidpointRounding.AwayFromZero).ToString("0.##", CultureInfo.InvariantCulture);
        }

        public static void VerifyDisplayFormatting()
        {
            var adaptive = new PriceBook(); adaptive.Prices["Divine Orb"]=100; adaptive.Prices["Chaos Orb"]=10;
            if (FormatPrice(123.32m, adaptive, "Adaptive") != "1 " + StashText.CurrencyCode("Divine Orb") + " + 2 " + StashText.CurrencyCode("Chaos Orb") + " + 3.32 " + StashText.CurrencyCode("Exalted Orb")) throw new Exception("Adaptive total");
            if (FormatCompactPrice(1374) != "1.3" + StashText.Translate("Thousand") || FormatCompactPrice(0.32134m) != "0.32" || FormatCompactPrice(100) != "100" || FormatCompactPrice(999)!="999" || FormatCompactPrice(1000)!="1" + StashText.Translate("Thousand") || FormatCompactPrice(0.001m)!="<0.01")
                throw new Exception("Compact prices");

            var book = new PriceBook { PrimaryName = "Divine Orb", SecondaryName = "Chaos Orb" };
            book.Prices["Divine Orb"] = 100; book.Prices["Chaos Orb"] = 10;
            decimal value; string currency;
            if (!TryConvertToCurrency(200, book, "Divine", out value, out currency) || value != 2 || currency != "Divine Orb") throw new Exception("Divine slot price");
            if (!TryConvertToCurrency(20, book, "Chaos", out value, out currency) || value != 2 || currency != "Chaos Orb") throw new Exception("Chaos slot price");
            if (!TryConvertToCurrency(101, book, "Adaptive", out value, out currency) || currency != "Divine Orb" || !TryConvertToCurrency(100, book, "Adaptive", out value, out currency) || currency != "Chaos Orb") throw new Exception("Adaptive slot price");
            book.Prices.Remove("Chaos Orb"); if (TryConvertToCurrency(1, book, "Chaos", out value, out currency)) throw new Exception("Missing rate");
        }
    }
}

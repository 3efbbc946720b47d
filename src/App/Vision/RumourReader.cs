/*
 * Recognizes Island Rumour captions and turns them into map and reward text. The constructor loads
 * a rumour table, per-language overrides and point templates from JSON files. It indexes every
 * entry under its Russian, English, localized and misread-OCR titles. A screenshot crop is tried
 * first by template matching, then by the letter recognizer, then by Windows OCR on binarized,
 * upscaled copies, and OCR text goes through the same exact-or-near lookup as plain captions.
 * Entries are shared string arrays, and the template and locale tables are keyed by those array
 * references.
 */
using Automation;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace App.Vision
{
    // Локально распознаёт слухи об Острове по скриншоту.
    internal sealed class RumourReader
    {
        /// <summary>
        /// Ink window inside the frame, with right and bottom exclusive: columns 26..243 and rows
        /// 2..26 are scanned.
        /// </summary>
        private const int InkLeft=26, InkRight=244, InkTop=2, InkBottom=27;
        /// <summary>
        /// The pixel buffer holds one byte per pixel, row-major, indexed as y*270+x, where lower
        /// values are darker.
        /// </summary>
        private const int FrameWidth=270, FrameHeight=31;
        private readonly LetterRecognizer lettering;
        /// <summary>
        /// Maps normalized text (Russian title, English title, localized titles and aliases) to one
        /// shared entry array, so several keys point at the same array.
        /// </summary>
        private readonly Dictionary<string, string[]> byRumour=new Dictionary<string, string[]>();
        /// <summary>
        /// A string[] key compares by reference, so lookups here and in localized only succeed with
        /// arrays taken from byRumour.
        /// </summary>
        private readonly Dictionary<string[], List<Point[]>> forms=new Dictionary<string[], List<Point[]>>();
        private readonly Dictionary<string[], Dictionary<string, string[]>> localized=new Dictionary<string[], Dictionary<string, string[]>>();
        private readonly Dictionary<string, Windows.Media.Ocr.OcrEngine> engines=new Dictionary<string, Windows.Media.Ocr.OcrEngine>();
        /// <summary>
        /// Starts with en and ru, and the constructor adds every locale that supplies a non-empty
        /// localized title; only these get OCR engines.
        /// </summary>
        private readonly HashSet<string> languages=new HashSet<string> { "en", "ru" };
        private bool enginesLoaded;

        internal RumourReader(string dir = null) {
            var root=dir ?? System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Expedition");
            var serializer=new JavaScriptSerializer();
            lettering=new LetterRecognizer(System.IO.Path.Combine(root, "atlas-rumour-lettering.json"));
            var data=serializer.Deserialize<string[][]>(System.IO.File.ReadAllText(System.IO.Path.Combine(root, "IslandRumours.json")));
            // Dictionary.Add throws if two titles normalize to an existing key, so every Russian
            // and English title must be unique after normalization.
            foreach(var item in data) { byRumour.Add(NormalizeKey(item[0]), item); byRumour.Add(NormalizeKey(item[2]), item); }
            var locales=serializer.Deserialize<Dictionary<string, Dictionary<string, string[]>>>(System.IO.File.ReadAllText(System.IO.Path.Combine(root, "atlas-rumour-locales.json")));
            foreach(var row in locales) {
                var item=byRumour[NormalizeKey(row.Key)];
                localized.Add(item, row.Value);
                // A localized title becomes an alias, and its language is enabled for OCR only
                // when that title is non-empty.
                foreach(var pair in row.Value) if(!String.IsNullOrEmpty(pair.Value[0])) { languages.Add(pair.Key); Alias(row.Key, pair.Value[0]); }
            }
            var encodedForms=serializer.Deserialize<Dictionary<string, string[]>>(System.IO.File.ReadAllText(System.IO.Path.Combine(root, "atlas-rumour-forms.json")));
            foreach(var row in encodedForms) {
                var all=new List<Point[]>();
                foreach(var form in row.Value) {
                    var bytes=Convert.FromBase64String(form);
                    var points=new Point[bytes.Length/2];
                    // Each base64 form decodes to byte pairs (x, y), so coordinates range 0..255;
                    // a trailing odd byte is dropped by the integer division.
                    for(int i=0;i<points.Length;i++) points[i]=new Point(bytes[2*i], bytes[2*i+1]);
                    all.Add(points);
                }
                forms.Add(byRumour[NormalizeKey(row.Key)], all);
            }
            Alias("Somethin' fishy", "owetbiwflsh9", "sonethiwfishv", "sonetwiwfishb", "somowfishy", "sometwwfishw", "someüiwfishå", "owüiwflswå", "oueüiwfish", "omüiwfishy", "somethiwf14wj", "soneviwfish9", "omeüiwfishy", "souüiwfishy");
            Alias("A good fellow", "a fellow", "a pod fellow");
            Alias("Nothin' to drink", "nodviw to driwk", "notüw to driwk");
            Alias("Wild roaming free", "wild roamiwq fre", "wilå roarwim free");
            Alias("Холодна как лёд", "ХтоЭна как лёЭ", "ХапаЭна как лёд");
            Alias("Славный малый", "Сланый жалыЙ");
            Alias("Дикие бродят на воле", "Дикас бродяж на Кале", "икис бродяж на Коле");
            Alias("Хотя бы сухо", "Хожя 5ы сухо", "Хоже 5ы сухо");
            Alias("Stardrinker", "StarÅriwker");
            Alias("Warm but risky", "waru but riso");
            Alias("It's dry at least", "it's at least");
            Alias("End of the circle", "end of circle");
        }
        private void Alias(string title, params string[] aliases) {
            var item=byRumour[NormalizeKey(title)];
            // Re-adding an alias for the same entry is ignored, but an alias already bound to a
            // different entry throws InvalidDataException.
            foreach(var alias in aliases) { var key=NormalizeKey(alias); string[] existing; if(!byRumour.TryGetValue(key, out existing)) byRumour.Add(key, item); else if(existing!=item) throw new System.IO.InvalidDataException("Ambiguous Island Rumour: "+alias); }
        }
        /// <summary>
        /// Null becomes empty, and FormD splits accented letters into base letter plus combining
        /// mark before PanelScanner.NormalizeText runs.
        /// </summary>
        internal static string NormalizeKey(string text) { return PanelScanner.NormalizeText((text??string.Empty).Normalize(NormalizationForm.FormD)); }

        internal string ReadRumour(byte[] pixels, string language)
        {
            var exact=Match(pixels);
            return exact==null ? null : Display(exact, language);
        }
        private string[] Match(byte[] pixels) {
            // Counts dark pixels (below 85) in the ink window; this count is the ink term of the
            // score below.
            int ink=0; for(int y=InkTop;y<InkBottom;y++) for(int x=InkLeft;x<InkRight;x++) if(pixels[y*FrameWidth+x]<85) ink++;
            // Fewer than 90 dark pixels is treated as no caption, and template matching is not
            // tried.
            if(ink<90) return null;
            double best=0, second=0; string[] found=null;
            foreach(var row in forms) {
                double score=0;
                // Each form is tried at 25 offsets, shifted up to 2 pixels each way, and the best
                // offset of any form gives the rumour's score.
                foreach(var form in row.Value) for(int dy=-2;dy<=2;dy++) for(int dx=-2;dx<=2;dx++) {
                    int hit=0; foreach(var point in form) { int x=point.X+dx, y=point.Y+dy; if(x>=InkLeft && x<InkRight && y>=InkTop && y<InkBottom && pixels[y*FrameWidth+x]<85) hit++; }
                    // Dice overlap: with 200 ink pixels, a 180-point form and 160 hits, the score
                    // is 320/380 ≈ 0.84. Shifted points outside the window never count.
                    score=Math.Max(score, 2.0*hit/(ink+form.Length));
                }
                // An equal score falls into the else branch and becomes second, so a tie leaves a
                // margin of zero and is rejected.
                if(score>best) { second=best; best=score; found=row.Key; } else second=Math.Max(second, score);
            }
            // Needs both a strong match and a clear lead: best 0.84 with second 0.70 is rejected
            // (0.14 < 0.16), while best 0.84 with second 0.60 is accepted.
            return best>=.76 && best-second>=.16 ? found : null;
        }

        internal async System.Threading.Tasks.Task<string> RecognizeAsync(byte[] pixels, string language)
        {
            // Нормализация оставляет только тёмные клетки скриншота, чтобы Windows OCR получил
            // чёрный текст на белом фоне, а не исходные цветные пиксели за буквами.
            int ink=0; for(int y=InkTop;y<InkBottom;y++) for(int x=InkLeft;x<InkRight;x++) if(pixels[y*FrameWidth+x]<80) ink++;
            // The looser threshold (80) and smaller minimum (45) let faint captions reach the
            // recognizer and OCR even when Match declines them at 90 pixels.
            if(ink<45) return null;
            var exact=Match(pixels);
            // The result is always the English title (index 2); language only affects which OCR
            // engine is tried first.
            if(exact!=null) return exact[2];
            var raster=lettering.Recognize(pixels);
            // The letter recognizer's text is used as a byRumour key directly, so it must be a
            // known normalized title or alias.
            if(raster!=null) return byRumour[NormalizeKey(raster)][2];
            if(!enginesLoaded) {
                foreach(var tag in Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages) {
                    // Only the primary subtag is kept, so "en-US" and "en-GB" both map to "en",
                    // and the first one that yields an engine wins.
                    var code=tag.LanguageTag.Split('-')[0];
                    if(languages.Contains(code) && !engines.ContainsKey(code)) {
                        var engine=Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(tag);
                        if(engine!=null) engines.Add(code, engine);
                    }
                }
                // Set after the scan so the installed OCR languages are enumerated once per
                // instance.
                enginesLoaded=true;
            }
            // Binarization thresholds are tried in this order: 86 first, then a darker-inclusive
            // 108, then a stricter 68.
            foreach(int threshold in new[] { 86, 108, 68 }) {
                using(var gray=new Bitmap(FrameWidth, FrameHeight, PixelFormat.Format32bppArgb))
                using(var bitmap=new Bitmap(580, 94, PixelFormat.Format32bppArgb)) {
                    using(var g=Graphics.FromImage(gray)) g.Clear(Color.White);
                    for(int y=InkTop;y<InkBottom;y++) for(int x=InkLeft;x<InkRight;x++) if(pixels[y*FrameWidth+x]<threshold) gray.SetPixel(x,y,Color.Black);
                    using(var g=Graphics.FromImage(bitmap)) {
                    g.Clear(Color.White); g.InterpolationMode=InterpolationMode.HighQualityBicubic;
                    // Draws the 270x31 frame at 2x (540x62) onto a 580x94 white canvas with a 20
                    // px side and 16 px top margin.
                    g.DrawImage(gray, new Rectangle(20, 16, 540, 62), new Rectangle(Point.Empty, gray.Size), GraphicsUnit.Pixel);
                    }
                    // С несколькими OCR-языками нельзя останавливаться на первом движке:
                    // латинскую буву в надписи может уверенно прочитать английский recognizer.
                    foreach(var row in engines.OrderBy(p => p.Key==language ? 0 : (p.Key=="en" ? 1 : 2))) {
                        var result=await PanelScanner.RecognizeAsync(bitmap, row.Value).ConfigureAwait(false);
                        // OCR output goes through the text matcher, so it accepts exact keys,
                        // aliases or near misses.
                        var match=this.Match(result.Text);
                        if(match!=null) return match[2];
                    }
                }
            }
            return null;
        }
        internal string TranslateRumour(string text, string language) { var exact=Match(text); return exact==null ? null : Display(exact, language); }
        private string[] Match(string text) {
            var key=NormalizeKey(text); string[] result;
            if(byRumour.TryGetValue(key, out result)) return result;
            // Keys shorter than 6 characters only match exactly.
            if(key.Length<6) return null;
            // Узкая дельта 1 устойчива к OCR-потере части буквы.
            // Для длинных подписей допускается 2 пропавшие буквы.
            var near=byRumour.Where(p => PanelScanner.LevenshteinDistance(key, p.Key)<=(key.Length>=12 ? 2 : 1)).Select(p => p.Value).Distinct().Take(2).ToArray();
            // Distinct compares entry arrays, so several keys of the same rumour count once; two
            // different rumours within range make the result ambiguous and give null.
            return near.Length==1 ? near[0] : null;
        }
        private string Display(string[] rumour, string language)
        {
            // Produces "Map — Reward · Tier", "Map — Reward" without a tier, or just the map when
            // the entry has no reward.
            var row=GetRumourInfo(rumour, language, true);
            // Основной вывод: карта + награда.
            return String.IsNullOrEmpty(row.Reward) ? row.Map : row.Map+" — "+row.Reward+(String.IsNullOrEmpty(row.Tier)?"":" · "+row.Tier);
        }
        internal RumourEntry GetRumourInfo(string rumour, string language, bool current)
        {
            // Unknown text makes the dictionary indexer throw KeyNotFoundException rather than
            // return null.
            return GetRumourInfo(byRumour[NormalizeKey(rumour)], language, current);
        }
        private RumourEntry GetRumourInfo(string[] rumour, string language, bool current)
        {
            // Entry layout: 0 and 1 are the Russian rumour and map, 2 and 3 the English ones, 4
            // and 5 the Russian and English reward, and 6 the tier. Reward and tier exist only
            // when there are at least 7 fields, and any language other than ru starts from
            // English.
            var result=new RumourEntry { Rumour=rumour[language=="ru" ? 0 : 2], Map=rumour[language=="ru" ? 1 : 3], Reward=rumour.Length>=7 ? rumour[language=="ru" ? 4 : 5] : null, Tier=rumour.Length>=7 ? rumour[6] : null, Current=current };
            Dictionary<string, string[]> overrides;
            // A locale override always replaces the map, replaces the title only if non-empty and
            // the reward only if given; tier is never overridden.
            if(localized.TryGetValue(rumour, out overrides) && overrides.TryGetValue(language, out var translation)) { if(!String.IsNullOrEmpty(translation[0])) result.Rumour=translation[0]; result.Map=translation[1]; if(translation.Length>2) result.Reward=translation[2]; }
            return result;
        }
        /// <summary>
        /// Caption prefixes are compared after the same normalization as the keys.
        /// </summary>
        private static readonly string[] Headings = new[] { "Island Rumours", "Island Rumors", "Слухи об острове", "Gerüchte von der Insel", "Rumores sobre la isla", "Rumeurs de l’île", "Чутки про острів" };
        internal string[] ReadRumours(IEnumerable<string> captions, string language)
        {
            // Сначала отделяем заголовок, затем строка обязана дать существующий слух.
            bool heading=false; var result=new List<string>();
            foreach(var raw in captions) {
                string text=NormalizeKey(raw);
                // Once a heading is seen, the flag stays set for every later caption; captions
                // before it are ignored. The heading is stripped so text on the same line can
                // still match.
                foreach(var title in Headings.Select(NormalizeKey)) if(text.StartsWith(title, StringComparison.Ordinal)) { heading=true; text=text.Substring(title.Length); break; }
                var rumour=heading ? TranslateRumour(text, language) : null;
                if(rumour!=null) result.Add(rumour);
            }
            // Deduplicates by displayed string, so two captions resolving to the same rumour yield
            // one line.
            return result.Distinct().ToArray();
        }
    }

    /// <summary>
    /// Plain data holder pairing a screen rectangle with a category label.
    /// </summary>
    internal sealed class RumourRegion
    {
        public Rectangle Bounds;
        public string Category;
    }
}

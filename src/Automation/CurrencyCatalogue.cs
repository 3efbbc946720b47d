using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using App.Vision;

namespace Automation {
	/// <summary>
	/// Currency artwork: local PNGs in CurrencyIcons beside the program, and the 24x24 catalogue
	/// templates of CatalogIconModels.json for everything without a local file.
	/// </summary>
	internal static class CurrencyCatalogue {
		private static readonly Lazy<List<IconMatcher.IconModel>> Models = new Lazy<List<IconMatcher.IconModel>>(() => IconMatcher.LoadModels(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CatalogIconModels.json")));
		internal static IEnumerable<IconMatcher.IconModel> CatalogueModels { get { return Models.Value; } }
		/// <summary>
		/// "Chaos Orb" is CurrencyIcons/chaos.png, "Orb of Annulment" annulment.png, "Mirror of Kalandra" mirror-of-kalandra.png.
		/// </summary>
		internal static string GetLocalFile(string name) {
			string key = Regex.Replace(name.ToLowerInvariant().Replace("'", "").Replace("orb of ", "").Replace(" orb", ""), "[^a-z0-9]+", "-").Trim('-');
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CurrencyIcons", key + ".png");
			return key.Length > 0 && File.Exists(path) ? path : null;
		}
		internal static Bitmap LoadLocalIcon(string name) {
			string path = GetLocalFile(name);
			return path == null ? null : new Bitmap(path);
		}
		/// <summary>
		/// A new bitmap on every call, owned by the caller. Without a local file the catalogue
		/// template of the name (or of a tier of it) is drawn, its mask as transparency.
		/// </summary>
		internal static Bitmap GetIcon(string name) {
			Bitmap local = LoadLocalIcon(name);
			if (local != null) return local;
			IconMatcher.IconModel model = CatalogueModels.FirstOrDefault(item => string.Equals(item.name, name, StringComparison.OrdinalIgnoreCase))
				?? CatalogueModels.FirstOrDefault(item => string.Equals(CurrencyCatalog.StripTier(item.name), name, StringComparison.OrdinalIgnoreCase));
			if (model == null) return null;
			byte[] rgb = Convert.FromBase64String(model.square);
			var icon = new Bitmap(24, 24, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			for (int i = 0; i < 24 * 24; i++)
				icon.SetPixel(i % 24, i / 24, Color.FromArgb(model.squareMask[i] == '1' ? 255 : 0, rgb[i * 3], rgb[i * 3 + 1], rgb[i * 3 + 2]));
			return icon;
		}
	}
}

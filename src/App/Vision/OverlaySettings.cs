/*
 * Reads the game client's INI configuration from the user's Personal folder into a language code
 * and a popup scale. Defaults ("en" and 1) stand when the file is missing, unreadable or lacks
 * valid entries. ItemSnapshot is a plain field holder with no behaviour of its own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace App.Vision {
	/// <summary>Client language and popup scale read from the local game client configuration.</summary>
	sealed class OverlaySettings {
		internal static string NormalizeLanguageTag(string value) {
			// Keeps only the primary subtag, so " en_US " becomes "en". Null or blank input gives
			// an empty string, which ParseIni treats as no value.
			return (value ?? "").Trim().Replace('_', '-').Split('-')[0].ToLowerInvariant();
		}
		/// <summary>
		/// Expects an already normalized two-letter code; any code not listed gives null.
		/// </summary>
		internal static string ToCultureName(string lang) {
			switch (lang) {
				case "en": return "en-US";
				case "ru": return "ru-RU";
				case "de": return "de-DE";
				case "fr": return "fr-FR";
				case "es": return "es-ES";
				default: return null;
			}
		}
		internal string Language = "en";
		internal double PopupScale = 1;
		internal static OverlaySettings ParseIni(IEnumerable<string> lines) {
			var settings = new OverlaySettings();
			var section = "";
			foreach (var raw in lines) {
				var line = raw.Trim();
				// Section names are stored uppercased with their brackets, so "[ui]" matches
				// "[UI]". Keys are lowercased, but values keep their case.
				if (line.StartsWith("[") && line.EndsWith("]")) { section = line.ToUpperInvariant(); continue; }
				var separator = line.IndexOf('=');
				if (separator < 0) continue;
				var key = line.Substring(0, separator).Trim().ToLowerInvariant();
				var value = line.Substring(separator + 1).Trim();
				if (section == "[LANGUAGE]" && key == "language") { var lang = NormalizeLanguageTag(value); if (lang.Length > 0) settings.Language = lang; }
				// The scale must parse with the invariant culture ("1,2" fails) and lie within
				// 0.5–2.5, or the default of 1 stays. A later valid line overrides an earlier one.
				if (section == "[UI]" && key == "popup_size_scale" && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale) && scale >= .5 && scale <= 2.5) settings.PopupScale = scale;
			}
			return settings;
		}
		internal static OverlaySettings LoadUserSettings() {
			var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "My Games", "Path of Exile 2", "poe2_production_Config.ini");
			// Only IO and access errors fall back to defaults; any other exception propagates to
			// the caller.
			try { return File.Exists(path) ? ParseIni(File.ReadLines(path)) : new OverlaySettings(); }
			catch (IOException) { return new OverlaySettings(); }
			catch (UnauthorizedAccessException) { return new OverlaySettings(); }
		}
	}

	sealed class ItemSnapshot {
		public string Language;
		public string State;
		public string Name;
		public string IconName;
		public string BaseType;
		public string QuoteKey;
		public string League;
		public DateTime CapturedUtc;
		public DateTime? PriceLoadedUtc;
		public Rectangle Header;
		public Rectangle Cell;
		public string[] Lines = new string[0];
		public long? Quantity;
		public decimal? UnitPriceExalted;
	}
}

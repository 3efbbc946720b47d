/*
 * Decides which catalogue icons and slot names count as supported crafting items, and converts
 * between a tiered family and its variants "Greater X", "Perfect X" and "X [tier unknown]".
 * Supported names are gathered lazily from CurrencyCatalogue models and SlotMap slots through
 * IsSupported, de-duplicated ignoring case and sorted. IsKnown and the search helpers read them,
 * and FindName matches input against search names or their Describe text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Vision;

namespace Automation {
	internal static class CurrencyCatalog {
		internal static IEnumerable<string> Families { get { return CurrencyFamilies; } }
		internal static bool IsOmen(string name) { return name.StartsWith("Omen of ", StringComparison.OrdinalIgnoreCase); }
		/// <summary>
		/// Every Currency-category model passes whether or not IsSupported accepts it; models in
		/// other categories must pass IsSupported. Results carry the family name, so a Greater
		/// Chaos Orb icon comes back as Chaos Orb.
		/// </summary>
		internal static IEnumerable<IconMatcher.IconModel> CatalogueEntries() { return from model in CurrencyCatalogue.CatalogueModels where model.category == "Currency" || IsSupported(model.name, model.category) select WithBaseName(model); }
		private static IconMatcher.IconModel WithBaseName(IconMatcher.IconModel model) {
			IconMatcher.IconModel copy = model.CopyWithMasks(model);
			copy.name = StripTier(copy.name);
			return copy;
		}
		private static readonly HashSet<string> CurrencyFamilies = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
			"Exalted Orb", "Chaos Orb", "Divine Orb", "Regal Orb", "Orb of Annulment", "Orb of Transmutation",
			"Orb of Augmentation", "Orb of Alchemy", "Vaal Orb", "Artificer's Orb", "Armourer's Scrap", "Blacksmith's Whetstone",
			"Glassblower's Bauble", "Hinekora's Lock", "Mirror of Kalandra", "Fracturing Orb", "Orb of Chance",
			"Lesser Jeweller's Orb", "Greater Jeweller's Orb", "Perfect Jeweller's Orb", "Arcanist's Etcher",
			"Gemcutter's Prism", "Ancient Infuser", "Architect's Orb", "Core Destabiliser", "Crystallised Corruption",
			"Orb of Extraction", "Kamasa's Orb of Sacrifice", "Kopec's Orb of Sacrifice", "Yaomac's Orb of Sacrifice",
			"Yugul's Orb of Sacrifice", "Vaal Arcanist's Infuser", "Vaal Armourer's Infuser", "Vaal Blacksmith's Infuser",
			"Vaal Catalysing Infuser", "Vaal Cultivation Orb", "Vaal Siphoner"
		};
		/// <summary>Bases that also come in Greater and Perfect variants.</summary>
		private static readonly HashSet<string> Tiered = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
			"Exalted Orb", "Chaos Orb", "Regal Orb", "Orb of Transmutation", "Orb of Augmentation"
		};
		private const string UnidentifiedTier = " [tier unknown]";
		private static readonly Lazy<string[]> CatalogNames = new Lazy<string[]>(() => (from model in CurrencyCatalogue.CatalogueModels where IsSupported(model.name, model.category) select model.name).Concat(from slot in SlotMap.LoadSlots() where IsSupported(slot.Name, slot.category) select slot.Name).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray());
		private static readonly Lazy<HashSet<string>> SupportedNames = new Lazy<HashSet<string>>(() => new HashSet<string>(CatalogNames.Value, StringComparer.OrdinalIgnoreCase));

		/// <summary>
		/// Categories are compared case-sensitively. Currency matches by family, so Perfect Chaos
		/// Orb passes as Chaos Orb; Verisium accepts all but names containing "'s Crest ", and
		/// unknown categories fail.
		/// </summary>
		private static bool IsSupported(string name, string category) {
			switch (category) {
				case "Currency":
					return CurrencyFamilies.Contains(StripTier(name));
				case "Essences":
				case "Abyss":
				case "Runes":
				case "SoulCores":
					return true;
				case "Ritual":
					return IsOmen(name);
				case "Breach":
					return name.EndsWith(" Catalyst", StringComparison.OrdinalIgnoreCase);
				case "Delirium":
					return name.IndexOf("Liquid ", StringComparison.OrdinalIgnoreCase) >= 0;
				case "Expedition":
					return name.IndexOf(" Flux", StringComparison.OrdinalIgnoreCase) >= 0;
				case "Verisium":
					return name.IndexOf("'s Crest ", StringComparison.OrdinalIgnoreCase) < 0;
				default:
					return false;
			}
		}
		internal static bool IsTiered(string name) { return Tiered.Contains(name); }
		/// <summary>
		/// Non-tiered names come back unchanged. For Chaos Orb, state 2 gives Greater Chaos Orb, 3
		/// gives Perfect Chaos Orb, and 0 or any unlisted state gives Chaos Orb [tier unknown].
		/// </summary>
		internal static string ApplyTier(string name, int state = 0) {
			if (!IsTiered(name)) return name;
			switch (state) {
				case 1: return name;
				case 2: return "Greater " + name;
				case 3: return "Perfect " + name;
				default: return name + UnidentifiedTier;
			}
		}
		internal static bool HasUnidentifiedTier(string name) { return name.EndsWith(UnidentifiedTier, StringComparison.OrdinalIgnoreCase); }
		/// <summary>
		///     Strips the tier from a catalogue entry's name, returning the underlying tiered family when it names one
		///     and the name itself otherwise.
		/// </summary>
		internal static string StripTier(string name) {
			// The unknown-tier suffix is removed even from non-tiered names, but a prefix is
			// removed only before a tiered family, so Greater Exalted Orb gives Exalted Orb while
			// Greater Jeweller's Orb stays whole.
			if (HasUnidentifiedTier(name))
				return name.Substring(0, name.Length - UnidentifiedTier.Length);
			foreach (string prefix in new[] {"Greater ", "Perfect "})
				if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && IsTiered(name.Substring(prefix.Length)))
					return name.Substring(prefix.Length);
			return name;
		}
		/// <summary>
		/// Tier variants match through their family without a catalogue entry; other names need a
		/// case-insensitive match in the supported list, which is built on first use.
		/// </summary>
		internal static bool IsKnown(string name) { return name != null && (CurrencyFamilies.Contains(StripTier(name)) || SupportedNames.Value.Contains(name)); }
		/// <summary>
		///     Currency families, their tiered variants, the catalogue names and the currencies already present in
		///     `snapshot`.
		/// </summary>
		internal static IEnumerable<string> GetSearchNames(LedgerSnapshot snapshot) { return Families.Concat(from family in Tiered from variant in new[] { "Greater " + family, "Perfect " + family } select variant).Concat(CatalogNames.Value).Concat(snapshot.Currencies).Distinct(StringComparer.OrdinalIgnoreCase); }
		/// <summary>
		/// Unknown-tier names show the family's display name plus a localised note in parentheses.
		/// </summary>
		internal static string Describe(string name) { if (!HasUnidentifiedTier(name)) return StashText.CurrencyDisplayName(name); return StashText.CurrencyDisplayName(StripTier(name)) + " (" + Localizer.Translate("уровень неизвестен") + ")"; }
		/// <summary>
		/// Greater Regal Orb gives " II", Perfect Regal Orb gives " III", an unknown tier gives "
		/// ?", and names StripTier leaves alone, such as Greater Jeweller's Orb, give nothing.
		/// </summary>
		internal static string GetTierSuffix(string name) { if (HasUnidentifiedTier(name)) return " ?"; if (StripTier(name) == name) return ""; return name.StartsWith("Greater ", StringComparison.OrdinalIgnoreCase) ? " II" : " III"; }
		/// <summary>
		/// Returns the first search name equal to input, by name or by Describe text and ignoring
		/// case; families are searched first, and unmatched input is returned as given.
		/// </summary>
		internal static string FindName(LedgerSnapshot snapshot, string input) { return GetSearchNames(snapshot).FirstOrDefault(name => string.Equals(name, input, StringComparison.OrdinalIgnoreCase) || string.Equals(Describe(name), input, StringComparison.OrdinalIgnoreCase)) ?? input; }
	}
}

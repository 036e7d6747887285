using System.Collections.Generic;

namespace Renrelia.Hostpanel.Plugins.Mollie.Domain;

/// <summary>
/// The Mollie component locales the plugin will hand to Mollie's components.
/// </summary>
/// <remarks>
/// It is a fixed list of the languages mapped to a component locale; a
/// language not in it resolves to nothing rather than to a default.
/// </remarks>
internal static class MollieLocales
{
	/// <summary>
	/// Keys match case-insensitively, so "DE" resolves, and both "nb" and "no" map to nb_NO. Only
	/// bare language codes are listed, so a tagged code like "en-GB" resolves to null.
	/// </summary>
	private static readonly Dictionary<string, string> ByLanguage = new(StringComparer.OrdinalIgnoreCase)
	{
		["ca"] = "ca_ES",
		["da"] = "da_DK",
		["de"] = "de_DE",
		["en"] = "en_US",
		["es"] = "es_ES",
		["fi"] = "fi_FI",
		["fr"] = "fr_FR",
		["hu"] = "hu_HU",
		["is"] = "is_IS",
		["it"] = "it_IT",
		["lt"] = "lt_LT",
		["lv"] = "lv_LV",
		["nb"] = "nb_NO",
		["nl"] = "nl_NL",
		["no"] = "nb_NO",
		["pl"] = "pl_PL",
		["pt"] = "pt_PT",
		["sv"] = "sv_SE",
	};

	/// <summary>
	/// Resolves a host language code to a Mollie component locale.
	/// </summary>
	/// <param name="language">The ISO language code the host reports.</param>
	/// <returns>
	/// The component locale in <c>xx_XX</c> form, or <see langword="null"/> when
	/// the language is not in the table, which the caller must treat as
	/// "apply nothing" rather than "apply the default".
	/// </returns>
	public static string? Resolve(string? language)
	{
		// Null is screened first because Dictionary.TryGetValue throws on a null key.
		return language is not null && ByLanguage.TryGetValue(language, out string? locale) ? locale : null;
	}
}

using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace Norlelio.Core.L10n;

/// <summary>
/// The chooseable languages and their catalogues, looked up by the message's own key. A missing string shows the Russian string
/// and a missing language Russian itself, so an unfinished translation is milder than a blank.
/// </summary>
/// <remarks>
/// The language is chosen in the interface; with no choice, a supported system language is taken, and an unsupported or absent
/// one means Russian. Each language's catalogues are compiled into this assembly as resources and read once.
/// </remarks>
public static class Localization
{
	/// <summary>The catalogues, in the order the chooser shows them.</summary>
	/// <remarks>
	/// The codes are BCP 47, which <see cref="CultureInfo"/> already knows.
	/// </remarks>
	public static readonly IReadOnlyList<string> Languages = [Default, "en", "es", "pt-BR", "tr", "zh-Hans"];

	/// <summary>The language used with no preference and when the preferred one has no catalogue.</summary>
	public const string Default = "ru";

	/// <summary>Raised when a choice changes the current language.</summary>
	public static event Action? Changed;

	/// <summary>The chosen language, or <see langword="null"/> when none was chosen.</summary>
	public static string? Preference
		=> _preference;

	/// <summary>The culture of the current language, used to format numbers in its sentences.</summary>
	public static CultureInfo Culture
		=> _culture;

	/// <summary>The chosen language, defaulting to <see cref="Default"/>.</summary>
	public static string Current
		=> _current;

	/// <summary>Takes the preference from <paramref name="store"/> and resolves the current language from it.</summary>
	public static void Use(ILanguageStore store)
	{
		ArgumentNullException.ThrowIfNull(store);
		_store = store;
		// A stored code outside Languages is kept here, so Preference reports it, but Resolve
		// treats it as no choice.
		_preference = store.Preference;
		Resolve();
	}

	/// <summary>
	/// Chooses <paramref name="language"/>, or the system's language for <see langword="null"/>, and keeps the choice in the store.
	/// A language without a catalogue is ignored.
	/// </summary>
	public static void Choose(string? language)
	{
		if (language is not null && !Languages.Contains(language))
		{
			// An unknown code changes nothing, not even the store; null means follow the system.
			return;
		}

		_preference = language;
		if (_store is not null)
		{
			// Stored before resolving, so the choice is kept even when the language shown stays
			// the same.
			_store.Preference = language;
		}

		string previous = _current;
		Resolve();
		if (_current != previous)
		{
			// Raised only when the shown language changes: clearing the choice while the system
			// language is already shown raises nothing.
			Changed?.Invoke();
		}
	}

	/// <summary>The text for <paramref name="key"/> in the current language, else in Russian, else the key itself.</summary>
	public static string Text(string key)
	{
		// An empty key gives empty text rather than itself.
		if (string.IsNullOrEmpty(key))
		{
			return string.Empty;
		}

		if (CatalogOf(_current).Strings.TryGetValue(key, out string? text))
		{
			return text;
		}

		// The fallback is per key, so a catalogue missing one entry still shows the rest in its
		// own language.
		if (_current != Default && CatalogOf(Default).Strings.TryGetValue(key, out string? fallback))
		{
			return fallback;
		}

		return key;
	}

	/// <summary>The plural forms of <paramref name="key"/> in the current language, else in Russian, else <see langword="null"/>.</summary>
	public static IReadOnlyDictionary<string, string>? PluralForms(string key)
	{
		if (CatalogOf(_current).Plurals.TryGetValue(key, out Dictionary<string, string>? forms))
		{
			return forms;
		}

		if (_current != Default && CatalogOf(Default).Plurals.TryGetValue(key, out Dictionary<string, string>? fallback))
		{
			return fallback;
		}

		return null;
	}

	/// <summary>Sets <see cref="Current"/> and <see cref="Culture"/> from the preference, else the system, else <see cref="Default"/>.</summary>
	private static void Resolve()
	{
		string? preference = _preference;
		_current = preference is null || !Languages.Contains(preference) ? FromSystem() ?? Default : preference;
		// Every code in Languages must be a culture .NET knows, or this throws
		// CultureNotFoundException.
		_culture = CultureInfo.GetCultureInfo(_current);
	}

	/// <summary>
	/// The language matching the operating system's own preferred language, or <see langword="null"/> when none of
	/// <see cref="Languages"/> is one of them.
	/// </summary>
	/// <remarks>
	/// An exact match wins over a match of the language portion alone, so <c>zh-Hans</c> is matched as itself before being
	/// matched as <c>zh</c>.
	/// </remarks>
	private static string? FromSystem()
	{
		// A region subtag ("ru-RU") is picked off; a language this build does not carry ("fr-FR") is nothing to match and the
		// scan moves on.
		foreach (string tag in _store?.SystemLanguages ?? Array.Empty<string>())
		{
			if (string.IsNullOrWhiteSpace(tag))
			{
				continue;
			}

			// A language tag is caseless (BCP 47), so the match is too.
			foreach (string code in Languages)
			{
				if (string.Equals(tag, code, StringComparison.OrdinalIgnoreCase))
				{
					return code;
				}
			}

			// en-US has primary en and matches en. pt-PT matches pt-BR and zh-Hant matches
			// zh-Hans, the only codes with those primaries.
			string primary = tag.Split('-')[0];
			foreach (string code in Languages)
			{
				if (string.Equals(primary, code.Split('-')[0], StringComparison.OrdinalIgnoreCase))
				{
					return code;
				}
			}
		}

		return null;
	}

	/// <summary>
	/// The catalogue for <paramref name="language"/>, loaded on first use.
	/// </summary>
	/// <param name="language">The language code.</param>
	private static Catalog CatalogOf(string language)
	{
		using Lock.Scope _ = Gate.EnterScope();

		// Loading runs under the lock, so a language is loaded once even when threads ask
		// together, and other lookups wait meanwhile.
		if (Loaded.TryGetValue(language, out Catalog? catalog))
		{
			return catalog;
		}

		catalog = Catalog.Load(language);
		// A language with no resources is cached as an empty catalogue and not looked for again.
		Loaded[language] = catalog;
		return catalog;
	}

	private static readonly Dictionary<string, Catalog> Loaded = new(StringComparer.Ordinal);
	private static readonly Lock Gate = new();

	private static ILanguageStore? _store;
	private static string? _preference;
	private static string _current = Default;
	/// <summary>
	/// Until Use is called, Russian is shown whatever the system language.
	/// </summary>
	private static CultureInfo _culture = CultureInfo.GetCultureInfo(Default);

	/// <summary>One language's strings: its interchange catalogues, read once.</summary>
	private sealed record Catalog
	{
		private static readonly Assembly Own = typeof(Catalog).Assembly;
		public Catalog(Dictionary<string, string> strings, Dictionary<string, Dictionary<string, string>> plurals)
		{
			this.Strings = strings;
			this.Plurals = plurals;
		}

		/// <summary>The strings of <paramref name="language"/>, the payment strings winning over the general ones under the same key.</summary>
		public static Catalog Load(string language)
		{
			// A resource missing under exactly this name reads as empty, giving no strings rather
			// than an error.
			Dictionary<string, string> strings = StringsFile.ParseStrings(Read("Norlelio.Core.L10n." + language + ".strings"));
			foreach ((string key, string value) in StringsFile.ParseStrings(Read("Norlelio.Core.L10n.payments." + language + ".strings")))
			{
				strings[key] = value;
			}

			// Plural forms come only from the general stringsdict; there is no payments one.
			return new Catalog(strings, StringsFile.ParsePlurals(Read("Norlelio.Core.L10n." + language + ".stringsdict")));
		}

		/// <summary>An embedded resource's text, or empty when there is no such resource.</summary>
		private static string Read(string resource)
		{
			using Stream? stream = Own.GetManifestResourceStream(resource);
			// StreamReader honours a byte-order mark and otherwise reads UTF-8.
			return stream is null ? string.Empty : new StreamReader(stream).ReadToEnd();
		}

		/// <summary>The language's strings by key.</summary>
		public Dictionary<string, string> Strings { get; init; }

		/// <summary>
		/// The plural-rule entries: entry name to its forms by count category (<c>one</c> / <c>few</c> / <c>many</c> /
		/// <c>other</c> - whichever the language has).
		/// </summary>
		public Dictionary<string, Dictionary<string, string>> Plurals { get; init; }
	}
}

namespace Norlelio.Core.L10n;

/// <summary>Every language this program shows, named in itself.</summary>
public static class LanguageNames
{
	/// <summary>The chosen language's own name.</summary>
	public static string Current
		=> Of(Localization.Current);

	/// <summary>The name of <paramref name="code"/> written in that language.</summary>
	/// <remarks>
	/// A language's own name is how a chooser shows every choice at once. An unknown code is returned as itself.
	/// </remarks>
	public static string Of(string code)
		=> code switch
		{
			"ru" => "Русский",
			"en" => "English",
			"zh-Hans" => "简体中文",
			"es" => "Español",
			"pt-BR" => "Português (Brasil)",
			"tr" => "Türkçe",
			_ => code,
		};
}

using static Norlelio.Core.L10n.Localization;

namespace Norlelio.Core.L10n;

/// <summary>The short names the rest of the program uses in place of <see cref="System.String.Format(IFormatProvider,string,object?[])"/>.</summary>
public static class L
{
	/// <summary>The text for <paramref name="key"/>; an unknown key is returned as itself, which is how a missed entry shows its key on screen.</summary>
	public static string Get(string key)
		=> Text(key);

	/// <summary>The text for <paramref name="key"/>, with <c>%1$@</c>-style placeholders substituted from <paramref name="args"/>.</summary>
	public static string Format(string key, params object[] args)
		=> Printf.Format(Text(key), Culture, args);

	/// <summary>
	/// The chosen language's form of <paramref name="key"/> for <paramref name="count"/>, with <paramref name="count"/> substituted
	/// for the placeholder the form uses - before <paramref name="extra"/>, when there is any.
	/// </summary>
	/// <remarks>
	/// <para>
	/// <c>Plural("PaymentRemainingDays", days)</c> picks the form the chosen language, not the operating system's region, uses
	/// for the count.
	/// </para>
	/// <para>
	/// A key with no plural entry is formatted as <see cref="Format"/> formats it.
	/// </para>
	/// </remarks>
	public static string Plural(string key, long count, params object[] extra)
	{
		string? form = Form(key, count);
		// The count is always argument 1, so a form writes %1$@ or a first plain %d for it, and
		// extras start at %2$@.
		return form is null ? Format(key, [count, .. extra]) : Printf.Format(form, Culture, [count, .. extra]);
	}

	/// <summary>The form of <paramref name="key"/> the chosen language uses for a count of <paramref name="count"/>, or <see langword="null"/> when the key has none.</summary>
	private static string? Form(string key, long count)
	{
		IReadOnlyDictionary<string, string>? plural = PluralForms(key);
		if (plural is null)
		{
			return null;
		}

		string category = Plurals.Category(Current, count);
		// A category the entry lacks falls back to other. With neither, the plain string for key
		// is formatted instead.
		return plural.TryGetValue(category, out string? form) || plural.TryGetValue(Plurals.Other, out form) ? form : null;
	}
}

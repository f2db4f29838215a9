namespace Norlelio.Core.L10n;

/// <summary>
/// The language's plural rule, in the categories the strings files carry.
/// </summary>
public static class Plurals
{
	public const string One = "one";
	public const string Few = "few";
	public const string Many = "many";
	public const string Other = "other";

	/// <summary>
	/// Which of <see cref="One"/> / <see cref="Few"/> / <see cref="Many"/> / <see cref="Other"/> <paramref name="count"/> is -
	/// in <paramref name="language"/>'s categories the strings files carry: Russian's <c>one</c>/<c>few</c>/<c>many</c>,
	/// the others' <c>one</c>/<c>other</c>, and the zh-Hans language's single <c>other</c>.
	/// </summary>
	public static string Category(string language, long count)
	{
		// A negative count takes its magnitude's form: -5 is treated as 5.
		long n = Math.Abs(count);

		return language switch
		{
			"ru" => RussianCategory(n),

			// Brazilian Portuguese counts 0 as one, too.
			"pt-BR" => n is 0 or 1 ? One : Other,

			// Chinese has no plural forms.
			"zh-Hans" => Other,

			_ => n == 1 ? One : Other,
		};
	}

	/// <summary>The Russian rule: a count's last two digits first, so 11-14 are <see cref="Many"/>, then its last one.</summary>
	private static string RussianCategory(long n)
	{
		long mod100 = n % 100;
		long mod10 = n % 10;
		// Examples: 1, 21 and 101 are one; 2 and 34 are few; 0, 5, 11 and 112 are many.
		if (mod100 is >= 11 and <= 14)
		{
			return Many;
		}

		return mod10 switch
		{
			1 => One,
			>= 2 and <= 4 => Few,
			_ => Many,
		};
	}
}

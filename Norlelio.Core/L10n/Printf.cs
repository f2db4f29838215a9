using System.Globalization;
using System.Text;

namespace Norlelio.Core.L10n;

/// <summary>
/// The strings carry the placeholder format the Apple target already uses - <c>%1$@</c>, <c>%2$@</c> - and numbered or plain
/// <c>%d</c>, <c>%f</c> and <c>%i</c>.
/// </summary>
/// <remarks>
/// Numbered references pair a value with a sentence without depending on its position, so a translation can reorder them.
/// </remarks>
public static class Printf
{
	/// <summary>
	/// <paramref name="format"/> with each placeholder replaced by the matching element of <paramref name="args"/>, rendered for
	/// <paramref name="culture"/>.
	/// </summary>
	/// <remarks>
	/// <para>
	/// A placeholder that cannot be substituted for (it names an element that is not there) is left exactly as it is
	/// written, so a sentence whose placeholder has no matching argument shows the placeholder rather than becoming an empty gap.
	/// </para>
	/// <para>The <c>l</c> prefix that only matters to C's <c>printf</c> is accepted and not looked at again.</para>
	/// </remarks>
	public static string Format(string format, CultureInfo culture, params object[] args)
	{
		// With no placeholder or no arguments the text comes back untouched, so %% then stays %%.
		if (format.IndexOf('%') < 0 || args.Length == 0)
		{
			return format;
		}

		StringBuilder result = new(format.Length + 16);
		int implicitIndex = 0;

		for (int i = 0; i < format.Length; i++)
		{
			if (format[i] != '%')
			{
				result.Append(format[i]);
				continue;
			}

			int next = i + 1;
			if (next >= format.Length)
			{
				result.Append('%');
				break;
			}

			if (format[next] == '%')
			{
				result.Append('%');
				i = next;
				continue;
			}

			// A run of digits followed by '$' is a numbered substitution (%1$@); otherwise the next unused argument is used.
			int? explicitIndex = null;
			int specifier = next;
			int digits = specifier;
			while (digits < format.Length && char.IsAsciiDigit(format[digits]))
			{
				++digits;
			}

			if (digits > specifier && digits < format.Length && format[digits] == '$')
			{
				// Numbers are 1-based: %2$@ takes args[1].
				explicitIndex = int.Parse(format[specifier..digits], CultureInfo.InvariantCulture) - 1;
				specifier = digits + 1;
			}

			while (specifier < format.Length && format[specifier] == 'l')
			{
				++specifier;
			}

			if (specifier >= format.Length)
			{
				// The text ends inside a placeholder such as %1$ or %l; the rest is copied as
				// written.
				result.Append(format[i..]);
				break;
			}

			int index = explicitIndex ?? implicitIndex;
			char converter = format[specifier];

			// An object, a decimal, a fixed-point and an integer are the forms this program writes.
			// Anything else is left in sight rather than guessed at.
			if (converter is not ('@' or 'd' or 'f' or 'i'))
			{
				result.Append(format[i..(specifier + 1)]);
				i = specifier;
				continue;
			}

			if (index < 0 || index >= args.Length)
			{
				// The plain counter does not move, so the next plain placeholder tries the same
				// argument again.
				result.Append(format[i..(specifier + 1)]);
				i = specifier;
				continue;
			}

			// The converter letter is not used here: %d, %f, %i and %@ render an argument
			// identically.
			result.Append(Render(args[index], culture));

			if (explicitIndex is null)
			{
				// Numbered references leave the plain counter alone: %2$@ followed by %@ takes
				// args[1] then args[0].
				++implicitIndex;
			}

			i = specifier;
		}

		return result.ToString();
	}

	/// <summary>An argument as the text it substitutes for.</summary>
	private static string Render(object? value, CultureInfo culture)
	{
		if (value is string text)
		{
			return text;
		}

		if (value is IFormattable formattable)
		{
			// Numbers take the current culture's form, so 1.5 shows as 1,5 in Russian.
			return formattable.ToString(null, culture);
		}

		return value?.ToString() ?? string.Empty;
	}
}

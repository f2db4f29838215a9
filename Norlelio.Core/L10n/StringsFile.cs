using System.Xml;
using System.Xml.Linq;

namespace Norlelio.Core.L10n;

/// <summary>
/// Reads the two interchange formats the generator writes - an Apple <c>.strings</c> catalogue and an
/// <c>.stringsdict</c> property list - into a dictionary.
/// </summary>
/// <remarks>
/// Reading the same file the generator writes, rather than a generated copy of it, keeps the program from disagreeing with the
/// other platforms about a word.
/// </remarks>
public static class StringsFile
{
	/// <summary>An Apple <c>.strings</c> text: lines of <c>"key" = "value";</c>, with <c>/* comments */</c>.</summary>
	public static Dictionary<string, string> ParseStrings(string text)
	{
		ArgumentNullException.ThrowIfNull(text);
		// Keys compare ordinally, so case matters, and a repeated key keeps its last value.
		Dictionary<string, string> entries = new(StringComparer.Ordinal);

		int i = 0;
		while (i < text.Length)
		{
			SkipTrivia(text, ref i);
			if (i >= text.Length)
			{
				break;
			}

			if (text[i] != '"')
			{
				// Anything outside quotes that is not trivia, like the ';' ending an entry, is
				// stepped over one character at a time.
				++i;
				continue;
			}

			if (!ReadQuoted(text, ref i, out string key))
			{
				// An unclosed quote ends the parse; entries read before it are kept.
				break;
			}

			SkipTrivia(text, ref i);
			if (i >= text.Length || text[i] != '=')
			{
				// A key without '=' is dropped and scanning resumes after it.
				continue;
			}

			++i;
			SkipTrivia(text, ref i);
			if (i >= text.Length || text[i] != '"')
			{
				continue;
			}

			if (!ReadQuoted(text, ref i, out string value))
			{
				break;
			}

			entries[key] = value;
		}

		return entries;
	}

	/// <summary>
	/// An Apple-format <c>.stringsdict</c> property list: each entry's name to its forms by count category.
	/// </summary>
	/// <remarks>
	/// A document that is not well-formed yields no entries.
	/// </remarks>
	public static Dictionary<string, Dictionary<string, string>> ParsePlurals(string xml)
	{
		ArgumentNullException.ThrowIfNull(xml);
		Dictionary<string, Dictionary<string, string>> result = new(StringComparer.Ordinal);

		XDocument document;
		try
		{
			document = XDocument.Parse(xml, LoadOptions.None);
		}
		catch (XmlException)
		{
			return result;
		}

		XElement? root = document.Root?.Element("dict");
		if (root is null)
		{
			return result;
		}

		foreach ((string name, XElement value) in Pairs(root))
		{
			if (value.Name != "dict")
			{
				continue;
			}

			Dictionary<string, string> forms = PluralForms(value);
			if (forms.Count > 0)
			{
				result[name] = forms;
			}
		}

		return result;
	}

	/// <summary>One entry's forms by count category, gathered from its substitutions.</summary>
	private static Dictionary<string, string> PluralForms(XElement entry)
	{
		Dictionary<string, string> forms = new(StringComparer.Ordinal);

		foreach ((string key, XElement value) in Pairs(entry))
		{
			// The format key is not a form; each substitution's dict holds the forms.
			if (key == "NSStringLocalizedFormatKey" || value.Name != "dict")
			{
				continue;
			}

			foreach ((string grain, XElement rule) in Pairs(value))
			{
				// Keys starting NSString are metadata, such as the value type; the rest name
				// categories like one or few.
				if (rule.Name != "string" || grain.StartsWith("NSString", StringComparison.Ordinal))
				{
					continue;
				}

				// Forms of several substitutions merge into one map, with a later substitution's
				// category overwriting an earlier one.
				forms[grain] = rule.Value;
			}
		}

		return forms;
	}

	/// <summary>Key-value pairs a plist dictionary alternates between, in document order.</summary>
	private static IEnumerable<(string Key, XElement Value)> Pairs(XElement dict)
	{
		string? key = null;
		foreach (XElement element in dict.Elements())
		{
			if (element.Name == "key")
			{
				// A key directly followed by another key is lost, and a value with no key before
				// it is skipped.
				key = element.Value;
			}
			else if (key is not null)
			{
				yield return (key, element);
				key = null;
			}
		}
	}

	/// <summary>Steps <paramref name="i"/> past whitespace and <c>/* */</c> and <c>// </c> comments.</summary>
	private static void SkipTrivia(string text, ref int i)
	{
		while (i < text.Length)
		{
			if (char.IsWhiteSpace(text[i]))
			{
				++i;
			}
			else if (text[i] == '/' && i + 1 < text.Length && text[i + 1] == '*')
			{
				int end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
				i = end < 0 ? text.Length : end + 2;
			}
			else if (text[i] == '/' && i + 1 < text.Length && text[i + 1] == '/')
			{
				int end = text.IndexOf('\n', i + 2);
				i = end < 0 ? text.Length : end + 1;
			}
			else
			{
				return;
			}
		}
	}

	/// <summary>
	/// Reads the <c>"..."</c> at <paramref name="i"/> and leaves <paramref name="i"/> past its closing quote, turning the escapes
	/// for a quote, a backslash, a tab and a line break back into their characters.
	/// </summary>
	private static bool ReadQuoted(string text, ref int i, out string value)
	{
		System.Text.StringBuilder buffer = new();
		++i; // the opening quote

		while (i < text.Length)
		{
			char c = text[i];
			if (c == '\\' && i + 1 < text.Length)
			{
				// Any other escaped character is kept as itself, so \" gives a quote and \\ a
				// backslash.
				buffer.Append(text[i + 1] switch
				{
					'n' => '\n',
					't' => '\t',
					'r' => '\r',
					var escaped => escaped,
				});
				i += 2;
				continue;
			}

			if (c == '"')
			{
				++i;
				value = buffer.ToString();
				return true;
			}

			buffer.Append(c);
			++i;
		}

		value = string.Empty;
		return false;
	}
}

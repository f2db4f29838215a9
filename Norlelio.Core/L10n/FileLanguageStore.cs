using System.Globalization;
using System.IO;

namespace Norlelio.Core.L10n;

/// <summary>The chosen language kept in a plain-text file whose default is simply absent.</summary>
/// <remarks>
/// A choice is a line in a file, and nothing else on the system - no registry key, no environment variable - is involved in
/// carrying it. An empty or damaged file is "no choice", never an error.
/// </remarks>
public sealed class FileLanguageStore
	: ILanguageStore
{
	/// <summary>Opens the store over the file at <paramref name="path"/>; the file is read when the preference is first asked for.</summary>
	public FileLanguageStore(string path)
		=> this.path = path;

	/// <inheritdoc/>
	public string? Preference
	{
		get
		{
			// The file is read at most once per instance; later edits by anything else are not
			// seen.
			if (this.read)
			{
				return this.cached;
			}

			this.read = true;
			return this.cached = Read();
		}

		set
		{
			// The cache takes the value even when the write below fails, so this run keeps the
			// choice.
			this.cached = value;
			this.read = true;
			Write(value);
		}
	}

	/// <inheritdoc/>
	public IReadOnlyList<string> SystemLanguages
		=> [CultureInfo.CurrentUICulture.Name];

	/// <summary>The language code in the file, or <see langword="null"/> when there is no usable one.</summary>
	/// <remarks>A file too large to be a language code is treated as "no choice" rather than read.</remarks>
	private string? Read()
	{
		try
		{
			FileInfo file = new(this.path);
			if (!file.Exists || file.Length > Limit)
			{
				return null;
			}

			string text = File.ReadAllText(this.path).Trim();
			// Whitespace alone reads as no choice; the code is not checked against known languages
			// here.
			return text.Length == 0 ? null : text;
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			return null; // Unreadable reads as "no choice", like an empty file.
		}
	}

	/// <summary>Replaces the file's contents with <paramref name="language"/>; <see langword="null"/> leaves no file at all.</summary>
	private void Write(string? language)
	{
		try
		{
			if (language is null)
			{
				// A missing file raises nothing, so clearing an already absent choice succeeds.
				File.Delete(this.path); // "default" is an absent file, which is why deleting it is the same choice.
			}
			else
			{
				File.WriteAllText(this.path, language);
			}
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
		}
	}

	/// <summary>The largest file read as a preference; anything larger is not something this program wrote.</summary>
	private const int Limit = 32;

	private readonly string path;
	private string? cached;
	private bool read;
}

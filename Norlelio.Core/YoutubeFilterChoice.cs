using System.IO;

namespace Norlelio.Core;

/// <summary>The visitor's lasting <i>вкл./выкл.</i> choice for the <i>YouTube-фильтр</i>, kept on this computer.</summary>
/// <remarks>
/// <c>ytfilter.txt</c> holds the filter's on/off.
/// </remarks>
public sealed class YoutubeFilterChoice
{
	/// <summary>The on/off record's file name.</summary>
	public const string FileName = "ytfilter.txt";

	private const string On = "on";
	private const string Off = "off";

	// Such a file is one word; anything bigger is refused unread.
	private const int Limit = 16;

	private readonly string path;

	/// <summary>Starts with the file at <paramref name="path"/>; the choice comes from the file on each read.</summary>
	public YoutubeFilterChoice(string path)
		=> this.path = path;

	/// <summary>
	/// <see langword="true"/> unless the visitor last switched the filter off; no record reads as on.
	/// </summary>
	public bool Wanted
		=> Read() != Off;

	/// <summary><see langword="true"/> when an explicit choice was recorded.</summary>
	public bool Acknowledged
		=> Read() is not null;

	/// <summary>Writes the visitor's choice; nothing else.</summary>
	public void Set(bool wanted)
		=> Write(wanted ? On : Off);

	/// <summary>Records the filter as switched on when no choice has been recorded yet.</summary>
	public void Acknowledge()
	{
		// Only a missing or unusable record is replaced; an explicit off is left as it is.
		if (Read() is null)
		{
			Write(On);
		}
	}

	/// <summary><c>on</c> / <c>off</c> recorded on disk; <see langword="null"/> when nothing usable is there.</summary>
	/// <remarks>
	/// An empty file, a damaged one, one too large and one that cannot be read are all <i>no record</i>, and a record that is
	/// anything but the two words is none either.
	/// </remarks>
	private string? Read()
	{
		try
		{
			FileInfo file = new(path);

			// The size is checked before reading, so an oversized file is never loaded.
			if (!file.Exists || file.Length > Limit)
			{
				return null;
			}

			// Trim lets a trailing newline pass. The match is case-sensitive, so "ON" counts as no
			// record and Wanted reads it as on.
			return File.ReadAllText(path).Trim() switch
			{
				On => On,
				Off => Off,
				_ => null,
			};
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	private void Write(string value)
	{
		try
		{
			// The whole file is replaced; if the write fails, the earlier record stays in force.
			File.WriteAllText(path, value);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// A choice that cannot be kept is not a reason to refuse to switch.
		}
	}
}

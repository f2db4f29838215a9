using Norlelio.Core;

namespace SolmeDex;

/// <summary>Whether the published build is newer than this one, and how often to ask.</summary>
public static class UpdateCheck
{
    public static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    /// <summary>
    /// Compares dotted numeric versions; a "+build" suffix is ignored. An unknown or unreadable
    /// version on either side never announces an update.
    /// </summary>
    public static bool IsNewer(string current, string? published) =>
        published is not null
        && Version.TryParse(AppVersion.Trim(current), out var mine)
        && Version.TryParse(AppVersion.Trim(published.Trim()), out var theirs)
        && theirs > mine;
}

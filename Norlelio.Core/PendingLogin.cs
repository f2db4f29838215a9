namespace Norlelio.Core;

/// <summary>
/// The handoff slot between the process showing the browser and the one finishing sign-in.
/// </summary>
public static class PendingLogin
{
    /// <summary>What the app writes the code to; the answer is one line of text.</summary>
    public const string FileName = "pending-login.txt";

    /// <summary>How old a pending code may be and still be used.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(5);

    /// <summary>
    /// A failed write is only journalled, so the code is not handed off. A new code replaces any
    /// earlier one.
    /// </summary>
    public static void Put(string folder, string code)
    {
        try
        {
            File.WriteAllText(Path.Combine(folder, FileName), code);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppJournal.Current.Failure("account", "login link not forwarded", ex);
        }
    }

    /// <summary>Claims the pending code, deleting the file whether or not it is still fresh.</summary>
    public static string? Take(string folder, DateTimeOffset? now = null)
    {
        var path = Path.Combine(folder, FileName);

        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            // The code's age is taken from the file's last write time, in UTC.
            var answeredAt = new DateTimeOffset(File.GetLastWriteTimeUtc(path));
            var code = File.ReadAllText(path).Trim();
            // The file is deleted before the freshness check, so a stale or blank code is consumed
            // too and one Take claims at most once.
            File.Delete(path);

            // A code exactly MaxAge old is still accepted; a blank file gives null.
            return (now ?? DateTimeOffset.UtcNow) - answeredAt <= MaxAge && code.Length > 0 ? code : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

namespace Norlelio.Vpn;

// Reads the process start time (field 22 of /proc/<pid>/stat), which ties a
// request to a specific incarnation of its sender, so a recycled pid cannot
// pass for the process that wrote the request.
//
// Deliberately minimal and stateless: it returns null instead of throwing
// when /proc cannot be read or the value cannot be parsed. A missing pid
// (process already gone) has the same "no live sender" outcome as an
// unreadable /proc.
public static class ProcStat
{
    // Field N (1-based) of the space-separated tail of /proc/<pid>/stat, once
    // the (comm) field's closing ')' has been found -- see Parse.
    private const int StartTimeField = 22;
    /// <summary>
    /// Field 3 is rest[0], so the start time is at index 22 - 3 = 19.
    /// </summary>
    private const int FirstFieldAfterName = 3;

    public static long? StartTicks(int pid)
    {
        try
        {
            // A pid that has exited has no /proc entry. The resulting not-found error is an
            // IOException, so it yields null like any other read failure.
            string text = File.ReadAllText($"/proc/{pid}/stat");
            return Parse(text);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // Separate from StartTicks so the field offset logic can be tested
    // directly without a real /proc path.
    public static long? Parse(string stat)
    {
        ArgumentNullException.ThrowIfNull(stat);

        // comm (field 2) is parenthesised and may itself contain spaces or
        // parens, so find its close paren rather than splitting on every
        // space from the start; fields 3+ are space-separated from there.
        int closeParen = stat.LastIndexOf(')');
        // Without a close paren the line is not a stat record.
        if (closeParen < 0)
            return null;

        // A start time of 0 parses as 0, not null. Null means fewer than 20 fields after comm, or
        // a non-numeric field.
        string[] rest = stat[(closeParen + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int index = StartTimeField - FirstFieldAfterName;
        return index < rest.Length && long.TryParse(rest[index], out long ticks)
            ? ticks
            : null;
    }
}

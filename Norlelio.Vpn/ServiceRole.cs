using System.Linq;

namespace Norlelio.Vpn;

// The standalone elevated --service process's own role: recognising the
// `--service` argument and identifying the service process by its name and
// effective uid (root).
public static class ServiceRole
{
    public const string Arg = "--service";
    public const string ProcessName = "NorlelioConnect";
    private const int RootUid = 0;

    /// <summary>
    /// The match is ordinal and exact, so "--Service" or "--service=x" is not recognised.
    /// </summary>
    public static bool Requested(IEnumerable<string> args) =>
        args.Contains(Arg, StringComparer.Ordinal);

    // comm truncates at 15 chars; "NorlelioConnect" is exactly 15, not a cut.
    public static bool IsServiceProcess(string comm, int ownerUid) =>
        ownerUid == RootUid
        && string.Equals(comm, ProcessName, StringComparison.Ordinal);

    // `Uid:` line of a /proc/<pid>/status text: "Uid: <real> <effective>
    // <saved> <fsuid>"; the effective EUID column decides "already root".
    public static int? OwnerUid(string procStatus)
    {
        // Only the first `Uid:` line is used. If that line is malformed, the result is null even
        // when later lines exist.
        foreach (string line in procStatus.Split('\n'))
        {
            if (!line.StartsWith("Uid:", StringComparison.Ordinal))
                continue;
            string[] columns = line[4..]
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // For example, "Uid:\t1000\t0\t0\t0" yields 0, the effective uid.
            return columns.Length > 1 && int.TryParse(columns[1], out int euid)
                ? euid
                : null;
        }

        return null;
    }
}

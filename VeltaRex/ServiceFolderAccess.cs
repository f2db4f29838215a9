using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace VeltaRex;

/// <summary>
/// POSIX side of the service folder — what the Windows version does with ACLs.
/// The folder belongs to the service account, and anyone in the service group can write there.
/// </summary>
static class ServiceFolderAccess {
    /// <summary>
    /// Octal 3770: the owner and group get full rights, setgid makes new entries take the folder's
    /// group, and the sticky bit lets group members remove or rename only their own entries.
    /// </summary>
    const UnixFileMode SharedMode =
        UnixFileMode.GroupExecute | UnixFileMode.GroupWrite | UnixFileMode.GroupRead |
        UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead |
        UnixFileMode.StickyBit | UnixFileMode.SetGroup;
    /// <summary>
    /// Octal 2750: the group may list and read the logs but not write them.
    /// </summary>
    const UnixFileMode LogsMode =
        UnixFileMode.GroupExecute | UnixFileMode.GroupRead |
        UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead |
        UnixFileMode.SetGroup;
    const UnixFileMode PrivateMode =
        UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead;
    const UnixFileMode StatusMode =
        UnixFileMode.GroupWrite | UnixFileMode.GroupRead |
        UnixFileMode.UserWrite | UnixFileMode.UserRead;
    /// <summary>
    /// How many times to remove and create a spot that another account has just taken.
    /// </summary>
    const int CreateAttempts = 5;

    /// <summary>
    /// lchown changes a symbolic link itself, never the entry it points to.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    static extern int lchown(string path, uint owner, uint group);

    static bool _aclWarned;

    static readonly uint RootUid = 0;
    /// <summary>
    /// lchown treats (uid_t)-1 as "leave this id unchanged", so a null gid keeps the current group.
    /// </summary>
    static readonly uint KeepId = uint.MaxValue;   // chown's -1: ownership is left alone

    /// <param name="folder">the service folder for the chosen mode</param>
    /// <param name="user">an account that keeps access if its group membership is lost</param>
    public static string? Prepare(string folder, string? user, Action<string> log) {
        var gid = GroupId(ServiceFolder.GroupName);
        if (gid == null)
            log($"group missing group={ServiceFolder.GroupName} — service folder opens to root only; reinstall the package");

        // A non-null LinkTarget means the folder path is a symbolic link, so it is refused before
        // CreateDirectory or setfacl can act on the link's target.
        var link = new DirectoryInfo(folder).LinkTarget;
        if (link != null)
            return $"{folder} — ссылка на {link}; служба работает только в настоящем каталоге";

        Directory.CreateDirectory(folder);
        // SetOwner throws on failure, so that case leaves Prepare as an exception, not as a
        // returned message.
        SetOwner(folder, gid);
        ApplyAccess(folder, shared: true, user, log);

        foreach (var (dir, shared) in Subfolders(folder)) {
            if (!SecureSubfolder(dir, gid))
                return $"{dir}: не удалось завести каталог службы (место занято)";
            ApplyAccess(dir, shared, user, log);
        }

        // The status is a single file the service rewrites; an account in the group may rewrite it too.
        if (!CreateOwnFile(Path.Combine(folder, ProcTransport.StatusFileName), StatusMode))
            return $"vpn.status: не удалось завести файл (место занято)";

        // Null means success; any text returned is the message for the user.
        return null;
    }

    /// <summary>
    /// A service folder of its own: the service account reaches it and no one else.
    /// </summary>
    public static string? PreparePrivate(string folder) {
        var link = new DirectoryInfo(folder).LinkTarget;
        if (link != null)
            return $"{folder} — ссылка на {link}; служба работает только в настоящем каталоге";

        Directory.CreateDirectory(folder);
        SetOwner(folder, null);
        File.SetUnixFileMode(folder, PrivateMode);
        return null;
    }

    static IEnumerable<(string Dir, bool Shared)> Subfolders(string folder) {
        yield return (Path.Combine(folder, "ip-filters"), true);
        yield return (Path.Combine(folder, "domain-filters"), true);
        yield return (Path.Combine(folder, "proxies"), true);
        yield return (ServiceFiles.LogsFolder(folder), false);
    }

    /// <summary>
    /// Makes sure <paramref name="dir"/> is a real folder the service owns.
    /// A spot left behind that is not a folder (a file, or a symbolic link) is removed
    /// and the folder created again; if another account takes the spot in the meantime,
    /// the remove-and-create runs again, up to <see cref="CreateAttempts"/> times.
    /// </summary>
    static bool SecureSubfolder(string dir, uint? gid) {
        // CreateDirectory also succeeds when the folder already exists, so the folder is checked
        // again after lchown to be sure it is still a real folder.
        for (var attempt = 1; attempt <= CreateAttempts; attempt++) {
            RemoveIfNotDirectory(dir);
            try {
                Directory.CreateDirectory(dir);
            }
            catch (IOException) {
                // CreateDirectory throws IOException when a file sits at the path.
                continue;   // someone else took it within the same instant — remove and create again
            }
            SetOwner(dir, gid);
            var check = new DirectoryInfo(dir);
            if (check.Exists && check.LinkTarget == null)
                return true;
        }
        return false;
    }

    /// <summary>Creates a new file and sets its rights through the open handle.</summary>
    internal static bool CreateOwnFile(string path, UnixFileMode mode) {
        for (var attempt = 1; attempt <= CreateAttempts; attempt++) {
            // CreateNew fails if anything exists at the path, so the old entry is removed first.
            RemoveEntry(path);
            try {
                using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                // Setting the mode through the handle applies it to the file just created, even if
                // the path is replaced afterwards.
                File.SetUnixFileMode(stream.SafeFileHandle, mode);
                return true;
            }
            catch (IOException) {
                // someone else took it within the same instant — remove and create again
            }
        }
        return false;
    }

    static void RemoveIfNotDirectory(string path) {
        var info = new DirectoryInfo(path);
        if (info.LinkTarget != null || File.Exists(path))
            File.Delete(path);   // removes the link itself, not its target
    }

    static void RemoveEntry(string path) {
        var info = new DirectoryInfo(path);
        if (info.LinkTarget == null && info.Exists)
            Directory.Delete(path, true);
        else
            File.Delete(path);   // after a symbolic link or a file — never the contents of the target
    }

    static void SetOwner(string path, uint? gid) {
        // Without privilege, new entries already belong to the running account, and the gid is not
        // applied.
        if (!Environment.IsPrivilegedProcess)
            return;   // nothing to hand over to: it is the owner already
        if (lchown(path, RootUid, gid ?? KeepId) != 0)
            // A failed handover of this folder is an incomplete state — say so instead of
            // letting the start go on with an access that is not in its right place.
            throw new IOException($"{path}: владелец не выставлен (errno {Marshal.GetLastPInvokeError()})");
    }

    /// <summary>
    /// Sets the access of one folder: existing ACL entries, default ones included, are
    /// removed, the mode is set and checked, and the group's ACL is granted again.
    /// </summary>
    static void ApplyAccess(string dir, bool shared, string? user, Action<string> log) {
        // This must run before the mode is set: while an ACL mask exists, chmod's group bits
        // change the mask and not the group entry.
        RunSetfacl(new[] { "-b", "-k", dir }, dir, log);
        UnixFileMode mode = shared ? SharedMode : LogsMode;
        File.SetUnixFileMode(dir, mode);
        var actual = File.GetUnixFileMode(dir);
        // The kernel can drop setgid when the process is not in the folder's group.
        if (actual != mode)
            log($"folder mode mismatch path={dir} actual={actual} wanted={mode} (service not in group {ServiceFolder.GroupName}?)");
        GrantAcl(dir, shared, user, log);
    }

    static void GrantAcl(string dir, bool shared, string? user, Action<string> log) {
        // default entries so that files created later inside get the same rights
        var perms = shared ? "rwX" : "rX";
        var acl = $"g:{ServiceFolder.GroupName}:{perms},d:g:{ServiceFolder.GroupName}:{perms}";
        if (!string.IsNullOrWhiteSpace(user))
            acl += $",u:{user}:{perms},d:u:{user}:{perms}";   // keep access when the group membership is lost
        RunSetfacl(new[] { "-m", acl, dir }, dir, log);
    }

    static void RunSetfacl(string[] args, string dir, Action<string> log) {
        try {
            var info = new ProcessStartInfo("setfacl") { UseShellExecute = false, RedirectStandardError = true };
            info.ArgumentList.Add("-P");   // do not follow a symbolic link to where it points
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            using var process = Process.Start(info);
            if (process == null)
                return;
            // Stderr is read to the end before waiting, so a full pipe cannot block the child.
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                log($"setfacl failed path={dir} args={args[0]} detail=\"{error.Trim()}\"");
        }
        catch (Win32Exception) {
            // acl package missing: then only the group bit is in force
            if (!_aclWarned)
                log($"setfacl not installed — service folder is reachable by group only group={ServiceFolder.GroupName} (takes effect at next sign-in)");
            _aclWarned = true;
        }
    }

    static uint? GroupId(string name) {
        try {
            // Lines read "name:password:gid:members"; the first matching name wins, and groups
            // from other name services are not seen.
            foreach (var line in File.ReadLines("/etc/group")) {
                var fields = line.Split(':');
                if (fields.Length >= 3 && fields[0] == name && uint.TryParse(fields[2], out var gid))
                    return gid;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // nothing to find: the folder is then root on its own
        }

        return null;
    }
}

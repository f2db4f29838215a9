// Stand-in for the VPN engine library: the Linux TUN adapter. AdapterAdd opens /dev/net/tun and names the
// interface (TUNSETIFF), sets its alias and brings it up with iproute2; AdapterRemove closes the descriptor,
// which removes the interface.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;
using VpnHood.Net.Toolkit.Logging;
using VpnHood.Net.VpnAdapters.Abstractions;

namespace VpnHood.Net.VpnAdapters.LinuxTun;

public class LinuxVpnAdapterSettings : VpnAdapterSettings
{
}

public class LinuxTunVpnAdapter : TunVpnAdapter
{
    private const int OpenReadWrite = 0x2, OpenCloseOnExec = 0x80000;
    private const short TunMode = 0x0001, NoPacketInfo = 0x1000, MultiQueue = 0x0100;
    private const nuint TunSetInterface = 0x400454ca;

    private string _primaryAdapterName = string.Empty;
    private readonly Lock _ownTunAdapterFdLock = new();
    private int _ownTunAdapterFd = -1;
    private string _adapterAlias;

    public LinuxTunVpnAdapter(LinuxVpnAdapterSettings settings)
        : base(settings) => _adapterAlias = settings.AdapterName;

    protected override async Task AdapterAdd(CancellationToken cancellationToken)
    {
        _primaryAdapterName = await GetPrimaryAdapterName(false, cancellationToken).ConfigureAwait(false);
        AdapterRemove();
        lock (_ownTunAdapterFdLock)
        {
            ClearAdapterName();
            _ownTunAdapterFd = OpenTunAdapter(AdapterName, false);
        }
        Ip("link", "set", "dev", AdapterName, "alias", _adapterAlias);
        Ip("link", "set", AdapterName, "up");
        VhLogger.Log(LogLevel.Information, $"tun added name={AdapterName} primary={_primaryAdapterName}");
    }

    protected override void AdapterRemove()
    {
        lock (_ownTunAdapterFdLock)
        {
            if (_ownTunAdapterFd >= 0)
                close(_ownTunAdapterFd);
            _ownTunAdapterFd = -1;
        }
    }

    /// <summary>Removes an interface left under the adapter's name or alias.</summary>
    public static void RemoveLeftovers(string adapterName, string alias)
    {
        foreach (var (name, linkAlias) in Links())
        {
            if (name != adapterName && linkAlias != alias) continue;
            Ip("link", "delete", name);
            VhLogger.Log(LogLevel.Information, $"leftover interface removed name={name}");
        }
    }

    /// <summary>The interface of the family's default route, or empty without one.</summary>
    private static Task<string> GetPrimaryAdapterName(bool isIpV6, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            // "default via 192.0.2.1 dev eth0 proto dhcp …"
            var words = Ip(isIpV6 ? "-6" : "-4", "route", "show", "default").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var dev = Array.IndexOf(words, "dev");
            return dev >= 0 && dev + 1 < words.Length ? words[dev + 1] : string.Empty;
        }, cancellationToken);

    /// <summary>Frees the name for a new TUN: an interface left under it is removed.</summary>
    private void ClearAdapterName()
    {
        if (Links().Any(link => link.Name == AdapterName))
            Ip("link", "delete", AdapterName);
    }

    /// <summary>A TUN interface under the name; it lives as long as the returned descriptor.</summary>
    private static int OpenTunAdapter(string adapterName, bool multiQueue)
    {
        var fd = open("/dev/net/tun", OpenReadWrite | OpenCloseOnExec);
        if (fd < 0)
            throw new IOException($"/dev/net/tun not opened errno={Marshal.GetLastPInvokeError()}");
        // struct ifreq: the name (16 bytes), then the flags.
        var request = new byte[40];
        Encoding.ASCII.GetBytes(adapterName, request);
        BitConverter.TryWriteBytes(request.AsSpan(16), (short)(TunMode | NoPacketInfo | (multiQueue ? MultiQueue : 0)));
        if (ioctl(fd, TunSetInterface, request) < 0)
        {
            var errno = Marshal.GetLastPInvokeError();
            close(fd);
            throw new IOException($"TUNSETIFF {adapterName} failed errno={errno}");
        }
        return fd;
    }

    /// <summary>Name and alias of each interface, from `ip -o link show`.</summary>
    private static List<(string Name, string? Alias)> Links() =>
        [.. Ip("-o", "link", "show").Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line =>
        {
            // "5: NorlelioConnect: <POINTOPOINT,UP> … \    alias NorlelioConnect"
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var alias = Array.IndexOf(words, "alias");
            return (words[1].TrimEnd(':').Split('@')[0], alias >= 0 && alias + 1 < words.Length ? words[alias + 1] : null);
        })];

    private static string Ip(params string[] args)
    {
        var start = new ProcessStartInfo("ip")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0 ? output : throw new IOException($"ip {string.Join(' ', args)}: {error.Result.Trim()}");
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int open(string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int ioctl(int fd, nuint request, byte[] ifreq);

    [DllImport("libc", SetLastError = true)]
    private static extern int close(int fd);
}

using System.Runtime.InteropServices;
using Norlelio.Core;
using Norlelio.Core.L10n;
using VpnHood.Core.Client.Devices.Abstractions;
using VpnHood.Core.Client.Devices.Linux;
using VpnHood.Core.Client.VpnServices.Abstractions;
using VpnHood.Core.Client.VpnServices.Abstractions.Messaging;
using VpnHood.Net.VpnAdapters.Abstractions;

namespace Norlelio.Vpn;

// The root service is optional. Without it the inner LinuxDevice hosts
// the service in this process: the VPN connects as the app user.

/// <summary>Linux device that hands the connection to the root service when it is installed.</summary>
public sealed class NorlelioLinuxDevice : IDevice
{
    /// <summary>
    /// With polling every 500 ms, this gives a service that is installed but not yet started up to
    /// 30 checks before the connect gives up.
    /// </summary>
    private static readonly TimeSpan ServiceStartTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ServicePollInterval = TimeSpan.FromMilliseconds(500);

    private readonly LinuxDevice _inner;

    // Checked once, when the device is created: whether the root service
    // is installed, and whether its folder can be listed by this process.
    private readonly bool _hasRootService;
    private readonly string? _serviceFolderProblem;

    public NorlelioLinuxDevice(string storageFolder)
    {
        // The inner device is always built: it hosts the service when there is no root service,
        // and it answers every property that is not about the service folder.
        _inner = new(storageFolder, null);
        _hasRootService = ServiceFolder.HasRootService();
        if (_hasRootService)
        {
            // This check runs only here, so a folder that becomes listable later is not noticed
            // until the device is created again.
            _serviceFolderProblem = ServiceFolderProblem(ServiceFolder.Path);
        }
    }

    public DeviceUserAgentInfo UserAgentInfo { get; } = new()
    {
        Platform = ClientUserAgent.Platform(SystemName(RuntimeInformation.OSDescription)),
        Browser = DeviceUserAgentInfo.GetChromeBrowser(false)
    };

    public const string NotRunningProblem = "win.error.service.notrunning";
    public const string NoAccessProblem = "linux.error.service.noaccess";

    /// <summary>
    /// The message key for why the root service's folder cannot be listed,
    /// or <c>null</c> while it can: missing or unreadable reads as the
    /// service not running, access denied as no access.
    /// </summary>
    public static string? ServiceFolderProblem(string folder)
    {
        try
        {
            if (!Directory.Exists(folder))
            {
                return NotRunningProblem;
            }
            // Directory.Exists alone does not show that the folder can be listed. Listing is what
            // raises access denied.
            using var entries = Directory.EnumerateFileSystemEntries(folder).GetEnumerator();
            // One entry is enough. The result is ignored, so an empty folder still counts as
            // listable.
            entries.MoveNext();
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return NoAccessProblem;
        }
        catch (IOException)
        {
            return NotRunningProblem;
        }
    }

    public bool IsBindProcessToVpnSupported => _inner.IsBindProcessToVpnSupported;
    public string OsInfo => _inner.OsInfo;

    /// <summary>
    /// Both folders fall back to the inner device's folder unless the root service is installed and
    /// its folder can be listed.
    /// </summary>
    public string VpnServiceConfigFolder
        => _hasRootService && _serviceFolderProblem is null ? ServiceFolder.Path : _inner.VpnServiceConfigFolder;
    public string VpnServiceDataFolder => VpnServiceConfigFolder;

    public bool IsExcludeAppsSupported => _inner.IsExcludeAppsSupported;
    public bool IsIncludeAppsSupported => _inner.IsIncludeAppsSupported;
    public bool IsQuicSupported => _inner.IsQuicSupported;
    public bool IsTv => _inner.IsTv;

    /// <summary>
    /// For example, null or blank gives "Linux", a description without "linux" gives "Linux; "
    /// followed by it, and one containing "linux" in any case is kept as is.
    /// </summary>
    internal static string SystemName(string? osDescription)
        => osDescription is not null && osDescription.Contains("linux", StringComparison.OrdinalIgnoreCase)
            ? osDescription
            : string.IsNullOrWhiteSpace(osDescription) ? "Linux" : $"Linux; {osDescription}";
    public bool IsWaitingForVpnPermission => _inner.IsWaitingForVpnPermission;
    public bool IsAlwaysOnSupported => false;
    public IVpnKillSwitch? KillSwitch => null;
    public DeviceMemInfo MemInfo => _inner.MemInfo;
    public IReadOnlyList<DeviceAppInfo> InstalledApps => _inner.InstalledApps;

    public Task RequestVpnService(VpnHood.Core.Client.Devices.Abstractions.UiContexts.IUiContext uiContext,
                                  TimeSpan timeout, CancellationToken cancellationToken)
        => _inner.RequestVpnService(uiContext, timeout, cancellationToken);

    /// <summary>
    /// The client follows the same folder choice, so it only talks to the root service's folder
    /// when that folder is usable.
    /// </summary>
    public IMessageClient CreateMessageClient() => new TcpMessageClient(VpnServiceConfigFolder);

    public void BindProcessToVpn(bool value)
    {
        _inner.BindProcessToVpn(value);
    }

    public async Task StartVpnService(CancellationToken cancellationToken)
    {
        // Without the service the connect falls back to hosting it here,
        // as the app user. Logged, not raised — the connect still works.
        if (!_hasRootService)
        {
            AppJournal.Current.Warn("service", "not installed — host starts in the app process");
            await _inner.StartVpnService(cancellationToken).ConfigureAwait(false);
            return;
        }

        // A folder this process cannot list stays so until the app
        // restarts: say which state it is in instead of connecting.
        var problem = _serviceFolderProblem;
        if (problem is not null)
        {
            AppJournal.Current.Error("service", $"folder not accessible to the window path={ServiceFolder.Path} reason={problem} — cannot connect until the app restarts");
            throw new InvalidOperationException(L.Get(problem));
        }

        var transport = ProcTransport.ForConfigFolder(ServiceFolder.Path);

        if (!await WaitForServiceAsync(transport, cancellationToken).ConfigureAwait(false))
        {
            AppJournal.Current.Error("service", "did not come up — cannot connect (see: systemctl status norlelio-vpnservice)");
            throw new InvalidOperationException(L.Get(NotRunningProblem));
        }

        // The pid together with its start ticks names this process, even if the pid is later
        // reused by another one.
        transport.WriteRequest(new ProcRequest { Pid = Environment.ProcessId, ProcessStartTicks = ProcStat.StartTicks(Environment.ProcessId) });

        AppJournal.Current.Info("tunnel", "connect request handed to service");
    }

    // An installed service is not necessarily a running one: wait for it.
    private static async Task<bool> WaitForServiceAsync(ProcTransport transport, CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow + ServiceStartTimeout;
        // The check comes before the first delay, so a service that is already running costs no
        // wait. Cancellation surfaces as an OperationCanceledException from the delay.
        while (!IsRootServiceAlive(transport))
        {
            if (DateTimeOffset.UtcNow >= deadline)
            {
                return false;
            }

            await Task.Delay(ServicePollInterval, cancellationToken).ConfigureAwait(false);
        }

        return true;
    }

    // Three checks: the agent info file, a live pid, and that the pid
    // belongs to the service process rather than a recycled one.
    private static bool IsRootServiceAlive(ProcTransport transport)
    {
        var info = transport.TryReadJson<ProcAgentInfo>(transport.AgentInfoJsonPath);
        // A missing or unreadable info file, or one of another version, counts as the service not
        // running.
        if (info is null || info.Version != ProcTransport.ProtocolVersion)
        {
            return false;
        }

        // The pid may be stale: a missing /proc entry means that process is gone.
        if (!File.Exists($"/proc/{info.Pid}/stat"))
        {
            return false;
        }

        try
        {
            // The process can exit between these reads. The read errors below then count as not
            // alive.
            var comm = File.ReadAllText($"/proc/{info.Pid}/comm").Trim();
            var uid = ServiceRole.OwnerUid(File.ReadAllText($"/proc/{info.Pid}/status"));
            return uid is not null && ServiceRole.IsServiceProcess(comm, uid.Value);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void Dispose() => _inner.Dispose();
}

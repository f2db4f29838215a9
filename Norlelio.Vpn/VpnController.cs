using System.Net;
using Norlelio.Core;
using VpnHood.AppLib.App;
using VpnHood.AppLib.Api.App;
using VpnHood.AppLib.Api.Proxies;
using VpnHood.AppLib.Api.Sessions;
using VpnHood.AppLib.Api.SplitTunneling;
using VpnHood.AppLib.App.VpnProfiles;
using VpnHood.Core.Client.Devices.Abstractions;
using VpnHood.Core.Client.Devices.Abstractions.UiContexts;
using VpnHood.Net.Toolkit.Assets;

namespace Norlelio.Vpn;

/// Composition root: the single owner of the VpnHood stack.
/// The UI and the tray hold a reference and never reach for it themselves.
public sealed class VpnController : IDisposable
{
    private readonly VpnHoodApp _app;
    private readonly bool _hasRootService;
    private readonly TunnelDnsGuard? _guard;
    private Guid? _profileId;

    /// Lockdown administration, or null when the root service has no helper.
    public LockdownClient? Lockdown { get; }

    /// <summary>
    /// Order matters here. Engine settings are saved before the service check. With a root service
    /// the constructor returns before the guard, the state handler and the leftover purge are set
    /// up.
    /// </summary>
    public VpnController(string storageFolder, string appName, string deviceId)
    {
        var device = new NorlelioLinuxDevice(storageFolder);
        _app = VpnHoodApp.Init(device, new AppOptions(EngineContext(storageFolder, appName), isCreateLogger: false)
        {
            PackageTitle = "NorlelioConnect",
            CompanyName = "Norlelio",
            AdapterName = ServiceFiles.AdapterName,
            LogoAssetPath = string.Empty,
            PrivacyConsentAssetName = string.Empty,
            DeviceId = deviceId,
            IsAddAccessKeySupported = false,
            EventWatcherInterval = TimeSpan.FromSeconds(1)
        });

        // HTTP/3 over CONNECT is not a working data path here.
        _app.UserSettings.DropQuic = true;
        // Never push explicit IPv6_LOCAL_ROUTES: that is a relaxation that
        // opens IPv6 inside the tunnel (see the engine's RulePolicy).
        _app.UserSettings.SplitTunneling.UseLocalNetwork = true;
        // One save covers both settings changes.
        _app.Settings.Save();

        _hasRootService = ServiceFolder.HasRootService();
        Lockdown = _hasRootService ? new LockdownClient(ServiceFolder.Path) : null;

        // The UI never builds the engine settings: the app process is
        // unprivileged and the service folder is root-owned, so the
        // failsafes writes are refused. The service renders its own copy
        // and arms the killswitch in the firewall itself.
        if (_hasRootService)
            AppJournal.Current.Info("service", "installed — tunnel and dns guard run in the service");
        else
            AppJournal.Current.Warn("service", "not installed — tunnel and dns guard run in this process, root required");
        if (_hasRootService)
        {
            // The per-user guard now runs in the service, which owns a copy
            // under the service folder. Abandoning this one is not enough —
            // its nftables writes failed only for lack of privilege while it
            // still believed it was applying DNS: still drop the folder that
            // used to drive it now that it cannot take part.
            RemoveLegacyServiceFolder(storageFolder, device.VpnServiceConfigFolder);
            // Because of this early return, _guard stays null in service mode, so the guard update
            // and its Dispose do nothing.
            return;
        }

        // Without the service, this process guards the tunnel's DNS itself,
        // fed with the servers the session forces.
        _guard = new TunnelDnsGuard(ForcedServerDns);
        // Subscribed only without the service. In service mode no state change reaches a guard in
        // this process.
        _app.ConnectionStateChanged += (_, _) => OnConnectionStateChanged();

        // Machine state does not outlive the single process instance, so
        // a crash's leftover block is cleared at startup: a stale
        // 127.0.0.1 in resolv.conf black-holes DNS while reporting
        // "disconnected".
        var purged = DnsGuard.PurgeLeftovers();
        // Every outcome except a skip for a live tunnel is journaled.
        if (purged.Outcome != DnsGuardPurgeOutcome.SkippedLiveTunnel)
            AppJournal.Current.Info("dns", $"leftover purge outcome={purged}");
    }

    private void OnConnectionStateChanged()
    {
        // Guard failures are journaled, not thrown back into the engine's event.
        try { _guard?.Observe(TunnelPhases.Of(_app.State.ConnectionState)); }
        catch (Exception ex) { AppJournal.Current.Failure("dns", "guard update failed", ex); }
    }

    private IReadOnlyList<IPAddress> ForcedServerDns()
    {
        var config = _app.State.SessionInfo?.DnsConfig;
        // A missing or user-suppressed config gives the guard an empty list, and so do null
        // servers.
        if (config == null || config.IsUserSuppressed) return [];
        return config.DnsServers ?? [];
    }

    /// Traffic masking through the TCP proxy; saved only on a change.
    public bool Masking
    {
        get => _app.UserSettings.UseTcpProxy;
        set
        {
            // An unchanged value returns before Save, so repeated sets write nothing.
            if (_app.UserSettings.UseTcpProxy == value) return;
            _app.UserSettings.UseTcpProxy = value;
            _app.Settings.Save();
        }
    }

    /// Why masking is in use, as the engine reports it.
    public MaskingState MaskingState => _app.State.TcpProxyUsageReason switch
    {
        TcpProxyUsageReason.UserRequested or TcpProxyUsageReason.AppGroupIsOnlyAllowed => MaskingState.Free,
        TcpProxyUsageReason.ServerRequested => MaskingState.ForcedOn,
        _ => MaskingState.Unknown
    };

    /// YouTube ad filtering is not wired in this build, so this says not
    /// available rather than lying.
    public bool YoutubeFilterAvailable => false;

    /// The engine's actual answer, never the wanted setting: the catalogue
    /// switch has no consumer here, and a toggle surface that re-reported
    /// its own input would present a dead lever as a working one.
    public bool YoutubeFilter => false;

    public bool YoutubeFilterWanted { get; set; }

    public Task<bool> SetYoutubeFilterAsync(bool enabled, CancellationToken ct = default) =>
        // Cannot take effect while the engine's catalogue switch has no
        // consumer. Reporting true here would render the toggle as on
        // although nothing was filtering — false keeps the lever dead and
        // honest.
        Task.FromResult(false);

    /// <summary>VpnHood's own state, mapped onto ours. No second session model.</summary>
    public VpnStatus Status => _app.State.ConnectionState switch
    {
        AppConnectionState.None or AppConnectionState.Disposing => VpnStatus.Disconnected,
        AppConnectionState.Connected => VpnStatus.Connected,
        AppConnectionState.Unstable => VpnStatus.Unstable,
        AppConnectionState.Disconnecting => VpnStatus.Disconnecting,
        _ => VpnStatus.Connecting
    };


    /// Split tunnel: exactly the ranges the broker handed over, everything
    /// else returned to the physical gateway. Distinct from the all-traffic
    /// routing States, which leaves the split wide open.
    public bool BypassActive
    {
        get => _app.UserSettings.SplitTunneling.UseIpViaDevice;
        set
        {
            if (_app.UserSettings.SplitTunneling.UseIpViaDevice == value) return;
            _app.UserSettings.SplitTunneling.UseIpViaDevice = value;
            _app.Settings.Save();
        }
    }

    public void SetBypassList(string[] ranges)
    {
        // The ranges go to the engine as exclusions, one per line.
        _app.SettingsService.SplitIpViaDeviceSettings.Set(new SplitIpsViaDevice
        {
            Includes = string.Empty,
            Excludes = string.Join('\n', ranges)
        });
    }

    /// <summary>
    /// Status reports Paused as Connecting, so this is the only way to tell a pause apart.
    /// </summary>
    public bool IsPaused => _app.State.ConnectionState == AppConnectionState.Paused;

    /// The DNS the kernel delivers the tunnel adapter's queries to.
    ///
    /// Read off the live connection only — the connection-time copy is
    /// removed during a pause and recovery, while this one is the same
    /// value the internal bridge holds and the one resolv.conf follows.
    /// VPN mode only: under proxy mode the OS applies no server DNS, so
    /// reporting one would send queries into a path that never sees them.
    public IReadOnlyList<IPAddress> TunnelDnsServers
    {
        get
        {
            var config = _app.State.SessionInfo?.DnsConfig;
            // Empty unless the session both includes DNS in the VPN and lists servers.
            return config is { IsIncludedInVpn: true, DnsServers: { } servers } ? servers : [];
        }
    }

    /// Last failure message; always a readable string.
    public string? LastError => _app.State.LastError?.Message;

    /// Failure type for classifying connection faults.
    public string? LastErrorType => _app.State.LastError?.TypeName;

    /// The raw key of the last connection attempt, also after a failure.
    /// Copyable into a report, because an import that does not hold the
    /// server errors late and otherwise gives no leverage at all.
    public string? LastAccessKey { get; private set; }

    public async Task ConnectAsync(string accessKey, CancellationToken ct = default)
    {
        // Rejected before LastAccessKey changes, so an empty key never replaces one already
        // reported.
        ArgumentException.ThrowIfNullOrEmpty(accessKey);

        // Set before the import, so a key the import rejects is still on hand for a report.
        LastAccessKey = accessKey;

        // A fresh profile per key: one id reused across keys would leak a
        // stale value into the next connection.
        var profile = _app.VpnProfileService.ImportAccessKey(accessKey);
        _profileId = profile.VpnProfileId;
        _app.UserSettings.VpnProfileId = _profileId;
        // The profile id is saved before connecting, so it stays stored even when the connect
        // fails.
        _app.Settings.Save();

        // The previous run's engine log with the run that follows beside
        // it, instead of a clear at every connect.
        await EngineLogKeeper.TryKeepPreviousAsync(
            Path.Combine(_app.NoBackupStorageFolderPath, "app.log"), ct);

        await _app.Connect(connectOptions: new ConnectOptions { VpnProfileId = _profileId }, cancellationToken: ct);
    }

    /// Back to None and access retained, so the next connect does not
    /// need a billing round-trip.
    public Task DisconnectAsync() => _app.Disconnect();

    /// The engine's connect log copied into a file for a report, or null
    /// when there is no log. The source of a server-rejected session.
    public async Task<string?> ExportEngineLogAsync()
    {
        if (!_app.State.LogExists) return null;
        var folder = _app.TempFolderPath;
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "support-diagnostics.log");
        // File.Create truncates, so each export replaces the previous one at the same path.
        await using var file = File.Create(path);
        await _app.CopyLogToStream(file);
        return path;
    }

    /// The privileged half's own log files, for line-level diagnostics.
    /// The GUI has no area that shows them; the Журнал window is its
    /// surface. Two files: the app's lifecycle journal and the engine's
    /// own output — the engine file alone is empty while disconnected,
    /// which hid the whole service life behind one file. Empty when no
    /// service is installed, so the window shows its placeholder there.
    public IReadOnlyList<LogSource> ServiceLogs =>
        !_hasRootService
            ? []
            : 
            [
                new("служба", Path.Combine(ServiceFiles.LogsFolder(ServiceFolder.Path), AppJournal.FileName)),
                new("движок службы", Path.Combine(ServiceFiles.LogsFolder(ServiceFolder.Path), ServiceFiles.EngineLogFileName))
            ];

    /// The service now runs out of the machine folder; the per-user folder
    /// it copied over is dead weight. Never when the user pointed
    /// data_root_folder at it — those files are the user's data.
    private static void RemoveLegacyServiceFolder(string storageFolder, string inUse)
    {
        var legacy = Path.Combine(storageFolder, "vpn-service");
        // Full paths are compared. When the legacy folder is the one in use, nothing is deleted.
        if (string.Equals(Path.GetFullPath(legacy), Path.GetFullPath(inUse), StringComparison.Ordinal)) return;
        try
        {
            if (Directory.Exists(legacy))
            {
                Directory.Delete(legacy, recursive: true);
                AppJournal.Current.Info("service", "legacy per-user folder removed");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed removal is journaled and construction continues.
            AppJournal.Current.Failure("service", "legacy per-user folder not removed", ex);
        }
    }

    /// The engine renders its settings from the device's context, so these
    /// two storage paths must come from this host rather than being left to
    /// default.
    private static AppOptionsContext EngineContext(string storageFolder, string appName) =>
        new()
        {
            AppId = appName,
            AppName = appName,
            AppVersion = typeof(VpnController).Assembly.GetName().Version ?? new Version("0.0"),
            StoragePath = storageFolder,
            NoBackupStoragePath = storageFolder,
            PackagedAssetProvider = new FolderAssetProvider(AppContext.BaseDirectory)
        };

    /// Disconnect first while connected — the UI is already closing, so
    /// waiting is free — and inside a bound: a Wait() without one met the
    /// engine's own wait and left a window frame placed with nothing
    /// behind it. Then the local dispose, always.
    public void Dispose()
    {
        // A Wait with a timeout returns false after 5 s without cancelling the disconnect. A
        // faulted disconnect surfaces as an exception caught below.
        try
        {
            if (_app.State.ConnectionState != AppConnectionState.None)
                _app.Disconnect().Wait(TimeSpan.FromSeconds(5));
        }
        catch { /* a failed disconnect on close is not worth blocking exit */ }
        // Reached whether or not the disconnect finished. The guard is disposed before the engine.
        _guard?.Dispose();
        _app.Dispose();
    }
}

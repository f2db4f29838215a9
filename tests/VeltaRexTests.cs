/*
 * Runs the service's engine host in this process against a local TCP listener and drives it
 * through VpnHoodApp. The tunnel adapter and the lockdown rules are checked with ip and nft inside
 * the test network namespace. Start builds the shared folder, turns the lockdown on before its
 * controller starts, creates the host, publishes its API file and gives the app a ServiceDevice,
 * so the app's start request calls the host directly. Each test calls Start first and starts the
 * listener before Key reads its endpoint, and Dispose tears everything down.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Norlelio.Vpn;
using VpnHood.AppLib.Api.App;
using VpnHood.AppLib.App;
using VpnHood.Core.Client.Devices.Abstractions;
using VpnHood.Core.Client.VpnServices.Abstractions.Messaging;
using Service = VeltaRex.VeltaRex;

namespace Norlelio.Tests;

/// <summary>
/// The service's engine host as ServiceEntry joins it (the lockdown switched on, the host's API
/// file published into the shared folder), driven by the window's side of the engine.
/// </summary>
[Collection("nft")]
public sealed class VeltaRexTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("norlelio-service").FullName;
    /// <summary>
    /// Port 0 lets the system pick a free port. LocalEndpoint carries that port only after Start,
    /// so every test starts the listener before building a key.
    /// </summary>
    private readonly TcpListener _server = new(IPAddress.Loopback, 0);
    private ILockdownFirewall? _firewall;
    private Service? _service;
    private VpnHoodApp? _app;

    public void Dispose()
    {
        // The app is disposed first because it holds a message client to the host; the firewall's
        // rules are removed before the folder is deleted.
        _app?.Dispose();
        _service?.Dispose();
        _server.Stop();
        _firewall?.Remove();
        Directory.Delete(_dir, recursive: true);
    }

    private VpnHoodApp App => _app!;

    private Service Start()
    {
        Netns.Require();
        var folder = Path.Combine(_dir, "vpn-service");
        var transport = ProcTransport.ForConfigFolder(folder);
        transport.EnsureFolders();
        // The enabled state is stored before the controller starts, so Start puts the lockdown in
        // force at once.
        LockdownFiles.WriteState(transport, new LockdownState { Enabled = true });
        _firewall = NftLockdownFirewall.ForThisProcess(ServiceFiles.AdapterName);
        var lockdown = new LockdownController(transport, _firewall, []);
        lockdown.Start();
        _service = new Service(transport, folder + "-api", lockdown);
        new VeltaRex.ApiFilePublisher(folder + "-api", folder).Sync();
        var storage = Path.Combine(_dir, "app");
        // A 100 ms event interval lets the app pick up the host's state changes quickly for the
        // asserts.
        _app = VpnHoodApp.Init(new ServiceDevice(folder, _service),
            new AppOptions(new AppOptionsContext { StoragePath = storage, NoBackupStoragePath = storage }, isCreateLogger: false)
            {
                AdapterName = ServiceFiles.AdapterName,
                EventWatcherInterval = TimeSpan.FromMilliseconds(100)
            });
        return _service;
    }

    private Task Connect(string key) => App.Connect(
        new ConnectOptions { VpnProfileId = App.VpnProfileService.ImportAccessKey(key).VpnProfileId },
        TestContext.Current.CancellationToken);

    private static string Key(TcpListener server) => "vh://" + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(
        new { ser = new { ep = new[] { server.LocalEndpoint.ToString() }, hname = "loopback" } }));

    private static string Links() => Netns.Run("ip", "-o", "link", "show");

    [Fact]
    public async Task ConnectBringsTheTunnelUpUnderLockdownAndDisconnectTakesItDown()
    {
        var service = Start();
        _server.Start();

        await Connect(Key(_server));
        Assert.Equal(AppConnectionState.Connected, App.State.ConnectionState);
        Assert.Equal(TunnelPhase.Up, TunnelPhases.Of(service.Client!.State));
        // In ip's one-line output, the ",UP," flag shows the adapter is up.
        Assert.Contains(",UP,", Netns.Run("ip", "-o", "link", "show", "dev", ServiceFiles.AdapterName));
        // The lockdown heard TunnelUp: the server, outside the tunnel, passes.
        Assert.Contains("ip daddr 127.0.0.1 accept", Netns.Ruleset());

        await App.Disconnect();
        Assert.Equal(AppConnectionState.None, App.State.ConnectionState);
        Assert.Null(App.State.LastError);
        Assert.Equal(TunnelPhase.Down, TunnelPhases.Of(service.Client.State));
        Assert.DoesNotContain(ServiceFiles.AdapterName, Links());
        Assert.DoesNotContain("127.0.0.1 accept", Netns.Ruleset());
    }

    [Fact]
    public async Task RefusingEndpointFailsTheConnectWithItsReason()
    {
        var service = Start();
        _server.Start();
        // The key is taken while the port is bound and then the listener stops, so the connect
        // reaches a closed port and is refused.
        var key = Key(_server);
        _server.Stop();

        await Assert.ThrowsAnyAsync<Exception>(() => Connect(key));
        Assert.Equal(AppConnectionState.None, App.State.ConnectionState);
        Assert.Equal(nameof(SocketException), App.State.LastError?.TypeName);
        Assert.Contains("refused", App.State.LastError?.Message);
        Assert.Equal(TunnelPhase.Down, TunnelPhases.Of(service.Client!.State));
        Assert.DoesNotContain(ServiceFiles.AdapterName, Links());
    }

    [Fact]
    public async Task ServiceStopUnderTheTunnelReachesTheWindowAsAServiceLoss()
    {
        var service = Start();
        _server.Start();
        await Connect(Key(_server));

        // ServiceEntry's shutdown while the tunnel is up.
        await service.Disconnect(new ServiceStoppingException());
        // Polls every 100 ms for at most 50 rounds, about five seconds, until the app reports no
        // connection.
        for (var wait = 0; App.State.ConnectionState != AppConnectionState.None && wait < 50; wait++)
            await Task.Delay(100, TestContext.Current.CancellationToken);

        Assert.Equal(TunnelPhase.Down, TunnelPhases.Of(service.Client!.State));
        Assert.Equal(AppConnectionState.None, App.State.ConnectionState);
        // A non-null delay means the window would schedule a resume for this error type after a
        // drop while up, with no stop asked.
        Assert.NotNull(ServiceLossResume.NextDelay(App.State.LastError?.TypeName, droppedWhileUp: true, stopAsked: false, attemptsMade: 0));
    }

    /// <summary>
    /// The window's device with the service installed, less the request file's hop: starting the
    /// service is the connect the service makes on a request.
    /// </summary>
    private sealed class ServiceDevice(string folder, Service service) : IDevice
    {
        public string VpnServiceConfigFolder => folder;
        /// <summary>
        /// Starting the service is the host's own Connect, with no request file; the test owns the
        /// host, so Dispose does nothing.
        /// </summary>
        public Task StartVpnService(CancellationToken cancellationToken) => service.Connect(cancellationToken);
        public IMessageClient CreateMessageClient() => new TcpMessageClient(folder);
        public void Dispose() { }
    }
}

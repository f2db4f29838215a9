/*
 * Runs the program's tunnel jobs end to end inside one network namespace. The service runs as a
 * separate root process, and the window runs either as its Avalonia view model in a headless
 * window or as a process of its own. TunnelStand is a shared class fixture: it starts the API with
 * two session resolvers and a node whose endpoint refuses, and it creates the veth pair and
 * answers DNS on it. Each test calls Require, directly or through StartService or OpenWindow,
 * before touching nft. Tests read state from the view model, the service's output, the app
 * journal, the lockdown file and the live ruleset, and Dispose removes any of the three program
 * tables still present.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Norlelio.App.ViewModels;
using Norlelio.Core.L10n;
using Norlelio.Tests.App;
using Norlelio.Vpn;
using static Norlelio.Tests.App.WindowHarness;

namespace Norlelio.Tests;

/// <summary>
/// The API stand-in whose keys name resolvers on a veth of this namespace, answered here, and
/// whose Warsaw node points at a port where nothing listens.
/// </summary>
public sealed class TunnelStand : IAsyncLifetime
{
    /// <summary>
    /// Two addresses that Links puts on nrl0 and that the API hands out as the session's DNS
    /// servers; job 7 checks that they are never rejected.
    /// </summary>
    public static readonly IPAddress[] SessionDns = [IPAddress.Parse("10.213.53.1"), IPAddress.Parse("10.213.53.2")];
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Set as soon as the veth pair exists, so DisposeAsync deletes the pair even if a later step
    /// of Links fails.
    /// </summary>
    private bool _links;

    public ApiStand Api { get; } = new();

    public async ValueTask InitializeAsync()
    {
        // The stand-in reads its settings from the environment too (ASP.NET configuration).
        using var refusing = new TcpListener(IPAddress.Loopback, 0);
        // Listening on port 0 and then stopping leaves a loopback port with nothing behind it,
        // which becomes node 3's endpoint.
        refusing.Start();
        string[] names = ["Stand__Dns__0", "Stand__Dns__1", "Stand__Nodes__3__Endpoint"];
        string[] values = [$"{SessionDns[0]}", $"{SessionDns[1]}", $"{refusing.LocalEndpoint}"];
        refusing.Stop();
        // Names with double underscores are ASP.NET configuration paths, so
        // Stand__Nodes__3__Endpoint sets Endpoint on the node at index 3. The variables exist only
        // while the API initializes and are cleared in the finally block.
        for (var i = 0; i < names.Length; i++) Environment.SetEnvironmentVariable(names[i], values[i]);
        try { await Api.InitializeAsync(); }
        finally { foreach (var name in names) Environment.SetEnvironmentVariable(name, null); }
    }

    /// <summary>The session's resolvers, up and answering; called inside the namespace only.</summary>
    public void Links()
    {
        // Every test's Require calls Links; the flag keeps the pair from being created twice.
        if (_links) return;
        Netns.Run("ip", "link", "add", "nrl0", "type", "veth", "peer", "name", "nrl1");
        _links = true;
        foreach (var dns in SessionDns) Netns.Run("ip", "addr", "add", $"{dns}/24", "dev", "nrl0");
        Netns.Run("ip", "link", "set", "nrl0", "up");
        Netns.Run("ip", "link", "set", "nrl1", "up");
        foreach (var dns in SessionDns)
        {
            // Each resolver address gets a UDP socket on port 53 whose loop sends every query back
            // with the reply bit set, which is enough for a client to see an answer.
            var udp = new UdpClient(new IPEndPoint(dns, 53));
            _ = Task.Run(async () =>
            {
                using var _ = udp;
                while (!_stop.IsCancellationRequested)
                {
                    // Cancelling _stop ends this wait with an exception, which ends the loop and
                    // disposes the socket.
                    var query = await udp.ReceiveAsync(_stop.Token);
                    var answer = query.Buffer.ToArray();
                    answer[2] |= 0x80; // a reply, same id
                    await udp.SendAsync(answer, query.RemoteEndPoint, _stop.Token);
                }
            });
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        // Deleting one end of a veth pair removes both ends.
        if (_links) Netns.Run("ip", "link", "del", "nrl0");
        await Api.DisposeAsync();
    }

    /// <summary>The text of the first attachment of the account's first support message.</summary>
    public async Task<string> FirstAttachmentAsync(string token)
    {
        var account = await Api.OperatorAsync(token, "GET", "");
        // The account's first chat message must carry at least one attachment; its id is used to
        // fetch the file with the app token header.
        var id = account.GetProperty("chat").GetProperty("messages")[0].GetProperty("message")
            .GetProperty("attachments")[0].GetProperty("id").GetString();
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("X-App-Token", token);
        using var file = JsonDocument.Parse(await http.GetStringAsync(new Uri(Api.Url, $"/api/app/support/attachments/{id}")));
        // The attachment comes back as JSON with its bytes in dataBase64, decoded here as UTF-8
        // text.
        return Encoding.UTF8.GetString(file.RootElement.GetProperty("dataBase64").GetBytesFromBase64());
    }
}

/// <summary>
/// The tunnel's jobs as the program runs them: the root service is the real binary started as
/// NorlelioConnect --service, the window is the view model as App.cs builds it (or the real binary
/// under Xvfb where the window must be a process of its own), all in this network namespace.
/// </summary>
[Collection("nft")]
public sealed class TunnelJobsTests(TunnelStand stand) : IClassFixture<TunnelStand>, IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("norlelio-jobs-").FullName;
    /// <summary>
    /// Service and window processes started by the test, disposed in Dispose.
    /// </summary>
    private readonly List<IDisposable> _owned = [];
    private MainViewModel? _vm;
    /// <summary>
    /// Set once Require has passed, so Dispose runs nft only inside the namespace.
    /// </summary>
    private bool _inside;

    private string Folder => Path.Combine(_dir, "vpn-service");

    public void Dispose()
    {
        _vm?.Dispose();
        foreach (var owned in _owned) owned.Dispose();
        Environment.SetEnvironmentVariable(ServiceFolder.EnvOverride, null);
        foreach (var table in new[] { "norlelio_lockdown", "norlelio_dns_guard", "norlelio_loop_guard" })
            if (_inside && Netns.Ruleset().Contains($"table inet {table} ")) Netns.Run("nft", "delete", "table", "inet", table);
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>Only inside a network namespace of its own; the firewall is cleaned after.</summary>
    private void Require()
    {
        Netns.Require();
        _inside = true;
        stand.Links();
    }

    private async Task<ServiceProcess> StartService(string? resolvConf = null)
    {
        Require();
        // A non-null resolvConf is passed to the service as the system resolver file, as job 7
        // does.
        var service = ServiceProcess.Service(Folder, resolvConf);
        _owned.Add(service);
        await service.Started();
        return service;
    }

    /// <summary>The window; in service mode it finds the service through NORLELIO_SERVICE_FOLDER.</summary>
    private async Task<(Window, MainViewModel)> OpenWindow(bool serviceMode = true)
    {
        Require();
        // The override is cleared for in-process mode so the window finds no service. The earlier
        // view model is disposed first, so only one window runs at a time.
        Environment.SetEnvironmentVariable(ServiceFolder.EnvOverride, serviceMode ? Folder : null);
        _vm?.Dispose();
        var (window, vm) = await OpenAsync(stand.Api, Directory.CreateDirectory(Path.Combine(_dir, "window")).FullName);
        _vm = vm;
        return (window, vm);
    }

    private static async Task Toggle(Window window, MainViewModel vm, bool up)
    {
        await Click(ButtonFor(window, vm.ToggleConnectionCommand));
        // Also waiting for the button to be enabled again keeps the next click from landing while
        // a toggle is still in progress.
        await Until(() => vm.IsConnected == up && TunnelUp() == up && ButtonFor(window, vm.ToggleConnectionCommand).IsEffectivelyEnabled,
            up ? "the tunnel did not come up" : "the tunnel did not go");
    }

    private static string Journal() => File.ReadAllText(AppJournal.Current.Path!);

    private static string? Lockdown() => File.Exists(Path.Combine(ServiceFolder.Path, "norlelio.lockdown.json"))
        ? File.ReadAllText(Path.Combine(ServiceFolder.Path, "norlelio.lockdown.json")) : null;

    // Job 1, and its refusal of a symlinked folder.
    [Fact]
    public async Task Service_PreparesItsFolderPublishesItself_AndStopsCleanOnSigterm()
    {
        var service = await StartService();

        // Modes are written as octal strings and converted: 3770 for the folder, 2750 for its logs
        // and 700 for the API folder.
        Assert.Equal((UnixFileMode)Convert.ToInt32("3770", 8), File.GetUnixFileMode(Folder));
        Assert.Equal((UnixFileMode)Convert.ToInt32("2750", 8), File.GetUnixFileMode(Path.Combine(Folder, "logs")));
        Assert.Equal((UnixFileMode)Convert.ToInt32("700", 8), File.GetUnixFileMode(Folder + "-api"));
        Assert.Contains("I service  started", File.ReadAllText(Path.Combine(Folder, "logs", "norlelio-app.log")));
        // The group warning is expected only when /etc/group has no norlelio entry.
        if (!File.ReadLines("/etc/group").Any(l => l.StartsWith("norlelio:")))
            Assert.Contains("W service  group missing group=norlelio", service.Output);
        Assert.Contains($"\"Pid\":{service.Pid}", File.ReadAllText(Path.Combine(Folder, "norlelio.agent.json")));
        Assert.Contains("table inet norlelio_loop_guard", Netns.Ruleset());

        // Stop sends SIGTERM. Exit code 0 and the removal of the agent file, the API file and the
        // loop guard table show a clean stop.
        Assert.Equal(0, await service.Stop());
        Assert.False(File.Exists(Path.Combine(Folder, "norlelio.agent.json")));
        Assert.False(File.Exists(Path.Combine(Folder, "vpn.api.json")));
        Assert.DoesNotContain("norlelio_loop_guard", Netns.Ruleset());

        var link = Path.Combine(_dir, "linked");
        // A folder reached through a symlink is refused: the service exits with 3 and logs the
        // rejection.
        Directory.CreateSymbolicLink(link, Folder);
        using var refused = ServiceProcess.Service(link);
        Assert.Equal(3, await refused.Exited());
        Assert.Contains("folder rejected", refused.Output);
    }

    // Job 2: connect and disconnect through the service, and a node whose endpoint refuses.
    [AvaloniaFact]
    public async Task ServiceMode_ToggleConnectsAndDisconnects_AndARefusingNodeFails()
    {
        await StartService();
        var (window, vm) = await OpenWindow();
        await Until(() => vm.PublicAddress == "127.0.0.1", "the address line did not show /api/whoami's answer");

        await Toggle(window, vm, up: true);
        Assert.Contains(",UP,", Netns.Run("ip", "-o", "link", "show", "dev", "NorlelioConnect"));
        await Toggle(window, vm, up: false);
        await Until(() => vm.PublicAddress == "127.0.0.1", "the address line did not come back");

        // pl-waw-1 is the node whose endpoint TunnelStand set to a closed port, so connecting to
        // it fails with a refused socket.
        vm.SelectNodeCommand.Execute(vm.Nodes.Single(n => n.Location == "pl-waw-1"));
        await Until(() => vm.SelectedNode?.Location == "pl-waw-1");
        await Click(ButtonFor(window, vm.ToggleConnectionCommand));
        await Until(() => vm.ErrorMessage == L.Get("main.error.connect.failed"), "no connect-failed banner");
        Assert.False(TunnelUp());
        Assert.Contains("connect failed type=SocketException msg=\"Connection refused\"", Journal());
    }

    // Job 3: the window is a process of its own here, connecting at launch, and is killed.
    [Fact]
    public async Task OwnerGone_TheServiceDisconnectsByItself()
    {
        var service = await StartService();
        // The created chain is home/.local/share/NorlelioConnect, and home is its parent, share.
        // Used as XDG_DATA_HOME, it is where the window reads autoconnect.txt and so connects at
        // launch.
        var home = Directory.CreateDirectory(Path.Combine(_dir, "home", ".local", "share", "NorlelioConnect")).Parent!;
        File.WriteAllText(Path.Combine(home.FullName, "NorlelioConnect", "autoconnect.txt"), "on");
        using var window = ServiceProcess.Window(new Dictionary<string, string>
        {
            ["HOME"] = Path.Combine(_dir, "home"), ["XDG_DATA_HOME"] = home.FullName,
            ["NORLELIO_URL"] = stand.Api.Url.ToString().TrimEnd('/'), ["NORLELIO_PINNING"] = "off",
            [ServiceFolder.EnvOverride] = Folder,
        });
        await ServiceProcess.Until(() => service.Output.Contains("connect request accepted") && TunnelUp(),
            "the window did not connect at launch", 40);
        // The owner pid is the text between owner_pid= and the next space in the service's output;
        // for example, "owner_pid=4242 x" gives 4242.
        var owner = int.Parse(service.Output.Split("connect request accepted owner_pid=")[1].Split(' ')[0]);

        // Once the window is killed, the service must notice that its owner is gone and take the
        // tunnel down by itself.
        Assert.Equal(0, ServiceProcess.Kill(owner));
        await ServiceProcess.Until(() => !TunnelUp(), "the tunnel outlived its owner", 12);
        Assert.Contains($"owner process gone owner_pid={owner}", service.Output);
        await window.Exited();
    }

    // Job 4: the service stops under the tunnel, and the window takes it up again once it is back.
    [AvaloniaFact]
    public async Task ServiceStop_ReachesTheWindowAsALoss_AndTheTunnelResumes()
    {
        var service = await StartService();
        var (window, vm) = await OpenWindow();
        await Toggle(window, vm, up: true);

        // A clean stop reaches the window as ServiceStoppingException, and the window reconnects
        // once the service is back.
        Assert.Equal(0, await service.Stop());
        await Until(() => !vm.IsConnected && Journal().Contains("error_type=ServiceStoppingException"), "the window did not see the loss");
        Assert.Contains("service lost under live tunnel — reconnecting", Journal());

        service = await StartService();
        await Until(() => vm.IsConnected && TunnelUp(), "the tunnel was not resumed");

        // Killed, the service reports nothing: the engine finds its channel gone.
        Assert.Equal(0, ServiceProcess.Kill(service.Pid));
        await Until(() => !vm.IsConnected, "the window missed the killed service");
        Assert.Contains("error_type=VpnServiceUnreachableException", Journal());
        // Splitting at the error type keeps only the journal text after it, so resume=yes must be
        // logged after the unreachable error.
        Assert.Contains("resume=yes", Journal().Split("error_type=VpnServiceUnreachableException")[1]);
        await StartService();
        await Until(() => vm.IsConnected && TunnelUp(), "the tunnel was not resumed after the kill");
    }

    // Job 5: no service; the window hosts the engine and its own DNS guard follows the tunnel.
    [AvaloniaFact]
    public async Task InProcess_TheWindowHostsTheTunnel_AndItsDnsGuardFollows()
    {
        var (window, vm) = await OpenWindow(serviceMode: false);
        // Without the folder override there is no service, so lockdown is unavailable and the
        // settings screen says so.
        Assert.False(vm.IsLockdownAvailable);
        await Click(ButtonFor(window, vm.OpenSettingsCommand));
        Assert.Contains(L.Get("settings.lockdown.unavailable"), Texts(window));
        await Click(ButtonFor(window, vm.CloseSettingsCommand));

        await Toggle(window, vm, up: true);
        // In-process, the window runs its own DNS guard, which must rise with the tunnel and be
        // lifted with it.
        await Until(() => Netns.Ruleset().Contains("table inet norlelio_dns_guard"), "the guard did not rise");
        Assert.Contains("host starts in the app process", Journal());
        await Toggle(window, vm, up: false);
        await Until(() => !Netns.Ruleset().Contains("norlelio_dns_guard"), "the guard was not lifted");
    }

    // Job 6: lockdown on (confirmed) and off in settings, following the tunnel, and lifted from the
    // main screen when the account loses access.
    [AvaloniaFact]
    public async Task Lockdown_SwitchedInSettings_FollowsTheTunnel_AndIsLiftedFromTheMainScreen()
    {
        var service = await StartService();
        var (window, vm) = await OpenWindow();
        await Click(ButtonFor(window, vm.OpenSettingsCommand));
        // Found by its localized label. It is looked up again after the window is reopened,
        // because the old control belongs to the closed window.
        ToggleSwitch LockdownToggle() => window.GetVisualDescendants().OfType<ToggleSwitch>().Single(t => t.Content as string == L.Get("settings.lockdown"));
        var toggle = LockdownToggle();

        // A declined confirm makes nothing, and the switch snaps back.
        toggle.IsChecked = true;
        // Settle lets the confirm prompt appear before No is clicked; declining leaves the switch
        // off and creates no table.
        Settle();
        await Click(ButtonFor(window, vm.ConfirmNoCommand));
        Assert.False(toggle.IsChecked);
        Assert.DoesNotContain("norlelio_lockdown", Netns.Ruleset());

        // Only turning on needs the confirm. The wait ends only when the view model, the ruleset
        // and the stored lockdown file all agree.
        async Task Switch(bool on)
        {
            toggle.IsChecked = on;
            if (on)
            {
                Settle();
                Assert.Equal(L.Get("desktop.lockdown.confirm"), vm.ConfirmQuestion);
                await Click(ButtonFor(window, vm.ConfirmYesCommand));
            }
            await Until(() => !vm.IsChangingLockdown && vm.Lockdown == on && Netns.Ruleset().Contains("norlelio_lockdown") == on
                              && Lockdown()!.Contains($"\"Enabled\":{(on ? "true" : "false")}"), "lockdown did not switch " + (on ? "on" : "off"));
        }

        await Switch(true);
        var rules = Netns.Ruleset();
        Assert.Equal(2, rules.Split("policy drop;").Length - 1);
        foreach (var rule in new[] { "oifname \"lo\" accept", "oifname \"NorlelioConnect\" accept", "192.168.0.0/16", "udp sport 68 udp dport 67 accept" })
            Assert.Contains(rule, rules);
        await Switch(false);
        await Switch(true);
        await Click(ButtonFor(window, vm.CloseSettingsCommand));

        // Up, the tunnel leaves its server outside: the lockdown lets it through.
        await Toggle(window, vm, up: true);
        await Until(() => Netns.Ruleset().Contains("ip daddr 127.0.0.1 accept"), "the lockdown did not follow TunnelUp");
        await Toggle(window, vm, up: false);
        Assert.DoesNotContain("ip daddr 127.0.0.1 accept", Netns.Ruleset());

        // The window started again after the account ran out: the lockdown now blocks access.
        await stand.Api.OperatorAsync(vm.Token, "PUT", "/access", new { access = "expired" });
        (window, vm) = await OpenWindow();
        // The access was set to expired with the old view model's token before the window was
        // reopened, so the new window must offer to turn the lockdown off.
        await Until(() => vm.ShowLockdownUnlock, "no lockdown-off button while it blocks access");
        await Click(ButtonFor(window, vm.TurnOffLockdownCommand));
        await Until(() => !vm.IsChangingLockdown && !Netns.Ruleset().Contains("norlelio_lockdown") && Lockdown()!.Contains("\"Enabled\":false"),
            "lockdown off left the rules");

        // With the service stopped the request goes unanswered, and the switch snaps back.
        Assert.Equal(0, await service.Stop());
        Settle();
        await Click(ButtonFor(window, vm.OpenSettingsCommand));
        toggle = LockdownToggle();
        toggle.IsChecked = true;
        Settle();
        await Click(ButtonFor(window, vm.ConfirmYesCommand));
        // With the service stopped, nothing answers the request; Settle runs inside the predicate
        // so the UI keeps processing while the test waits.
        await ServiceProcess.Until(() => { Settle(); return !vm.IsChangingLockdown; }, "the unanswered request did not end", 25);
        Assert.False(toggle.IsChecked);
        Assert.Equal(L.Get("desktop.lockdown.noanswer"), vm.LockdownError);
    }

    // Job 7: the service's DNS guard blocks the system's resolver while the session's are in use.
    [AvaloniaFact]
    public async Task DnsGuard_BlocksOtherResolversWhileConnected_AndIsLiftedAfter()
    {
        var resolvConf = Path.Combine(_dir, "resolv.conf");
        File.WriteAllText(resolvConf, "nameserver 192.0.2.53\n");
        await StartService(resolvConf);
        var (window, vm) = await OpenWindow();

        await Toggle(window, vm, up: true);
        // Waits for the port 853 rule, then checks its port 53 twin and that no session resolver
        // is rejected.
        await Until(() => Netns.Ruleset().Contains("ip daddr 192.0.2.53 meta l4proto { tcp, udp } th dport 853 reject"), "the guard blocked nothing");
        var rules = Netns.Ruleset();
        Assert.Contains("ip daddr 192.0.2.53 meta l4proto { tcp, udp } th dport 53 reject", rules);
        Assert.DoesNotContain($"{TunnelStand.SessionDns[0]}", rules);

        await Toggle(window, vm, up: false);
        await Until(() => !Netns.Ruleset().Contains("norlelio_dns_guard"), "the guard was not lifted");
    }

    // Job 8: the purge launch mode of the window's binary, with its console text.
    [Fact]
    public async Task PurgeDns_RemovesLeftovers_SaysWhenThereAreNone_AndRefusesWhileTheAppRuns()
    {
        Require();
        var home = Path.Combine(_dir, "home");
        var environment = new Dictionary<string, string> { ["HOME"] = home, ["XDG_DATA_HOME"] = home };
        async Task<string> Purge()
        {
            // Runs the window binary with --purge-dns and a private HOME and data folder. It must
            // exit with 0 in every case, including the refusal.
            using var run = ServiceProcess.Window(environment, "--purge-dns");
            Assert.Equal(0, await run.Exited());
            return run.Output;
        }
        void Leftover()
        {
            // Leaves a guard table behind from the test process, with one foreign resolver and so
            // two rules.
            var guard = new DnsGuard(null);
            guard.AllowRise();
            Assert.True(guard.Activate([IPAddress.Parse("10.9.0.1")], [IPAddress.Parse("192.0.2.53")]).Success);
        }

        Leftover();
        Assert.Contains("Убраны остатки DNS-охраны: правил — 2.", await Purge());
        Assert.DoesNotContain("norlelio_dns_guard", Netns.Ruleset());
        Assert.Contains("Остатков DNS-охраны не найдено — причина не в них.", await Purge());

        // Another copy of this user (root, uid 0) holds the single-instance name.
        Leftover();
        // The leading NUL puts the socket in Linux's abstract namespace, and binding the
        // single-instance name there makes the purge see a running app.
        using (var other = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP))
        {
            other.Bind(new UnixDomainSocketEndPoint("\0solmedex-single-0"));
            other.Listen(1);
            Assert.Contains("режим --purge-dns: отказ — приложение запущено", await Purge());
        }
        // Having refused, the purge left the leftover table in place.
        Assert.Contains("norlelio_dns_guard", Netns.Ruleset());
    }

    // Job 9: the diagnostics of a support message carry the engine log and the service's two logs.
    [AvaloniaFact]
    public async Task SupportDiagnostics_CarryTheEngineLog_AndBothServiceLogs()
    {
        await StartService();
        var (window, vm) = await OpenWindow();
        await Toggle(window, vm, up: true);
        await Toggle(window, vm, up: false);

        await Click(ButtonFor(window, vm.OpenSupportCommand));
        await Until(() => !vm.IsSupportBusy);
        vm.SupportDraft = "the tunnel drops";
        await Click(ButtonFor(window, vm.SendSupportCommand));
        await Until(() => vm.SupportMessages.Count > 0 || vm.HasSupportError);
        Assert.False(vm.HasSupportError, vm.SupportError);

        // The attachment is split into sections at lines that start with "== ". Section requires
        // exactly one section whose title is the name followed by " (".
        var sections = (await stand.FirstAttachmentAsync(vm.Token)).Split("\n== ");
        string Section(string name) => Assert.Single(sections, s => s.StartsWith(name + " ("));
        Assert.Contains("Information state=None", Section("движок"));
        // Because the match is on the name plus " (", "служба" does not also match the section
        // titled "движок службы".
        Assert.Contains("connect request accepted", Section("служба"));
        Assert.Contains("connected dns_servers=2", Section("движок службы"));
    }

    // What the service does with requests and a config it must not honour.
    [Fact]
    public async Task Service_IgnoresStaleAndForeignRequests_AndDeletesABadConfig()
    {
        Require();
        Directory.CreateDirectory(Folder);
        var config = Path.Combine(Folder, "vpn.config");
        // A config that is a symlink, here pointing to /etc/hostname, must be deleted at start
        // rather than read.
        File.CreateSymbolicLink(config, "/etc/hostname");
        var service = await StartService();
        // File.Exists follows the link, so LinkTarget is also checked to show that the link itself
        // is gone.
        Assert.False(File.Exists(config) || new FileInfo(config).LinkTarget is not null);
        Assert.Contains("vpn.config is not a regular file or exceeds the size limit — deleted", service.Output);

        var transport = ProcTransport.ForConfigFolder(Folder);
        // Writes a request, waits for the service to log the reason, and checks that the request
        // file was removed.
        async Task Refused(ProcRequest request, string reason)
        {
            transport.WriteRequest(request);
            await ServiceProcess.Until(() => service.Output.Contains(reason), "not refused: " + reason);
            Assert.False(File.Exists(transport.RequestJsonPath));
        }
        // A request sent two minutes ago is ignored as stale, and one with version 2 is ignored as
        // a protocol mismatch.
        await Refused(new ProcRequest { Pid = Environment.ProcessId, SentUtc = DateTimeOffset.UtcNow.AddMinutes(-2) }, "ignored reason=stale");
        await Refused(new ProcRequest { Version = 2, Pid = Environment.ProcessId }, "ignored reason=protocol_mismatch");
        // A config one byte over 1 MiB is rejected as bad_config even with a fresh, matching
        // request.
        File.WriteAllBytes(config, new byte[1024 * 1024 + 1]);
        await Refused(new ProcRequest { Pid = Environment.ProcessId }, "rejected reason=bad_config");
        Assert.DoesNotContain("connect request accepted", service.Output);
        Assert.False(TunnelUp());
    }
}

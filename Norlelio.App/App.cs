/*
 * Starts the desktop client: opens the journal in the app folder, reads the launch arguments, and
 * reserves a per-user abstract Unix socket name so that only one instance runs. A later launch
 * that loses the bind either forwards its login link over that socket and exits, or just exits.
 * The running instance accepts each connection as one framed URL, brings its window forward and
 * claims the code. Purge mode checks the same bind result and refuses while another instance holds
 * the name. Otherwise, missing API URLs or certificate pins post a shutdown with code 1. With both
 * present, it builds the transport, account manager, VPN controller and view model, then shows the
 * window.
 */
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Norlelio.App.ViewModels;
using Norlelio.Core;
using Norlelio.Core.L10n;
using Norlelio.Vpn;

namespace Norlelio.App;

public sealed class App : Application
{
    /// <summary>
    /// Passed to the VPN controller as its app name.
    /// </summary>
    const string AppName = "SolmeDex";
    const string PurgeDnsArg = "--purge-dns";
    const string AutostartArg = "--autostart";
    // The abstract socket namespace is shared by every user, so the name carries this user's uid.
    static readonly string SingleInstanceName = $"solmedex-single-{geteuid()}";

    /// <summary>
    /// Effective uid from libc, read once when the static socket name is built.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libc")]
    static extern uint geteuid();

    /// <summary>
    /// Keeps the bound listener alive for the process lifetime so the name stays reserved; it stays
    /// null when the bind failed.
    /// </summary>
    static Socket? _singleInstanceSocket;

    /// <summary>
    /// Both fields are set only on the normal start path and stay null in purge mode and on early
    /// exits.
    /// </summary>
    MainViewModel? _viewModel;
    MainWindow? _window;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Any other lifetime skips all setup.
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            return;

        var folder = AppFolder.Path();
        // Opened first so every later branch, including early exits, can log.
        AppJournal.OpenAt(folder);

        var launchArgs = Environment.GetCommandLineArgs().Skip(1).ToArray();
        var purgeMode = launchArgs.Any(a =>
            string.Equals(a, PurgeDnsArg, StringComparison.OrdinalIgnoreCase));
        // Only the first argument that parses as a login link is used.
        var loginArg = launchArgs.FirstOrDefault(a => LoginLink.Parse(a) is not null);

        var autostartSetting = new AutostartSetting(Path.Combine(folder, "autostart.txt"));
        // These checks run before the singleton bind, so an autostart launch that quits never
        // takes the socket name.
        if (launchArgs.Contains(AutostartArg, StringComparer.OrdinalIgnoreCase))
        {
            if (!autostartSetting.Enabled)
            {
                AppJournal.Current.Info("app", "autostart disabled by user — exiting");
                Environment.Exit(0);
            }

            // If a root service exists but its folder reports the no-access code, autostart quits
            // instead of opening a window that cannot reach the service.
            if (ServiceFolder.HasRootService()
                && NorlelioLinuxDevice.ServiceFolderProblem(ServiceFolder.Path)
                    == "linux.error.service.noaccess")
            {
                AppJournal.Current.Info(
                    "app",
                    "autostart skipped reason=no_service_access (user not in group norlelio) — exiting");
                Environment.Exit(0);
            }
        }

        // The bind is tried in every mode, because purge mode uses its result to refuse while
        // another instance is running.
        var singletonBound = TryBindSingleton();
        // Losing the bind outside purge mode means another instance owns the name, and this
        // process exits whether or not forwarding succeeds.
        if (!purgeMode && !singletonBound)
        {
            if (loginArg is not null && ForwardLoginLink(loginArg))
            {
                AppJournal.Current.Info("account", "login link forwarded to the running app");
                Environment.Exit(0);
            }

            AppJournal.Current.Info("app", "second launch rejected — already running");
            Environment.Exit(0);
        }

        if (purgeMode)
        {
            RunPurgeMode(desktop, heldByOther: !singletonBound);
            return;
        }

        // Installed after the purge branch, so purge messages are fixed text.
        Localization.Use(new FileLanguageStore(Path.Combine(folder, "language.txt")));

        AppJournal.Current.Info(
            "app",
            $"started agent=\"{ClientUserAgent.For(System.Runtime.InteropServices.RuntimeInformation.OSDescription)}\"");

        var urls = ApiUrls();
        if (urls.Length == 0)
        {
            AppJournal.Current.Error("app", "build has no api url — exiting");
            SayToConsole("Сборка собрана без адреса сервиса.\nСоберите с -p:ApiUrls=… или задайте переменную NORLELIO_URL.");
            // Posted rather than called directly, for the same start-up reason noted in
            // RunPurgeMode.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => desktop.Shutdown(1));
            return;
        }
        var api = Array.ConvertAll(urls, u => new Uri(u));
        // Combines build-embedded pins with two environment variables; a null Pinning means
        // refusal, and Refusal holds the text to show.
        var applied = ClientCertificatePinning.Resolve(
            Assembly
                .GetExecutingAssembly()
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "CertificatePins")?.Value,
            Environment.GetEnvironmentVariable("NORLELIO_PINS"),
            Environment.GetEnvironmentVariable("NORLELIO_PINNING"));
        if (applied.Pinning is null)
        {
            AppJournal.Current.Error("app", "certificate pinning not configured — exiting");
            SayToConsole(applied.Refusal ?? "нет пинов");
            Avalonia.Threading.Dispatcher.UIThread.Post(() => desktop.Shutdown(1));
            return;
        }
        if (applied.Pinning.IsEnabled)
            AppJournal.Current.Info("app", $"certificate pinning pins={applied.Pins.Length}");
        else
            AppJournal.Current.Warn("app", "certificate pinning DISABLED (NORLELIO_PINNING=off — test stand)");
        // A single enabled pin only warns; start-up continues.
        if (applied.Pinning.IsEnabled && applied.Pins.Length < 2)
            AppJournal.Current.Warn(
                "app",
                "certificate pinning has a single pin — renewing the certificate without reuse-key would cut every build off the api until a backup pin is issued");
        var pinning = applied.Pinning;
        // Its ApiAddresses become the transport's fallback addresses.
        var lockdown = new LockdownClient(
            ServiceFolder.Path,
            null);
        // The events stream produced here is handed to the view model.
        var transport = ApiTransport.Create(
            api,
            pinning,
            out var events,
            features: "announcements,bypass-toggle",
            fallbackAddresses: lockdown.ApiAddresses);
        var accountManager = new AccountManager(
            new ApiClient(transport),
            new AesSecretTokenStore(Path.Combine(folder, "account.bin")),
            new AesSecretAccountList(Path.Combine(folder, "accounts.bin")));
        var deviceIdentity = new FileDeviceIdentity(Path.Combine(folder, "device.txt")).Get();
        var controller = new VpnController(folder, appName: AppName,
            deviceId: deviceIdentity);
        _viewModel = new MainViewModel(
            accountManager,
            controller,
            new FileNodeChoice(Path.Combine(folder, "node.txt")),
            events,
            autostart: autostartSetting,
            autoConnect: new AutoConnectSetting(Path.Combine(folder, "autoconnect.txt")));
        _window = new MainWindow { DataContext = _viewModel };
        desktop.MainWindow = _window;
        _window.Show();

        // The listener starts only after the window exists, because forwarded links activate it.
        if (_singleInstanceSocket is not null)
            ListenForForwardedLoginLinks(_viewModel, _window, _singleInstanceSocket);

        // With a link, initialization and the claim run in that order; otherwise only
        // initialization runs.
        if (loginArg is not null && LoginLink.Parse(loginArg) is { } link)
            _ = ClaimAfterInitAsync(_viewModel, link.Code);
        else
            _ = InitializeAsync();

        base.OnFrameworkInitializationCompleted();
    }

    async Task InitializeAsync()
    {
        // A null view model yields a completed task.
        await (_viewModel?.InitializeAsync() ?? Task.CompletedTask);
    }

    /// <summary>
    /// A failed initial load is logged, but the claim is still attempted.
    /// </summary>
    static async Task ClaimAfterInitAsync(MainViewModel vm, string code)
    {
        try
        {
            await vm.InitializeAsync();
        }
        catch (Exception ex)
        {
            AppJournal.Current.Failure("app", "initial load failed", ex);
        }

        await vm.ClaimLoginCodeAsync(code);
    }

    static void ListenForForwardedLoginLinks(
        MainViewModel vm, MainWindow window, Socket singleton)
    {
        // Runs on the thread pool and serves one peer at a time; the loop ends only when
        // AcceptAsync throws, for example after the listener is disposed.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                Socket peer;
                try
                {
                    peer = await singleton.AcceptAsync();
                }
                catch (Exception)
                {
                    break;
                }

                try
                {
                    // The stream owns the peer socket, so each connection is closed after its
                    // single frame.
                    using var stream = new NetworkStream(peer, ownsSocket: true);
                    // Five seconds bounds the read so a silent client cannot stall the loop.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    var frame = await ProcTransport.ReadFrameAsync(stream, timeout.Token);
                    var url = Encoding.UTF8.GetString(frame.Span);
                    // Non-login payloads are dropped; the using declarations still dispose the
                    // connection.
                    if (LoginLink.Parse(url) is not { } link)
                        continue;

                    // Window changes must happen on the UI thread; the claim is not awaited so the
                    // dispatcher callback returns at once.
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (window.WindowState == Avalonia.Controls.WindowState.Minimized)
                            window.WindowState = Avalonia.Controls.WindowState.Normal;
                        window.Activate();
                        _ = vm.ClaimLoginCodeAsync(link.Code);
                    });
                }
                catch (Exception)
                {
                }
            }
        });
    }

    /// <summary>
    /// Sends one frame to the running instance; any failure returns false, and the caller then logs
    /// a rejected second launch.
    /// </summary>
    static bool ForwardLoginLink(string url)
    {
        try
        {
            using var socket = new Socket(
                AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            // The leading NUL selects the Linux abstract namespace, so no socket file exists on
            // disk.
            socket.Connect(new UnixDomainSocketEndPoint($"\0{SingleInstanceName}"));
            // The socket has its own using, so the stream must not also close it.
            using var stream = new NetworkStream(socket, ownsSocket: false);
            ProcTransport.WriteFrameAsync(stream, Encoding.UTF8.GetBytes(url), CancellationToken.None)
                .GetAwaiter()
                .GetResult();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Only the first process to bind the name succeeds; the abstract name is released when its
    /// socket closes, even if the process dies.
    /// </summary>
    static bool TryBindSingleton()
    {
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        try
        {
            socket.Bind(new UnixDomainSocketEndPoint($"\0{SingleInstanceName}"));
            socket.Listen(1);
            _singleInstanceSocket = socket;
            return true;
        }
        catch (Exception ex) when (ex is SocketException or InvalidOperationException
            or NotSupportedException)
        {
            socket.Dispose();
            return false;
        }
    }

    static void RunPurgeMode(
        IClassicDesktopStyleApplicationLifetime desktop,
        bool heldByOther)
    {
        // A running instance may still have live rules, so cleanup is refused.
        if (heldByOther)
        {
            AppJournal.Current.Warn("dns", "purge mode refused reason=app_running");
            SayToConsole(
                "режим --purge-dns: отказ — приложение запущено, правила могут быть живыми.\n" +
                "Закройте приложение (или отключитесь от VPN и выйдите из него) и запустите чистку снова.");
            // Posted: a shutdown from inside the framework's start-up leaves its main loop to throw.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => desktop.Shutdown(0));
            return;
        }

        // The outcome is both logged and shown to the user.
        var outcome = DnsGuard.PurgeLeftovers();
        AppJournal.Current.Info("dns", $"purge mode outcome={outcome}");
        SayToConsole(DescribePurge(outcome));

        Avalonia.Threading.Dispatcher.UIThread.Post(() => desktop.Shutdown(0));
    }

    /// <summary>
    /// Turns a purge outcome into a user message; unknown outcomes fall back to the result's
    /// ToString.
    /// </summary>
    static string DescribePurge(DnsGuardPurgeResult result) => result.Outcome switch
    {
        DnsGuardPurgeOutcome.Cleaned =>
            $"Убраны остатки DNS-охраны: правил — {result.RemovedFilters}.\n\n" +
            "Если интернет до этого не работал, он должен заработать сразу.",
        DnsGuardPurgeOutcome.NothingToPurge =>
            "Остатков DNS-охраны не найдено — причина не в них.",
        DnsGuardPurgeOutcome.SkippedLiveTunnel =>
            "VPN сейчас подключён, и чистка сняла бы правила работающего соединения. " +
            "Отключитесь сначала.",
        DnsGuardPurgeOutcome.Failed =>
            "Не удалось убрать остатки DNS-охраны.\n\n" +
            "Проверьте доступ к nft (приложению нужны права root/CAP_NET_ADMIN); " +
            "если и так не выйдет — обратитесь в поддержку, журнал запуска сохранён.",
        _ => result.ToString()
    };

    static string[] ApiUrls()
    {
        var raw = Environment.GetEnvironmentVariable("NORLELIO_URL");
        if (string.IsNullOrWhiteSpace(raw))
        {
            raw = Assembly.GetExecutingAssembly()
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == nameof(ApiUrls))?.Value;
        }

        return (raw ?? string.Empty)
            .Split([' ', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Plain stdout, used for messages printed before or instead of the window.
    /// </summary>
    static void SayToConsole(string text) => Console.WriteLine(text);
}

using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Norlelio.App;
using Norlelio.App.ViewModels;
using Norlelio.Vpn;

namespace Norlelio.Tests.App;

/// <summary>
/// Opens the window with the real view model as App.cs builds it, against the API stand-in, and
/// reaches its controls the way a user does.
/// </summary>
public static class WindowHarness
{
    public static bool TunnelUp() =>
        System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == "NorlelioConnect");

    public static async Task<(MainWindow, MainViewModel)> OpenAsync(ApiStand stand, string? folder = null)
    {
        // The controller clears leftover firewall rules when it starts, and the tunnel is real.
        Netns.Require();
        // Built the way App.OnFrameworkInitializationCompleted builds it, with a temp app folder.
        folder ??= Directory.CreateTempSubdirectory("norlelio-window-").FullName;
        AppJournal.OpenAt(folder);
        var pinning = ClientCertificatePinning.Resolve("", "", "off").Pinning!;
        var lockdown = new LockdownClient(ServiceFolder.Path, null);
        var transport = ApiTransport.Create([stand.Url], pinning, out var events,
            features: "announcements,bypass-toggle", fallbackAddresses: lockdown.ApiAddresses);
        var accountManager = new AccountManager(
            new ApiClient(transport),
            new AesSecretTokenStore(Path.Combine(folder, "account.bin")),
            new AesSecretAccountList(Path.Combine(folder, "accounts.bin")));
        var controller = new VpnController(folder, appName: "SolmeDex",
            deviceId: new FileDeviceIdentity(Path.Combine(folder, "device.txt")).Get());
        var vm = new MainViewModel(accountManager, controller, new FileNodeChoice(Path.Combine(folder, "node.txt")),
            events,
            autostart: new AutostartSetting(Path.Combine(folder, "autostart.txt")),
            autoConnect: new AutoConnectSetting(Path.Combine(folder, "autoconnect.txt")));
        var window = new MainWindow { DataContext = vm };
        window.Show();
        await vm.InitializeAsync();
        Settle();
        return (window, vm);
    }

    public static async Task OpenAndClose(Window window, ICommand open, string panel, ICommand close)
    {
        Assert.False(Panel(window, panel).IsVisible);
        await Click(ButtonFor(window, open));
        Assert.True(Panel(window, panel).IsEffectivelyVisible, panel + " did not open");
        await Click(ButtonFor(window, close));
        Assert.False(Panel(window, panel).IsVisible, panel + " did not close");
    }

    public static Control Panel(Window window, string name) => window.FindControl<Control>(name)!;

    // The shown, enabled button bound to the command; the topmost one when several are.
    public static Button ButtonFor(Window window, ICommand command) =>
        window.GetVisualDescendants().OfType<Button>()
            .Last(b => ReferenceEquals(b.Command, command) && b.IsEffectivelyVisible);

    // Like a mouse click: the button must be the one on top at its middle (the rendered scene may
    // lag the layout a little), then it runs its command.
    public static async Task Click(Button button)
    {
        Settle();
        Assert.True(button.IsEffectivelyEnabled, $"button {button.Content} is disabled");
        await Until(() => OnTop(button), $"button {button.Content} is covered");
        button.Command!.Execute(button.CommandParameter);
        await Task.Yield();
        Settle();
    }

    public static bool OnTop(Button button)
    {
        var window = TopLevel.GetTopLevel(button)!;
        var middle = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
        var hit = window.InputHitTest(middle) as Visual;
        return hit == button || hit?.GetVisualAncestors().Contains(button) == true;
    }

    public static List<T> Realized<T>(Window window, string list) where T : Visual =>
        [.. window.FindControl<ItemsControl>(list)!.GetVisualDescendants().OfType<T>()];

    public static IEnumerable<string?> Texts(Window window, string? within = null) =>
        (within is null ? window : window.FindControl<Control>(within)!)
            .GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text);

    // Runs what is queued, then lays out and renders, so hit tests see the current layout.
    public static void Settle()
    {
        for (var i = 0; i < 2; i++)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        }
        Dispatcher.UIThread.RunJobs();
    }

    // The view model's commands run their network work without being awaited.
    public static async Task Until(Func<bool> done, string what = "timed out")
    {
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(15);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, what);
            await Task.Delay(50);
            Settle();
        }
    }
}

/*
 * Drives the main window and its real view model through headless Avalonia tests against the
 * shared ApiStand fixture. The tests cover the settings sub-screens and their switches, the links
 * handed to the desktop opener, and the support chat. Each test opens a window with OpenAsync,
 * acts through buttons and switches found in the visual tree, then checks the view model, the
 * engine's settings.json, the flag files, or the stand's recorded requests and state. Tests that
 * must survive a restart pass the same temp folder to a second OpenAsync. OpenedBy and the
 * no-opener test rewrite the process PATH and always restore it in a finally block.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Norlelio.App;
using Norlelio.App.ViewModels;
using Norlelio.Core.L10n;
using static Norlelio.Tests.App.WindowHarness;

namespace Norlelio.Tests.App;

/// <summary>
/// Issue 7, jobs 5–10: the settings sub-screens, the settings switches, the browser links and the
/// support chat, through the window with the real view model against the API stand-in. The browser
/// is the desktop's opener (xdg-open on PATH), replaced here by a script that records the URL.
/// </summary>
public sealed class WindowJobsB(ApiStand stand) : IClassFixture<ApiStand>
{
    /// <summary>
    /// Image bytes written into the support tests' picture files, so the attach step sees real
    /// image content. The oversize file in the size test also starts with them.
    /// </summary>
    static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
    /// <summary>
    /// A second image type, so the first pick holds one accepted file per type and the list can be
    /// checked by the names a.png and b.jpg.
    /// </summary>
    static readonly byte[] Jpeg = Convert.FromBase64String(
        "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDABsSFBcUERsXFhceHBsgKEIrKCUlKFE6PTBCYFVlZF9VXVtqeJmBanGQc1tdhbWGkJ6jq62rZ4C8ybqmx5moq6T/" +
        "2wBDARweHigjKE4rK06kbl1upKSkpKSkpKSkpKSkpKSkpKSkpKSkpKSkpKSkpKSkpKSkpKSkpKSkpKSkpKSkpKSkpKT/wAARCAACAAIDASIAAhEBAxEB/8QAFQAB" +
        "AQAAAAAAAAAAAAAAAAAAAAX/xAAUEAEAAAAAAAAAAAAAAAAAAAAA/8QAFQEBAQAAAAAAAAAAAAAAAAAAAwb/xAAUEQEAAAAAAAAAAAAAAAAAAAAA/9oADAMBAAIR" +
        "AxEAPwCEApAv/9k=");

    [AvaloniaFact]
    public async Task Bypass_SwitchSavesOnTheServer_RangesReachTheEngine_SinceOnTheNextRead_ForcedByANode()
    {
        // A fresh folder per test, so settings.json and the flag files come only from this run,
        // and the second OpenAsync on the same folder reads what the first one left.
        var folder = Directory.CreateTempSubdirectory("norlelio-bypass-").FullName;
        var (window, vm) = await OpenAsync(stand, folder);
        // On by default: the stand-in's list went to the engine as exclusions.
        Assert.Contains("198.51.100.0/24", Engine(folder).GetProperty("SplitIpsViaDevice").GetProperty("Excludes").GetString());

        await OpenSettingsScreen(window, vm.OpenBypassCommand);
        // The switch's long label wraps at the window's default width instead of running off it.
        var label = Switch(window, "BypassScreen").GetVisualDescendants().OfType<TextBlock>().First();
        // TextLayout.Width is the measured width of the laid-out text. If it exceeded the
        // control's bounds, the label would be clipped rather than wrapped.
        Assert.True(label.TextLayout.Width <= label.Bounds.Width, label.Text);
        await Flip(Switch(window, "BypassScreen"));
        // Polls the stand's operator view because the save to the server is asynchronous.
        // TryGetProperty tolerates bypassEnabled being absent until the first save lands.
        await UntilAsync(async () => (await stand.OperatorAsync(vm.Token, "GET", "")).GetProperty("state")
            .TryGetProperty("bypassEnabled", out var saved) && saved.ValueKind == JsonValueKind.False, "the choice did not reach the server");
        // The engine file is written separately from the server save, so this waits on its own for
        // UseIpViaDevice to turn false.
        await Until(() => !Engine(folder).GetProperty("UserSettings").GetProperty("SplitTunneling").GetProperty("UseIpViaDevice").GetBoolean());
        window.Close();

        // A cached list older than the server's is asked for with its hash.
        var cache = Path.Combine(AppFolder.Path(), "bypass.json");
        // Swaps the stored hash for a made-up one by plain text replacement, keeping the rest of
        // the cached list as it was. The hash is first read from the parsed JSON so the
        // replacement hits exactly that value.
        File.WriteAllText(cache, File.ReadAllText(cache).Replace(
            JsonDocument.Parse(File.ReadAllText(cache)).RootElement.GetProperty("hash").GetString()!, "0ld0ld"));
        (window, vm) = await OpenAsync(stand, folder);
        // The stand records every request path, so the query string shows the app sent the cache's
        // hash as since.
        await Until(() => stand.Requests.Any(r => r.Contains("/api/app/bypass/ranges?since=0ld0ld")), "no read since the cached hash");
        // The server's answer replaced the cache, so the made-up hash is gone from the file.
        Assert.NotEqual("0ld0ld", JsonDocument.Parse(File.ReadAllText(cache)).RootElement.GetProperty("hash").GetString());
        await OpenSettingsScreen(window, vm.OpenBypassCommand);
        // The off choice saved before the restart is read back, even though the cached list was
        // refreshed.
        Assert.False(Switch(window, "BypassScreen").IsChecked);
        // Both screens are closed so ForcedByNode starts from the main screen, where the node
        // picker button lives.
        await Click(ButtonFor(window, vm.CloseBypassCommand));
        await Click(ButtonFor(window, vm.CloseSettingsCommand));

        // A node that bypasses on its own shows the switch on, locked, with the reason.
        await ForcedByNode(window, vm, n => n.Bypass, vm.OpenBypassCommand, "BypassScreen", vm.Strings["bypass.forced"]);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Protocol_SwitchSavesTheEngineSetting_AMaskingNodeShowsItForced()
    {
        var folder = Directory.CreateTempSubdirectory("norlelio-masking-").FullName;
        var (window, vm) = await OpenAsync(stand, folder);

        await OpenSettingsScreen(window, vm.OpenProtocolCommand);
        Assert.DoesNotContain(vm.Strings["protocol.forced"], Texts(window, "ProtocolScreen"));
        await Flip(Switch(window, "ProtocolScreen"));
        // Checked without polling, so the engine file must already be written once Flip has
        // yielded and settled.
        Assert.True(Engine(folder).GetProperty("UserSettings").GetProperty("UseTcpProxy").GetBoolean());
        await Flip(Switch(window, "ProtocolScreen"));
        Assert.False(Engine(folder).GetProperty("UserSettings").GetProperty("UseTcpProxy").GetBoolean());
        await Click(ButtonFor(window, vm.CloseProtocolCommand));
        await Click(ButtonFor(window, vm.CloseSettingsCommand));

        // Same check as in the bypass test, with a masking node and the protocol screen's reason
        // text.
        await ForcedByNode(window, vm, n => n.Masking, vm.OpenProtocolCommand, "ProtocolScreen", vm.Strings["protocol.forced"]);
        window.Close();
    }

    [AvaloniaFact]
    public async Task YoutubeFilter_ShowsUnavailable_AndSwitchingOnShowsTheFailure()
    {
        // No folder given, so none of this test's state is read back later.
        var (window, vm) = await OpenAsync(stand);

        await OpenSettingsScreen(window, vm.OpenYoutubeFilterCommand);
        Assert.Contains(vm.Strings["ytfilter.unavailable"], Texts(window, "YoutubeFilterScreen"));
        var toggle = Switch(window, "YoutubeFilterScreen");
        await Flip(toggle);
        // The engine refuses the filter, and the failure text appears on the screen itself, not
        // only in the view model.
        Assert.Contains(L.Get("ytfilter.failed"), Texts(window, "YoutubeFilterScreen"));
        // The switch reads what the engine applied: off.
        Assert.False(toggle.IsChecked);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Settings_SwitchesAreSavedAndReadOnTheNextStart_VersionShown_PrivacyOpens()
    {
        var folder = Directory.CreateTempSubdirectory("norlelio-settings-").FullName;
        var (window, vm) = await OpenAsync(stand, folder);

        await Click(ButtonFor(window, vm.OpenSettingsCommand));
        // The expected line is built the same way the screen builds it: the assembly's version,
        // trimmed, put into the settings.version format.
        Assert.Contains(L.Format("settings.version", AppVersion.Trim(AppVersion.Of(typeof(MainWindow).Assembly))),
            Texts(window, "SettingsScreen"));
        // Both switches are flipped from their defaults, and the files then read off and on. So
        // launch-at-login starts on and auto-connect starts off.
        await Flip(Switch(window, "SettingsScreen", vm.Strings["settings.launch"]));
        await Flip(Switch(window, "SettingsScreen", vm.Strings["settings.autoconnect"]));
        Assert.Equal("off", File.ReadAllText(Path.Combine(folder, "autostart.txt")));
        Assert.Equal("on", File.ReadAllText(Path.Combine(folder, "autoconnect.txt")));
        Assert.Equal("https://vpn-vendor.example/privacy", await OpenedBy(window, vm.OpenPrivacyCommand));
        window.Close();

        // Without access the auto-connect at start stands back, so the next start only reads.
        await stand.OperatorAsync(vm.Token, "PUT", "/access", new { access = "expired" });
        (window, vm) = await OpenAsync(stand, folder);
        await Click(ButtonFor(window, vm.OpenSettingsCommand));
        // Both values come back from the files after the restart, although the expired access
        // stops the auto-connect from running.
        Assert.False(Switch(window, "SettingsScreen", vm.Strings["settings.launch"]).IsChecked);
        Assert.True(Switch(window, "SettingsScreen", vm.Strings["settings.autoconnect"]).IsChecked);
        window.Close();
    }

    [AvaloniaFact]
    public async Task PayCabinetUpdate_OpenTheirLinks_AndWithoutAnOpenerTheBannerSaysSo()
    {
        var (window, vm) = await OpenAsync(stand);

        // Only the prefixes are checked, so the exact paths can change without breaking the test.
        Assert.StartsWith("https://t.me/", await OpenedBy(window, vm.PayCommand));
        Assert.StartsWith("https://", await OpenedBy(window, vm.OpenCabinetCommand));
        // The stand-in's manifest names a newer build.
        await Until(() => vm.HasUpdate);
        Assert.Contains(vm.UpdateText, Texts(window, "MainScreen"));
        // UpdateText must carry the version number named in the manifest, not just a generic
        // notice.
        Assert.Contains("99.0.0", vm.UpdateText);
        Assert.Equal("https://vpn-vendor.example/download", await OpenedBy(window, vm.OpenDownloadCommand));
        // Paying happens elsewhere: the link leaves the account unpaid.
        Assert.Equal("free", (await stand.OperatorAsync(vm.Token, "GET", "")).GetProperty("state").GetProperty("access").GetString());

        // Saved so the finally block can put PATH back even if the wait below fails.
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            // An empty folder as the whole PATH leaves no xdg-open to find. Opening the cabinet
            // then has to end in HasError rather than throw out of the test.
            Environment.SetEnvironmentVariable("PATH", Directory.CreateTempSubdirectory("norlelio-nopener-").FullName);
            await Click(ButtonFor(window, vm.OpenCabinetCommand));
            await Until(() => vm.HasError);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        // Single also proves the main screen has exactly one banner, and that it is shown.
        Assert.True(Panel(window, "MainScreen").GetVisualDescendants().OfType<Border>()
            .Single(b => b.Classes.Contains("banner")).IsEffectivelyVisible);
        Assert.Contains(vm.ErrorMessage, Texts(window, "MainScreen"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task SupportChat_GreetsSendsPicturesAndDiagnostics_AndAReplyMarksTheClosedChat()
    {
        var (window, vm) = await OpenAsync(stand);
        var pictures = Directory.CreateTempSubdirectory("norlelio-pictures-").FullName;
        // Writes one file into the temp folder and returns its full path for the pick queue.
        string Put(string name, byte[] data)
        {
            var path = Path.Combine(pictures, name);
            File.WriteAllBytes(path, data);
            return path;
        }
        // Each attach click takes the next pick from the queue, so the order here matches the
        // order of the clicks. A third click would throw on the empty queue.
        var picks = new Queue<string[]>([
            [Put("a.png", Png), Put("b.jpg", Jpeg), Put("notes.txt", "just text"u8.ToArray())],
            [Put("c.png", Png), Put("d.png", Png)],
        ]);
        // Replaces the file dialog, so picking needs no user and returns these paths.
        vm.PickPictureFiles = () => Task.FromResult<string[]?>(picks.Dequeue());

        await Click(ButtonFor(window, vm.OpenSupportCommand));
        // The greeting loads asynchronously when the chat opens. Waiting for the busy flag to drop
        // avoids reading it too early.
        await Until(() => !vm.IsSupportBusy);
        Assert.NotEmpty(vm.SupportGreeting);
        Assert.Contains(vm.SupportGreeting, Texts(window, "SupportScreen"));
        await Send(window, vm, "first words");

        // Two pictures and a text file: the file is refused with its message.
        await Click(ButtonFor(window, vm.AttachSupportCommand));
        // Refusing one file does not drop the rest of the pick: a.png and b.jpg stay, in pick
        // order.
        await Until(() => vm.SupportError == L.Get("support.attach.not_image"));
        Assert.Equal(new[] { "a.png", "b.jpg" }, vm.SupportPictures.Select(p => p.Name));
        Assert.Contains(vm.SupportError, Texts(window, "SupportScreen"));
        // Two more: the third is taken, the fourth refused, and the button goes off.
        await Click(ButtonFor(window, vm.AttachSupportCommand));
        // Worked case: with 2 attached and a limit of 3, c.png is taken as the third and d.png is
        // refused with too_many, which formats the limit 3 into its text.
        await Until(() => vm.SupportPictures.Count == 3);
        Assert.Contains(L.Format("support.attach.too_many", 3), Texts(window, "SupportScreen"));
        Assert.False(ButtonFor(window, vm.AttachSupportCommand).IsEffectivelyEnabled);
        // The remove button is told apart by its dangerIcon class and its CommandParameter, the
        // PendingPicture named c.png. Removing it brings the count back to 2.
        await Click(Realized<Button>(window, "PictureList")
            .Single(b => b.Classes.Contains("dangerIcon") && (b.CommandParameter as PendingPicture)?.Name == "c.png"));
        // Send also asserts that the pending list empties once the message is in the chat.
        var withPictures = await Send(window, vm, "two pictures");
        Assert.Equal(new[] { "a.png", "b.jpg" }, withPictures.Attachments.Select(a => a.Name));
        // Their previews fill the tiles of the bubble.
        await Until(() => Bubble(window, "two pictures").GetVisualDescendants().OfType<Image>()
            .Count(i => i.Source is not null && i.IsEffectivelyVisible) == 2, "no previews in the bubble");

        await Click(ButtonFor(window, vm.AttachDiagnosticsCommand));
        // The diagnostics file joins the next message under this fixed name.
        Assert.Contains("диагностика.txt", (await Send(window, vm, "with logs")).Attachments.Select(a => a.Name));

        // A reply while the chat is closed marks the support button at the next account refresh.
        await Click(ButtonFor(window, vm.CloseSupportCommand));
        // Adds an operator message on the stand, as the other side of the chat would.
        await stand.OperatorAsync(vm.Token, "POST", "/messages", new { author = "operator", body = "We are on it" });
        // Asks for an early account refresh instead of waiting for the regular one.
        vm.RefreshSoon();
        // The unread mark is found by shape, as a visible Ellipse 8 wide on the main screen, not
        // by name.
        await Until(() => Panel(window, "MainScreen").GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Ellipse>()
            .Any(e => e.IsEffectivelyVisible && e.Width == 8), "no unread mark");
        await Click(ButtonFor(window, vm.OpenSupportCommand));
        await Until(() => Texts(window, "SupportList").Contains("We are on it"));
        // Opening the chat and showing the reply clears the unread flag.
        Assert.False(vm.HasSupportReply);
        window.Close();
    }

    [AvaloniaFact]
    public async Task SupportPictures_OverTheSizeLimitOrUnreadable_AreRefused_TheRestOfThePickStays()
    {
        var (window, vm) = await OpenAsync(stand);
        var folder = Directory.CreateTempSubdirectory("norlelio-pictures-").FullName;
        var big = Path.Combine(folder, "big.png");
        // A PNG header, so only the size can refuse it.
        File.WriteAllBytes(big, [.. Png, .. new byte[2 * 1024 * 1024]]);
        var small = Path.Combine(folder, "small.png");
        File.WriteAllBytes(small, Png);
        // gone.png is never written, so the second pick names a path that cannot be read.
        var picks = new Queue<string[]>([[big, small], [Path.Combine(folder, "gone.png")]]);
        vm.PickPictureFiles = () => Task.FromResult<string[]?>(picks.Dequeue());

        await Click(ButtonFor(window, vm.OpenSupportCommand));
        await Until(() => !vm.IsSupportBusy);
        await Click(ButtonFor(window, vm.AttachSupportCommand));
        // big.png is refused and small.png kept from the same pick, so the count settles at 1.
        await Until(() => vm.SupportPictures.Count == 1);
        Assert.Equal("small.png", vm.SupportPictures[0].Name);
        Assert.Contains(L.Get("support.attach.too_large"), Texts(window, "SupportScreen"));
        await Click(ButtonFor(window, vm.AttachSupportCommand));
        await Until(() => vm.SupportError == L.Format("support.attach.unreadable", "gone.png"));
        Assert.Contains(vm.SupportError, Texts(window, "SupportScreen"));
        // The unreadable file adds nothing and removes nothing: small.png is still the only
        // picture.
        Assert.Single(vm.SupportPictures);
        window.Close();
    }

    // ---- helpers ----

    static async Task OpenSettingsScreen(Window window, System.Windows.Input.ICommand open)
    {
        // Every window here is opened with a MainViewModel as its DataContext, so the cast holds.
        var vm = (MainViewModel)window.DataContext!;
        await Click(ButtonFor(window, vm.OpenSettingsCommand));
        await Click(ButtonFor(window, open));
    }

    /// <summary>
    /// Single throws when no switch or more than one switch matches. With a title, Equals compares
    /// it to the switch's Content, which picks one of several switches on a screen.
    /// </summary>
    static ToggleSwitch Switch(Window window, string screen, string? title = null) =>
        Panel(window, screen).GetVisualDescendants().OfType<ToggleSwitch>()
            .Single(t => title is null || Equals(t.Content, title));

    // What a click on the switch does: it flips, and the binding writes the view model.
    static async Task Flip(ToggleSwitch toggle)
    {
        // Settles first so the visibility and enabled checks see the current layout.
        Settle();
        Assert.True(toggle.IsEffectivelyVisible && toggle.IsEffectivelyEnabled, $"switch {toggle.Content} is not usable");
        // IsChecked is bool?, and != true maps both null and false to true, and true to false.
        toggle.IsChecked = toggle.IsChecked != true;
        // Yields so the binding's write and any continuations it starts can run before the next
        // settle.
        await Task.Yield();
        Settle();
    }

    static async Task PickNode(Window window, MainViewModel vm, Func<VpnNode, bool> which)
    {
        await Click(ButtonFor(window, vm.OpenNodePickerCommand));
        // First throws if no node in the options matches the predicate.
        var node = vm.NodeOptions.Select(o => o.Node).First(which);
        // The list button is matched by reference to that node object through CommandParameter.
        await Click(Realized<Button>(window, "NodeList").Single(b => ReferenceEquals(b.CommandParameter, node)));
        // Waits for the picker to close and for the selection to reach the node, compared by
        // Location.
        await Until(() => !vm.IsPickingNode && vm.SelectedNode?.Location == node.Location);
    }

    // Picks the node, then finds the screen's switch on and locked, with the reason shown.
    static async Task ForcedByNode(Window window, MainViewModel vm, Func<VpnNode, bool> which,
        System.Windows.Input.ICommand open, string screen, string reason)
    {
        await PickNode(window, vm, which);
        await OpenSettingsScreen(window, open);
        var locked = Switch(window, screen);
        Assert.True(locked.IsChecked);
        // Locked means the switch shows on but is disabled.
        Assert.False(locked.IsEffectivelyEnabled);
        Assert.Contains(reason, Texts(window, screen));
    }

    // The engine's saved settings, as VpnController keeps them in the app folder.
    static JsonElement Engine(string folder) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "settings.json"))).RootElement;

    // Clicks the button with an xdg-open first on PATH that records the URL it is handed.
    static async Task<string> OpenedBy(Window window, System.Windows.Input.ICommand command)
    {
        // A new folder per call, so a log file from an earlier call can never answer this one.
        var bin = Directory.CreateTempSubdirectory("norlelio-opener-").FullName;
        var log = Path.Combine(bin, "opened.txt");
        var opener = Path.Combine(bin, "xdg-open");
        // The script writes to a .part file, then renames it, so File.Exists never sees a
        // half-written URL.
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" > '{log}.part' && mv '{log}.part' '{log}'\n");
        // The script needs the execute bit before the shell will run it.
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            // Prepended so this xdg-open is found before any real one on PATH.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            await Click(ButtonFor(window, command));
            // Either outcome ends the wait: a written log, or an error raised by the view model.
            await Until(() => File.Exists(log) || ((MainViewModel)window.DataContext!).HasError, "nothing opened");
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        // The view model's error message becomes the failure text, so a failed open explains
        // itself.
        Assert.False(((MainViewModel)window.DataContext!).HasError, ((MainViewModel)window.DataContext!).ErrorMessage);
        // Trim drops the newline that echo appends.
        return File.ReadAllText(log).Trim();
    }

    static async Task<SupportRow> Send(Window window, MainViewModel vm, string text)
    {
        // The draft is set on the view model directly, skipping typing into the text box.
        vm.SupportDraft = text;
        await Click(ButtonFor(window, vm.SendSupportCommand));
        // Messages are matched by body text, so two sends with the same text in one test would
        // make the Single below throw.
        await Until(() => vm.SupportMessages.Any(m => m.Body == text), "not sent");
        Assert.Empty(vm.SupportPictures);
        return vm.SupportMessages.Single(m => m.Body == text);
    }

    /// <summary>
    /// A bubble is a realized Border with the bubble class that contains a TextBlock with exactly
    /// this text.
    /// </summary>
    static Border Bubble(Window window, string text) =>
        Realized<Border>(window, "SupportList").Single(b => b.Classes.Contains("bubble")
            && b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    static async Task UntilAsync(Func<Task<bool>> done, string what)
    {
        // A 15-second deadline, counted from the first call.
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(15);
        while (!await done())
        {
            // The deadline is checked only after a false result, so a condition that is already
            // true passes at once.
            Assert.True(DateTime.UtcNow < until, what);
            await Task.Delay(100);
            // Settles between polls so layout and bindings catch up before the next check.
            Settle();
        }
    }
}

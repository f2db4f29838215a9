/*
 * Drives the real main window and view model through Avalonia's headless runner against the shared
 * ApiStand, covering start-up, accounts, login codes, server picking, languages, offline errors
 * and closing. Window tests share one stand through the class fixture, so they count its logged
 * requests before and after an action instead of trusting absolute numbers. A test that needs
 * saved files gets its own empty folder, and it reopens the window on that folder to check what
 * outlives a restart. A second class launches the built program as separate processes to check
 * single-instance hand-off, the refusal without pinning, and autostart.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Norlelio.App.ViewModels;
using Norlelio.Core.L10n;
using Norlelio.Vpn;
using static Norlelio.Tests.App.WindowHarness;

namespace Norlelio.Tests.App;

/// <summary>
/// Issue 7, jobs 1–4 and 11–13: start-up, accounts, login links, servers, language, offline errors
/// and closing, through the window with the real view model against the API stand-in.
/// </summary>
public sealed partial class WindowJobsA(ApiStand stand) : IClassFixture<ApiStand>
{
    /// <summary>
    /// Each call gives an empty, uniquely named folder, so a stored token, node pick or language
    /// from one test never reaches another.
    /// </summary>
    static string NewFolder() => Directory.CreateTempSubdirectory("norlelio-jobs-a-").FullName;

    /// <summary>
    /// The count only grows as long as the fixture lives, so callers compare it with a value taken
    /// before their own action.
    /// </summary>
    int AccountsCreated() => stand.Requests.Count(r => AccountCreation().IsMatch(r));

    // Job 1.
    [AvaloniaFact]
    public async Task FirstStart_CreatesAndStoresAnAccount_TheNextStartReusesIt()
    {
        var folder = NewFolder();
        // Taken before opening, because earlier tests on the same stand have already created
        // accounts.
        var created = AccountsCreated();
        var (window, vm) = await OpenAsync(stand, folder);

        Assert.True(AccountToken.IsValid(vm.Token));
        Assert.Equal(created + 1, AccountsCreated());
        // The window must have stored the token it shows in account.bin of its folder.
        Assert.Equal(vm.Token, new AesSecretTokenStore(Path.Combine(folder, "account.bin")).Read());
        var main = Texts(window, "MainScreen").ToList();
        Assert.Contains(vm.Token, main);
        Assert.Contains(vm.StatusDetail, main);
        Assert.Contains(vm.SelectedNodeLabel, main);
        var token = vm.Token;
        window.Close();

        (window, vm) = await OpenAsync(stand, folder);
        Assert.Equal(token, vm.Token);
        Assert.Equal(created + 1, AccountsCreated());
        window.Close();
    }

    // The error path job 1 rests on: a stored token the server no longer knows.
    [AvaloniaFact]
    public async Task StoredTokenTheServerForgot_IsReplacedByANewAccount()
    {
        var folder = NewFolder();
        var store = new AesSecretTokenStore(Path.Combine(folder, "account.bin"));
        // A well-formed token that the stand never issued, so every account call for it answers
        // unknown_token.
        store.Write("Forgotten123");

        var (window, vm) = await OpenAsync(stand, folder);

        Assert.NotEqual("Forgotten123", vm.Token);
        Assert.True(AccountToken.IsValid(vm.Token));
        // The new token must overwrite the forgotten one on disk, not just replace it in memory.
        Assert.Equal(vm.Token, store.Read());
        Assert.Contains(vm.Token, Texts(window, "MainScreen"));
        Assert.False(vm.HasError, vm.ErrorMessage);
        window.Close();
    }

    // Job 2.
    [AvaloniaFact]
    public async Task Accounts_AddByToken_RefuseBadOnes_SwitchBack_ForgetOnlyOnYes()
    {
        var folder = NewFolder();
        var (window, vm) = await OpenAsync(stand, folder);
        // The first account's plan text tells it apart from the paid account added below.
        var (first, freePlan) = (vm.Token, vm.StatusDetail);
        var other = await stand.CreateAccountAsync();
        // Paying the second account makes its StatusDetail differ from freePlan, which is what the
        // switch waits for.
        await stand.OperatorAsync(other, "PUT", "/access", new { access = "paid", planName = "Year", planCode = "year", days = 30 });

        await Click(ButtonFor(window, vm.OpenAccountPickerCommand));
        var box = Panel(window, "AccountPickerScreen").GetVisualDescendants().OfType<TextBox>().Single();
        // A malformed token must leave the add button disabled; Settle lets the bindings catch up
        // before the check.
        box.Text = "abc-12";
        Settle();
        Assert.False(ButtonFor(window, vm.AddAccountCommand).IsEffectivelyEnabled);
        // A well-formed but unknown token reaches the server and must show the localized
        // unknown-token message on the picker.
        box.Text = "Unknown12345";
        await Click(ButtonFor(window, vm.AddAccountCommand));
        await Until(() => vm.HasAccountError);
        Assert.Contains(L.Get("error.login.unknown.token"), Texts(window, "AccountPickerScreen"));
        box.Text = other;
        await Click(ButtonFor(window, vm.AddAccountCommand));
        // Waits until the token has switched, the picker has closed and the paid plan's state has
        // arrived.
        await Until(() => vm.Token == other && !vm.IsPickingAccount && vm.StatusDetail != freePlan);
        Assert.Contains(vm.StatusDetail, Texts(window, "MainScreen"));

        await OpenAccounts(window, vm);
        // Account rows reuse the nodeRow class; the row is found by the token in its AccountOption
        // parameter.
        await Click(Realized<Button>(window, "AccountList")
            .Single(b => b.Classes.Contains("nodeRow") && b.CommandParameter is AccountOption { Token: var t } && t == first));
        await Until(() => vm.Token == first && !vm.IsPickingAccount && vm.StatusDetail == freePlan);

        await OpenAccounts(window, vm);
        // Only one trash icon is visible, and the confirm question below shows it belongs to the
        // other account, not the current one.
        Button Trash() => Realized<Button>(window, "AccountList").Single(b => b.Classes.Contains("dangerIcon") && b.IsEffectivelyVisible);
        await Click(Trash());
        Assert.Contains(other, vm.ConfirmQuestion);
        // Answering no must keep both accounts.
        await Click(ButtonFor(window, vm.ConfirmNoCommand));
        Assert.Equal(2, vm.AccountOptions.Count);
        await Click(Trash());
        await Click(ButtonFor(window, vm.ConfirmYesCommand));
        await Until(() => vm.AccountOptions.Count == 1);
        // After yes, the list saved on disk must hold only the first account.
        Assert.Equal([first], new AesSecretAccountList(Path.Combine(folder, "accounts.bin")).Tokens());
        window.Close();
    }

    /// <summary>
    /// Opens the account picker and waits until every row's Detail has loaded, so later clicks and
    /// counts see the full list.
    /// </summary>
    static async Task OpenAccounts(Window window, MainViewModel vm)
    {
        await Click(ButtonFor(window, vm.OpenAccountPickerCommand));
        await Until(() => vm.AccountOptions.All(o => o.Detail is not null));
    }

    // Job 3 in the window, and its error path: a code the server does not (or no longer) know.
    [AvaloniaFact]
    public async Task LoginCode_AsksThenSignsIn_AUsedCodeShowsTheServersMessage()
    {
        var (window, vm) = await OpenAsync(stand);
        var other = await stand.CreateAccountAsync();
        // The operator route issues a one-time login code for the other account.
        var code = (await stand.OperatorAsync(other, "POST", "/login-code")).GetProperty("code").GetString()!;

        await ClaimAnsweringYes(window, vm, code);
        Assert.Equal(other, vm.Token);
        Assert.Contains(other, Texts(window, "MainScreen"));

        // The stand removes a code on its first claim, so the second claim is refused; the token
        // must stay as it was.
        await ClaimAnsweringYes(window, vm, code);
        // The banner must carry the server's own refusal text in the current language.
        Assert.Equal(await ServerRefusal(code, Localization.Current), vm.ErrorMessage);
        Assert.Contains(vm.ErrorMessage, Texts(window, "MainScreen"));
        Assert.Equal(other, vm.Token);
        window.Close();
    }

    /// <summary>
    /// The claim cannot finish until the confirm dialog is answered, so it starts unawaited, the
    /// dialog's visibility is checked, yes is clicked, and only then is the claim awaited.
    /// </summary>
    static async Task ClaimAnsweringYes(Window window, MainViewModel vm, string code)
    {
        var claim = vm.ClaimLoginCodeAsync(code);
        Settle();
        Assert.True(Panel(window, "ConfirmDialog").IsEffectivelyVisible);
        await Click(ButtonFor(window, vm.ConfirmYesCommand));
        await claim;
    }

    // What the stand-in answers a claim of this code in that language.
    async Task<string> ServerRefusal(string code, string language)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add(ApiTransport.LanguageHeader, language);
        var answer = await http.PostAsJsonAsync(new Uri(stand.Url, "/api/app/login/claim"), new { code });
        return JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement.GetProperty("message").GetString()!;
    }

    // Job 4.
    [AvaloniaFact]
    public async Task Servers_ListAutoAndEveryNode_MeasureEachRow_KeepThePickAcrossARestart()
    {
        var folder = NewFolder();
        var (window, vm) = await OpenAsync(stand, folder);
        // The node names come from the operator view of the same account, so the rows can be
        // checked against what the server sends.
        var names = (await stand.OperatorAsync(vm.Token, "GET", "")).GetProperty("state").GetProperty("nodes")
            .EnumerateArray().Select(n => n.GetProperty("name").GetString()).ToList();

        await Click(ButtonFor(window, vm.OpenNodePickerCommand));
        var rows = Texts(window, "NodeList").ToList();
        Assert.True(vm.NodeOptions[0].Node.IsAuto);
        Assert.Contains(vm.NodeOptions[0].Node.Title, rows);
        Assert.All(names, n => Assert.Contains(n, rows));
        // Every row after the Auto entry must show a flag or a badge.
        Assert.All(vm.NodeOptions.Skip(1), o => Assert.True(o.HasFlag || o.HasBadge, o.Title));

        await Click(ButtonFor(window, vm.MeasureLatencyCommand));
        // Waits for measuring to end and for every real node row to carry a latency.
        await Until(() => !vm.IsMeasuring && vm.NodeOptions.Skip(1).All(o => o.HasLatency));
        rows = [.. Texts(window, "NodeList")];
        Assert.All(vm.NodeOptions.Skip(1), o => Assert.Contains(o.LatencyText, rows));
        // The stand-in's node port answers, so its nodes show a time.
        Assert.Contains(rows, t => Regex.IsMatch(t ?? "", @"^\d+ мс$"));

        // Any real node other than the current pick, so the selection has to change.
        var pick = vm.NodeOptions.First(o => !o.Node.IsAuto && !o.IsSelected).Node;
        await Click(Realized<Button>(window, "NodeList").Single(b => ReferenceEquals(b.CommandParameter, pick)));
        await Until(() => !vm.IsPickingNode);
        // The pick is saved as the node's Location in node.txt.
        Assert.Equal(pick.Location, File.ReadAllText(Path.Combine(folder, "node.txt")).Trim());
        window.Close();

        (window, vm) = await OpenAsync(stand, folder);
        Assert.Equal(pick.Location, vm.SelectedNode?.Location);
        Assert.Contains(pick.Title, Texts(window, "MainScreen"));
        window.Close();
    }

    // Job 11 (and issue 6): Russian on a first start, then every language on every screen, with
    // no catalog key and, outside Russian, no Russian word left; the API hears the language; the
    // choice outlives a restart.
    [AvaloniaFact]
    public async Task Language_EachChoiceRewordsEveryScreenAndTheApi_AndOutlivesARestart()
    {
        // Localization and the UI culture are process-wide, so both are saved here and restored in
        // finally for the tests that follow.
        var (previous, culture) = (Localization.Current, CultureInfo.CurrentUICulture);
        try
        {
            // A system language the app does not carry, so the first start falls to its default.
            CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
            var folder = NewFolder();
            var file = Path.Combine(folder, "language.txt");
            // Keeps the language choice in this test's own file, so the restart below reads only
            // what this test saved.
            Localization.Use(new FileLanguageStore(file));
            var (window, vm) = await OpenAsync(stand, folder);
            Assert.Equal("ru", Localization.Current);
            Assert.Contains(L.Get("main.status.unprotected"), Texts(window, "MainScreen"));
            // Measuring first brings latency texts onto the node list, so the Cyrillic check below
            // also covers them.
            await Click(ButtonFor(window, vm.OpenNodePickerCommand));
            await Click(ButtonFor(window, vm.MeasureLatencyCommand));
            await Until(() => !vm.IsMeasuring);
            await Click(ButtonFor(window, vm.CloseNodePickerCommand));

            foreach (var language in Localization.Languages.Where(l => l != "ru"))
            {
                // Each choice must be written to language.txt at once.
                await Choose(window, vm, language);
                Assert.Equal(language, File.ReadAllText(file).Trim());
                await Click(ButtonFor(window, vm.OpenNodePickerCommand));
                var shown = Shown(window);
                // No text may look like a raw catalog key, meaning a translation fell through.
                Assert.DoesNotContain(shown, t => RawKey().IsMatch(t));
                // The latency unit is Russian in every language by the code's design.
                Assert.DoesNotContain(shown, t => Cyrillic().IsMatch(t) && t != LanguageNames.Of("ru") && !t.EndsWith(" мс"));
                await Click(ButtonFor(window, vm.CloseNodePickerCommand));
                // A made-up code is refused by the server; the refusal has to arrive in the chosen
                // language, which shows the app sends its language with each request.
                await ClaimAnsweringYes(window, vm, "NoSuchCode1");
                Assert.Equal(await ServerRefusal("NoSuchCode1", language), vm.ErrorMessage);
                // Dismissing keeps the banner from carrying over into the next language's checks.
                await Click(ButtonFor(window, vm.DismissErrorCommand));
            }
            window.Close();

            Localization.Use(new FileLanguageStore(file));
            (window, vm) = await OpenAsync(stand, folder);
            // The loop's last choice is expected to be zh-Hans and must survive the restart.
            Assert.Equal("zh-Hans", Localization.Current);
            Assert.Contains(L.Get("main.status.unprotected"), Texts(window, "MainScreen"));
            await Choose(window, vm, "ru");
            await ClaimAnsweringYes(window, vm, "NoSuchCode1");
            Assert.Equal(await ServerRefusal("NoSuchCode1", "ru"), vm.ErrorMessage);
            // Russian must differ from English here; otherwise the check above would pass even if
            // the language were ignored.
            Assert.NotEqual(await ServerRefusal("NoSuchCode1", "en"), vm.ErrorMessage);
            window.Close();
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
            Localization.Choose(previous);
        }
    }

    static async Task Choose(Window window, MainViewModel vm, string language)
    {
        await Click(ButtonFor(window, vm.OpenSettingsCommand));
        await Click(ButtonFor(window, vm.OpenLanguageCommand));
        // The row is found by the code in its LanguageOption parameter.
        await Click(Realized<Button>(window, "LanguageList").Single(b => b.CommandParameter is LanguageOption { Code: var c } && c == language));
        // The choice takes effect as soon as the row is clicked, before any screen is closed.
        Assert.Equal(language, Localization.Current);
        await Click(ButtonFor(window, vm.CloseLanguageCommand));
        await Click(ButtonFor(window, vm.CloseSettingsCommand));
    }

    // Every text the window holds, on shown and hidden screens alike.
    static List<string> Shown(Window window) =>
    [
        .. window.GetLogicalDescendants().Concat(window.GetVisualDescendants()).Distinct()
            .SelectMany(o => o switch
            {
                TextBlock t => [t.Text],
                TextBox b => [b.PlaceholderText],
                ToggleSwitch s => [s.Content as string, s.OnContent as string, s.OffContent as string],
                ContentControl c => [c.Content as string, ToolTip.GetTip(c) as string],
                _ => Array.Empty<string?>(),
            })
            .OfType<string>().Where(t => t.Length > 0).Distinct(),
    ];

    // Job 12.
    [AvaloniaFact]
    public async Task StandInStopped_AnActionShowsTheOfflineBanner_WhichDismisses()
    {
        // A private stand, so stopping it leaves the shared fixture running for other tests.
        var gone = new ApiStand();
        await gone.InitializeAsync();
        var (window, vm) = await OpenAsync(gone);
        // Stopped only after the window has loaded, so the failure comes from the action below and
        // not from start-up.
        await gone.DisposeAsync();

        await Click(ButtonFor(window, vm.OpenCabinetCommand));
        await Until(() => vm.HasError);
        Assert.Equal(L.Get("error.offline"), vm.ErrorMessage);
        Assert.Contains(vm.ErrorMessage, Texts(window, "MainScreen"));
        await Click(ButtonFor(window, vm.DismissErrorCommand));
        // After dismissal, no visible text on the main screen may still carry the offline message.
        Assert.False(Panel(window, "MainScreen").GetVisualDescendants().OfType<TextBlock>()
            .Any(t => t.Text == L.Get("error.offline") && t.IsEffectivelyVisible));
        window.Close();
    }

    // Job 13 while idle; with the tunnel up it is WindowTests.Closing_WhileTheTunnelIsUp_….
    [AvaloniaFact]
    public async Task Closing_WhileIdle_ClosesAtOnceWithoutAsking()
    {
        var (window, vm) = await OpenAsync(stand);
        var closed = false;
        window.Closed += (_, _) => closed = true;

        window.Close();
        // Settle processes the close, so closed is already set and no confirm dialog has opened.
        Settle();
        Assert.True(closed);
        Assert.False(vm.IsConfirmOpen);
    }

    /// <summary>
    /// The trailing " - " excludes longer paths such as /api/app/account/check, so only account
    /// creation counts.
    /// </summary>
    [GeneratedRegex(@"Request starting \S+ POST \S+/api/app/account - ")]
    private static partial Regex AccountCreation();

    /// <summary>
    /// Matches two or more dot-joined lower-case parts starting with a letter, so "error.offline"
    /// matches but "Year" or "12 мс" does not.
    /// </summary>
    [GeneratedRegex(@"^[a-z][a-z0-9_]*(\.[a-z0-9_]+)+$")]
    private static partial Regex RawKey();

    [GeneratedRegex(@"\p{IsCyrillic}")]
    private static partial Regex Cyrillic();
}

/// <summary>
/// Issue 7, jobs 3 and 14 as the desktop starts the program: the built SolmeDex under a throw-away X
/// server, in this network namespace (where the single-instance name is this namespace's own).
/// </summary>
public sealed class LaunchJobsA
{
    /// <summary>
    /// HOME and XDG_DATA_HOME both point at the throw-away home, so the journal and settings land
    /// under home/NorlelioConnect, where Journal and the autostart test look.
    /// </summary>
    static Dictionary<string, string> Environment(string home) => new()
    {
        ["HOME"] = home, ["XDG_DATA_HOME"] = home, ["NORLELIO_PINNING"] = "off",
        // Nothing listens there: these runs never get as far as the API.
        ["NORLELIO_URL"] = "http://127.0.0.1:9", [ServiceFolder.EnvOverride] = Path.Combine(home, "service"),
    };

    /// <summary>
    /// The running program keeps its log open for writing, so the log is opened with
    /// FileShare.ReadWrite; before the log exists this returns an empty string, and the polling
    /// just goes on.
    /// </summary>
    static string Journal(string home)
    {
        var path = Path.Combine(home, "NorlelioConnect", "norlelio-app.log");
        if (!File.Exists(path)) return "";
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }

    // Job 3: a second launch hands its link to the copy holding the name, then exits; another
    // user's copy is not this user's, and takes no link of theirs.
    [Fact]
    public async Task SecondLaunch_HandsItsLoginLinkToTheRunningCopy_AndExits()
    {
        Netns.Require();
        const string link = "kupolconnect://login?c=Code12345";
        var theirHome = Directory.CreateTempSubdirectory("norlelio-launch-").FullName;
        // Convert.ToInt32("777", 8) is 511, full access for everyone, so the copy run as uid 65534
        // can write into this home.
        File.SetUnixFileMode(theirHome, (UnixFileMode)Convert.ToInt32("777", 8));
        // A copy run as another user holds that user's single-instance name; the launch below with
        // a link must start on its own and forward nothing.
        using (var theirs = ServiceProcess.WindowOf(65534, Environment(theirHome)))
        {
            await ServiceProcess.Until(() => Journal(theirHome).Contains("started agent="), "their window did not start:\n" + theirs.Output, 30);
            var ownHome = Directory.CreateTempSubdirectory("norlelio-launch-").FullName;
            using var own = ServiceProcess.Window(Environment(ownHome), link);
            await ServiceProcess.Until(() => Journal(ownHome).Contains("started agent="), "the window did not start:\n" + Journal(ownHome), 30);
            Assert.DoesNotContain("forwarded", Journal(ownHome));
            Assert.Equal(0, ServiceProcess.Kill(own.Pid));
            await own.Exited();
        }

        // The tests run as root: uid 0's name.
        using var running = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        // A leading NUL makes this a Linux abstract socket with no file on disk; the test takes
        // the name itself, so the next launch finds a running copy.
        running.Bind(new UnixDomainSocketEndPoint("\0solmedex-single-0"));
        running.Listen(1);
        var home = Directory.CreateTempSubdirectory("norlelio-launch-").FullName;

        using var second = ServiceProcess.Window(Environment(home), link);
        // A launch that never connects fails after 30 seconds instead of hanging the run.
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var peer = await running.AcceptAsync(limit.Token);
        // The second launch must send exactly one frame holding the link, then exit with 0.
        var frame = await ProcTransport.ReadFrameAsync(new NetworkStream(peer), limit.Token);
        Assert.Equal(link, Encoding.UTF8.GetString(frame.Span));
        Assert.Equal(0, await second.Exited());
        Assert.Contains("login link forwarded to the running app", Journal(home));
    }

    // Job 1's refusal: with no pins and no test-stand setting the window says why and ends by
    // itself (Program.Main returns 0 for the window role), not aborted from inside its start-up.
    [Fact]
    public async Task Start_WithoutPins_SaysWhyAndEnds()
    {
        Netns.Require();
        var environment = Environment(Directory.CreateTempSubdirectory("norlelio-launch-").FullName);
        // Without the pinning variable, the window has to exit with 0 and name that variable in
        // its output.
        environment.Remove("NORLELIO_PINNING");
        using var refused = ServiceProcess.Window(environment);
        Assert.Equal(0, await refused.Exited());
        Assert.Contains("NORLELIO_PINNING", refused.Output);
    }

    // Job 14: --autostart with launch at login off exits at once; with it on the window starts.
    [Fact]
    public async Task Autostart_ExitsAtOnceWhenLaunchAtLoginIsOff_ElseTheWindowStarts()
    {
        Netns.Require();
        var home = Directory.CreateTempSubdirectory("norlelio-launch-").FullName;
        // The autostart setting lives beside the journal, under home/NorlelioConnect.
        var setting = Path.Combine(Directory.CreateDirectory(Path.Combine(home, "NorlelioConnect")).FullName, "autostart.txt");
        File.WriteAllText(setting, "off");

        var watch = Stopwatch.StartNew();
        using (var off = ServiceProcess.Window(Environment(home), "--autostart"))
            Assert.Equal(0, await off.Exited());
        // With the setting off, the run must end within 15 seconds and log that it stopped,
        // without ever starting the agent.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), $"took {watch.Elapsed}");
        Assert.Contains("autostart disabled by user — exiting", Journal(home));
        Assert.DoesNotContain("started agent=", Journal(home));

        File.WriteAllText(setting, "on");
        using var on = ServiceProcess.Window(Environment(home), "--autostart");
        await ServiceProcess.Until(() => Journal(home).Contains("started agent="), "the window did not start:\n" + on.Output, 30);
        // With the setting on, the window must still be running after its agent has started.
        Assert.False(on.HasExited);
        // Ended by its own pid, so it no longer holds the single-instance name when this returns.
        Assert.Equal(0, ServiceProcess.Kill(int.Parse(Regex.Match(Journal(home), @"pid=(\d+) I app +started agent=").Groups[1].Value)));
        await on.Exited();
    }
}

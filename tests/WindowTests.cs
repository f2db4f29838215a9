/*
 * Drives the main window through headless Avalonia tests, each one opening the window and its view
 * model with OpenAsync against the shared `stand` class fixture. Each test then acts the way a
 * user would, clicking buttons found by the command they are bound to, and checks both the view
 * model's state and the texts on screen. Changes that arrive later are awaited by polling with
 * Until rather than by fixed delays. Settle is called after steps that raise a dialog and before
 * its panel is inspected. OperatorAsync and CreateAccountAsync change accounts on the server side,
 * and every test closes its window at the end.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Norlelio.App;
using Norlelio.App.ViewModels;
using Norlelio.Core.L10n;
using Norlelio.Tests.App;
using static Norlelio.Tests.App.WindowHarness;

namespace Norlelio.Tests;

/// <summary>
/// The window with the real view model as App.cs builds it, against the API stand-in on loopback.
/// Controls are reached the way a user reaches them: a button bound to the command is clicked.
/// </summary>
public sealed class WindowTests(ApiStand stand) : IClassFixture<ApiStand>
{
    // A 1x1 PNG, enough for a picture the draft accepts and the decoder reads.
    static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    [AvaloniaFact]
    public async Task MainScreen_ShowsTheFreshAccountsPlanAndLocation()
    {
        var (window, vm) = await OpenAsync(stand);

        // The token must differ from the ellipsis text, and that same string must appear somewhere
        // in the window.
        Assert.NotEqual("…", vm.Token);
        Assert.Contains(Texts(window), t => t == vm.Token);
        // A plan line from the account, not the "checking" one of an unknown account.
        Assert.NotEqual(L.Get("main.subtitle.account.checking"), vm.StatusDetail);
        Assert.Contains(Texts(window), t => t == vm.StatusDetail);
        Assert.NotNull(vm.SelectedNode);
        Assert.Contains(Texts(window), t => t == vm.SelectedNodeLabel);
        Assert.True(ButtonFor(window, vm.ToggleConnectionCommand).IsEffectivelyEnabled);

        // Access lost and back: the main button's text follows each refresh.
        var connect = ButtonFor(window, vm.ToggleConnectionCommand).Content;
        // The loop ends on "free", so afterwards the button must be back to the connect text read
        // before the loop; the check after the loop relies on this order.
        foreach (var access in new[] { "expired", "free" })
        {
            await stand.OperatorAsync(vm.Token, "PUT", "/access", new { access });
            // The test asks for a refresh here rather than waiting for one to happen on its own;
            // CanToggle is expected to be true only when access is "free".
            vm.RefreshSoon();
            await Until(() => vm.CanToggle == (access == "free"), "no refresh after access=" + access);
            Assert.Equal(vm.ActionText, ButtonFor(window, vm.ToggleConnectionCommand).Content);
        }
        Assert.Equal(connect, vm.ActionText);
        window.Close();
    }

    [AvaloniaFact]
    public async Task EveryScreen_OpensOverTheMainScreen_AndCloses()
    {
        // Each top-level screen opens over the main screen and closes again.
        var (window, vm) = await OpenAsync(stand);
        (ICommand open, string panel, ICommand close)[] screens =
        [
            (vm.OpenNodePickerCommand, "NodePickerScreen", vm.CloseNodePickerCommand),
            (vm.OpenAccountPickerCommand, "AccountPickerScreen", vm.CloseAccountPickerCommand),
            (vm.OpenSupportCommand, "SupportScreen", vm.CloseSupportCommand),
            (vm.OpenSettingsCommand, "SettingsScreen", vm.CloseSettingsCommand),
        ];
        (ICommand open, string panel, ICommand close)[] settingsScreens =
        [
            (vm.OpenProtocolCommand, "ProtocolScreen", vm.CloseProtocolCommand),
            (vm.OpenYoutubeFilterCommand, "YoutubeFilterScreen", vm.CloseYoutubeFilterCommand),
            (vm.OpenBypassCommand, "BypassScreen", vm.CloseBypassCommand),
            (vm.OpenLanguageCommand, "LanguageScreen", vm.CloseLanguageCommand),
        ];

        foreach (var (open, panel, close) in screens)
            await OpenAndClose(window, open, panel, close);
        // The sub-screens are entered from settings and stack over it.
        await Click(ButtonFor(window, vm.OpenSettingsCommand));
        // The settings sub-screens can only be entered while settings is open, so they run between
        // the settings clicks.
        foreach (var (open, panel, close) in settingsScreens)
            await OpenAndClose(window, open, panel, close);
        await Click(ButtonFor(window, vm.CloseSettingsCommand));

        // A login link always asks first; No closes the dialog and keeps the account.
        var token = vm.Token;
        // The claim task is held rather than awaited, so that the dialog it raises can be answered
        // first; it is awaited only after No has been clicked.
        var claim = vm.ClaimLoginCodeAsync("code-from-a-link");
        // Lets the window catch up before the dialog's visibility is read.
        Settle();
        Assert.True(Panel(window, "ConfirmDialog").IsEffectivelyVisible);
        Assert.Contains(Texts(window, "ConfirmDialog"), t => t == vm.ConfirmQuestion);
        await Click(ButtonFor(window, vm.ConfirmNoCommand));
        await claim;
        Assert.False(Panel(window, "ConfirmDialog").IsVisible);
        Assert.Equal(token, vm.Token);

        window.Close();
    }

    [AvaloniaFact]
    public async Task NodeRows_ListTheOptions_AndPickAServer()
    {
        var (window, vm) = await OpenAsync(stand);

        await Click(ButtonFor(window, vm.OpenNodePickerCommand));
        // Only realized buttons with the nodeRow class count; their number must equal NodeOptions,
        // so every option has exactly one row.
        var rows = Realized<Button>(window, "NodeList").Where(b => b.Classes.Contains("nodeRow")).ToList();
        Assert.Equal(vm.NodeOptions.Count, rows.Count);
        // An unselected option is picked so that the selection really changes; First throws if
        // every option is already selected.
        var pick = vm.NodeOptions.First(o => !o.IsSelected).Node;
        // The row is matched by reference, because its CommandParameter is the node object itself.
        await Click(rows.Single(b => ReferenceEquals(b.CommandParameter, pick)));
        await Until(() => !vm.IsPickingNode);
        Assert.Equal(pick.Location, vm.SelectedNode?.Location);
        Assert.Contains(Texts(window, "MainScreen"), t => t == pick.Title);

        window.Close();
    }

    [AvaloniaFact]
    public async Task AccountRows_AddAnotherByKey_AndOfferToForgetTheFirst()
    {
        var (window, vm) = await OpenAsync(stand);
        var first = vm.Token;
        // A second account is created on the server so there is another key to add.
        var other = await stand.CreateAccountAsync();

        await Click(ButtonFor(window, vm.OpenAccountPickerCommand));
        // The key is set on the view model directly instead of being typed into the field.
        vm.NewAccountToken = other;
        await Click(ButtonFor(window, vm.AddAccountCommand));
        await Until(() => vm.Token == other && !vm.IsPickingAccount);
        await Click(ButtonFor(window, vm.OpenAccountPickerCommand));
        // The wait lasts until both rows have their Detail loaded, so that DetailText is final
        // before it is compared.
        await Until(() => vm.AccountOptions.Count == 2 && vm.AccountOptions.All(o => o.Detail is not null));

        var texts = Texts(window, "AccountList").ToList();
        Assert.Contains(first, texts);
        Assert.Contains(vm.AccountOptions.Single(o => !o.IsActive).DetailText, texts);
        // Only the account not in use offers the trash button, and its tooltip is the view model's text.
        var forget = Realized<Button>(window, "AccountList").Single(b => b.Classes.Contains("dangerIcon") && b.IsVisible);
        Assert.Equal(vm.Strings["win.tip.forget"], ToolTip.GetTip(forget));
        Assert.Same(vm.AccountOptions.Single(o => !o.IsActive), forget.CommandParameter);

        window.Close();
    }

    [AvaloniaFact]
    public async Task LanguageLinks_ListEveryLanguage_MarkingTheCurrentOne()
    {
        var (window, vm) = await OpenAsync(stand);

        await Click(ButtonFor(window, vm.OpenSettingsCommand));
        await Click(ButtonFor(window, vm.OpenLanguageCommand));
        var links = Realized<Button>(window, "LanguageList");
        // The titles must match in order as well as content, one link per language.
        Assert.Equal(vm.LanguageOptions.Select(o => o.Title), links.Select(b => b.Content as string));
        Assert.Equal(vm.LanguageOptions.Single(o => o.IsCurrent).Title,
            Assert.Single(links, b => b.Classes.Contains("current")).Content);

        window.Close();
    }

    [AvaloniaFact]
    public async Task SupportChat_ShowsAStagedPictureCard_AndTheSentMessageWithItsTile()
    {
        var (window, vm) = await OpenAsync(stand);
        // A fresh temporary folder keeps the file name fixed as shot.png, which the card and tile
        // checks look for.
        var picture = Path.Combine(Directory.CreateTempSubdirectory("norlelio-pictures-").FullName, "shot.png");
        File.WriteAllBytes(picture, Png);
        // Answers later, as the file dialog does: the pick must come back to the UI thread.
        vm.PickPictureFiles = async () =>
        {
            await Task.Delay(10);
            return [picture];
        };

        await Click(ButtonFor(window, vm.OpenSupportCommand));
        await Until(() => !vm.IsSupportBusy);
        // A staged picture shows as a card whose × takes it out again.
        await Click(ButtonFor(window, vm.AttachSupportCommand));
        await Until(() => vm.SupportPictures.Count == 1);
        // The card's × is its only dangerIcon button.
        var card = Realized<Button>(window, "PictureList").Single(b => b.Classes.Contains("dangerIcon"));
        Assert.Contains(Texts(window, "PictureList"), t => t == "shot.png");
        await Click(card);
        // Removing the picture takes effect as soon as the click completes, with no wait.
        Assert.Empty(vm.SupportPictures);

        // Sent with the picture, the message comes back as an own bubble holding an attachment tile.
        await Click(ButtonFor(window, vm.AttachSupportCommand));
        await Until(() => vm.SupportPictures.Count == 1);
        vm.SupportDraft = "hello from the window";
        await Click(ButtonFor(window, vm.SendSupportCommand));
        // The wait also ends on an error, so the next assertion reports SupportError instead of
        // the test timing out.
        await Until(() => vm.SupportMessages.Any(m => m.Body == "hello from the window") || vm.HasSupportError);
        Assert.False(vm.HasSupportError, vm.SupportError);
        // Exactly one bubble is expected: the message just sent.
        var bubble = Realized<Border>(window, "SupportList").Single(b => b.Classes.Contains("bubble"));
        Assert.Contains("mine", bubble.Classes);
        var bubbleTexts = bubble.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("hello from the window", bubbleTexts);
        // The tile's text only has to begin with the file name; anything may follow it.
        Assert.Contains(bubbleTexts, t => t?.StartsWith("shot.png") == true);

        window.Close();
    }

    [AvaloniaFact]
    public async Task Closing_WhileTheTunnelIsUp_AsksFirst_AndOnYesClosesAndDisconnects()
    {
        var (window, vm) = await OpenAsync(stand);
        // ExitNeedsConfirmation has to be true as well, since the close below depends on the
        // dialog appearing.
        await Click(ButtonFor(window, vm.ToggleConnectionCommand));
        await Until(() => vm.IsConnected && vm.ExitNeedsConfirmation, "the tunnel did not come up");
        Assert.True(TunnelUp());
        var closed = false;
        // The flag shows whether the window actually closed, which the dialog alone does not tell.
        window.Closed += (_, _) => closed = true;

        // The first close is answered No: the window must stay open and the tunnel must stay up.
        window.Close();
        Settle();
        Assert.True(Panel(window, "ConfirmDialog").IsEffectivelyVisible);
        await Click(ButtonFor(window, vm.ConfirmNoCommand));
        Assert.False(closed);
        Assert.True(TunnelUp());

        // The second close is answered Yes, and the wait lasts until the Closed event has fired.
        window.Close();
        Settle();
        await Click(ButtonFor(window, vm.ConfirmYesCommand));
        await Until(() => closed);
        // The view model went with the window and took the tunnel down.
        Assert.False(TunnelUp());
    }
}

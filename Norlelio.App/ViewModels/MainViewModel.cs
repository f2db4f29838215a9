using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Avalonia.Media;
using Norlelio.Core;
using Norlelio.Core.L10n;
using Norlelio.Vpn;
using SolmeDex;

namespace Norlelio.App.ViewModels;

/// <summary>
/// Main screen state for the tunnel, the logins, the settings screens and the support chat. A
/// one-second dispatcher timer drives polling. The many fire-and-forget tasks are kept apart by
/// flags and counters (address generation, resume series) rather than locks.
/// </summary>
public sealed class MainViewModel : ObservableObject, IDisposable
{
    static readonly TimeSpan TunnelPollInterval = TimeSpan.FromSeconds(1);
    static readonly TimeSpan AccountRefreshInterval = TimeSpan.FromMinutes(2);
    static readonly TimeSpan SupportRefreshInterval = TimeSpan.FromSeconds(5);
    static readonly TimeSpan PreConnectRefreshLimit = TimeSpan.FromSeconds(5);

    readonly AccountManager _account;
    readonly VpnController _vpn;
    readonly Avalonia.Threading.DispatcherTimer _timer;
    readonly PublicAddressProbe _address;
    readonly INodeChoice _nodeChoice;
    readonly ApiConnections? _connections;
    readonly AutostartSetting? _autostart;
    readonly AutoConnectSetting? _autoConnect;

    LockdownView _lockdownView;
    bool _isChangingLockdown;
    // The value a running lockdown request asked for.
    bool? _lockdownAsked;
    // A request that failed in this run. Null when no request failed.
    string? _lockdownRequestError;

    NetworkPath _path;
    bool _nodeChoiceRestored;
    readonly Dictionary<string, NodeLatency> _latency = new();
    DateTimeOffset _nextAccountRefresh;
    DateTimeOffset _nextSupportRefresh;
    AccountState? _state;
    VpnStatus _tunnel;
    DateTimeOffset _tunnelSince;
    /// <summary>
    /// True while RecoverAsync runs; Poll and the quiet reconnects stand back for that time.
    /// </summary>
    bool _recovering;
    readonly RecoveryPacer _recoveryPacer = new();
    bool _recoveryHeldLogged;
    readonly TunnelLinkProbe _linkProbe = new(
        message => AppJournal.Current.Info("probe", message),
        message => AppJournal.Current.Warn("probe", message));
    readonly ResolveFailureProbe _resolveProbe = new(message => AppJournal.Current.Warn("api", message));
    /// <summary>
    /// Set by a stop press. A recovery or quiet reconnect checks it between its disconnect and its
    /// connect.
    /// </summary>
    bool _recoveryCancelled;
    /// <summary>
    /// Bumped on every new lookup and every tunnel state change; an address answer is kept only
    /// while its stamp still matches.
    /// </summary>
    int _addressGeneration;
    DateTimeOffset _nextAddressRetry;
    TaskCompletionSource<bool>? _confirmGate;
    string _confirmQuestion = string.Empty;
    bool _isConfirmOpen;
    string _confirmYesText = string.Empty;
    Strings _strings = new();
    string _publicAddress = string.Empty;
    bool _isMeasuring;
    bool _isInSettings;
    bool _isInProtocol;
    bool _isInYoutubeFilter;
    bool _isInLanguage;
    readonly YoutubeFilterChoice? _youtubeChoice;
    bool _youtubeFilterBusy;
    // The value a running switch asked for.
    bool _youtubeFilterAsked;
    bool _youtubeFilterAtOpen;
    string? _youtubeFilterError;
    string? _bypassError;
    Norlelio.Core.BypassApplied? _bypassApplied;
    bool _bypassReconnecting;
    bool _isInBypass;
    bool _isInSupport;
    SupportChat? _support;
    IReadOnlyList<SupportRow> _supportRows = [];
    string _supportDraft = string.Empty;
    bool _isDiagnosticsInDraft;
    bool _isPickingAccount;
    IReadOnlyList<AccountOption> _accountOptions = [];
    string _newAccountToken = string.Empty;
    bool _isAddingAccount;
    string? _accountError;
    bool _isPickingNode;
    VpnNode? _selectedNode;
    string? _errorMessage;
    BannerKind _errorKind;
    string? _supportError = string.Empty;
    bool _isSupportBusy;
    readonly ConnectionRetry _retry = new();
    string? _retryBanner;
    string? _reportedFailure;
    bool _connectAsked;
    bool _stopAsked;
    /// <summary>
    /// Whether the current stretch down began with a drop from a live tunnel.
    /// </summary>
    bool _droppedWhileUp;
    int _serviceResumeAttempts;
    bool _serviceResumeScheduled;
    /// <summary>
    /// Bumped by EndServiceResume; a waiting resume that finds a different value stands down.
    /// </summary>
    int _serviceResumeSeries;
    /// <summary>
    /// Echo of a connect press. The screen shows Connecting from the press until the attempt ends,
    /// even while the service still reports Disconnected.
    /// </summary>
    bool _connectPressed;
    /// <summary>
    /// Written from the address-change event and read and cleared by the poll.
    /// </summary>
    volatile bool _networkChanged;
    DateTimeOffset _nextUpdateCheck;
    string? _publishedVersion;
    DateTimeOffset? _accountRefreshedAt;

    // Whether launching at sign-in can be switched on this system.
    public bool CanChangeLaunchAtLogin => _autostart is not null;

    public bool LaunchAtLogin
    {
        get => _autostart?.Enabled == true;
        set
        {
            // A missing setting or an unchanged value writes, logs and raises nothing.
            if (_autostart is null || _autostart.Enabled == value) return;
            _autostart.Enabled = value;
            AppJournal.Current.Info("app", $"autostart at sign-in enabled={value}");
            OnPropertyChanged();
        }
    }

    public bool CanChangeAutoConnect => _autoConnect is not null;

    public bool AutoConnect
    {
        get => _autoConnect?.Enabled == true;
        set
        {
            if (_autoConnect is null || _autoConnect.Enabled == value) return;
            _autoConnect.Enabled = value;
            AppJournal.Current.Info("app", $"auto-connect on launch enabled={value}");
            OnPropertyChanged();
        }
    }

    async Task AutoConnectOnLaunchAsync()
    {
        // Runs at most once per run and only from a stopped tunnel. A press the user already made,
        // or a tunnel the service kept up, wins.
        if (_autoConnect?.Enabled != true || _connectAsked || _vpn.Status != VpnStatus.Disconnected) return;
        // No access means there is nothing to connect to; asking would only
        // set the screen to an error the user did not cause.
        if (_state is { CanConnect: false })
        {
            AppJournal.Current.Info("ui", "auto-connect on launch skipped reason=no_access");
            return;
        }

        // An account that is still unknown (first refresh failed) still tries. The connect
        // refreshes first and refuses on its own when access is missing.
        AppJournal.Current.Info("ui", "auto-connect on launch");
        try
        {
            await ToggleConnectionAsync();
        }
        catch (Exception ex)
        {
            ReportError(ex);
        }
    }

    public bool IsLockdownAvailable => _vpn.Lockdown is not null;
    public bool IsLockdownUnavailable => !IsLockdownAvailable;

    public bool CanChangeLockdown => IsLockdownAvailable && !_isChangingLockdown;

    public bool IsChangingLockdown
    {
        get => _isChangingLockdown;
        private set
        {
            if (!SetProperty(ref _isChangingLockdown, value)) return;
            OnPropertyChanged(nameof(CanChangeLockdown));
            TurnOffLockdownCommand.RaiseCanExecuteChanged();
        }
    }

    // Bound to the toggle on screen, so what the user sees is always the
    // rules in place rather than an intention: if the change fails the
    // toggle snaps back on its own. While a request runs it reads the value asked for, so the
    // toggle sees a change when the outcome is raised.
    public bool Lockdown
    {
        get => _lockdownAsked ?? _lockdownView.Enabled;
        set
        {
            // Ignored while a change is running, so the binding keeps showing the current rule
            // set.
            if (value == _lockdownView.Enabled || !CanChangeLockdown) return;
            _ = ChangeLockdownAsync(value);
        }
    }

    // What the row should say about the last request: a refused switch
    // must never read as if it took.
    public string? LockdownError =>
        _lockdownRequestError ??
        (_lockdownView.RulesInPlace ? null : L.Get(_lockdownView.Enabled ? "desktop.lockdown.failed.on" : "desktop.lockdown.failed.off"));

    public bool HasLockdownError => !string.IsNullOrEmpty(LockdownError);

    public bool ShowLockdownUnlock => Screen.LockdownBlocksAccess && IsLockdownAvailable;

    public AsyncRelayCommand TurnOffLockdownCommand { get; }

    private async Task ChangeLockdownAsync(bool value)
    {
        // A new request wipes the previous request's sentence; a declined confirmation leaves the
        // row empty.
        SetLockdownRequestError(null);
        _lockdownAsked = value;

        try
        {
            // Yields first, so the toggle's own write ends and reads the asked value back.
            await Task.Yield();
            // Turning it on is confirmed first; the answer comes back
            // through the same screen (ConfirmAnsweredAsync).
            if (value && !await ConfirmAsync(L.Get("desktop.lockdown.confirm"), L.Get("desktop.lockdown.confirm.yes")))
                return;
            // Set only once the question is answered, so the toggle still accepts input while it
            // is open. A second request supersedes the first, whose ConfirmAsync then answers no.
            IsChangingLockdown = true;
            // Both entry points pass only when CanChangeLockdown, which requires Lockdown to be
            // non-null.
            var change = await _vpn.Lockdown!.SetAsync(value, CancellationToken.None);
            AppJournal.Current.Info("lockdown", $"asked enabled={value} result={change}");
            SetLockdownRequestError(change switch
            {
                // Either way the rule set is unchanged and the user is
                // still where they were.
                LockdownChange.NoAnswer => L.Get("desktop.lockdown.noanswer"),
                LockdownChange.NoAccess => L.Get(OperatingSystem.IsLinux()
                    ? "linux.error.service.noaccess"
                    : "win.error.service.noaccess"),
                _ => null,
            });
        }
        catch (Exception ex)
        {
            AppJournal.Current.Failure("lockdown", "request failed", ex);
            SetLockdownRequestError(L.Get("desktop.lockdown.noanswer"));
        }
        finally
        {
            IsChangingLockdown = false;
            _lockdownAsked = null;
            RefreshLockdown();
            // Raised even when RefreshLockdown found nothing new. The toggle has already flipped
            // on screen and must re-read the held rules to snap back.
            OnPropertyChanged(nameof(Lockdown));
        }
    }

    private void SetLockdownRequestError(string? text)
    {
        if (_lockdownRequestError == text) return;
        _lockdownRequestError = text;
        OnPropertyChanged(nameof(LockdownError));
        OnPropertyChanged(nameof(HasLockdownError));
    }

    // Re-reads the held rule set and tells the screen only when the
    // answer actually changed, so the poll does not repaint every second.
    private void RefreshLockdown()
    {
        // Without a lockdown controller nothing is held. The view counts as in place, so no
        // failure sentence shows.
        var latest = _vpn.Lockdown?.Read() ?? new LockdownView { RulesInPlace = true };
        if (latest == _lockdownView) return;
        _lockdownView = latest;
        OnPropertyChanged(nameof(Lockdown));
        OnPropertyChanged(nameof(LockdownError));
        OnPropertyChanged(nameof(HasLockdownError));
        RaiseLockdownScreen();
    }

    private void RaiseLockdownScreen()
    {
        OnPropertyChanged(nameof(StatusTitle));
        OnPropertyChanged(nameof(StatusDetail));
        OnPropertyChanged(nameof(ShowLockdownUnlock));
    }

    public MainViewModel(AccountManager account, VpnController vpn, INodeChoice nodeChoice, ApiConnections connections, AutostartSetting? autostart = null, YoutubeFilterChoice? youtubeChoice = null, AutoConnectSetting? autoConnect = null)
    {
        _autoConnect = autoConnect;
        _youtubeChoice = youtubeChoice;
        // The engine learns the saved filter wish before any connect can start.
        vpn.YoutubeFilterWanted = youtubeChoice?.Wanted == true;
        _autostart = autostart;
        _connections = connections;
        _account = account;
        _vpn = vpn;
        // The same starting view: off, with the rules in place.
        _lockdownView = vpn.Lockdown?.Read() ?? new LockdownView(false, true);
        // The unlock button follows the status title; do not let it go
        // stale after an async answer.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(StatusTitle))
                OnPropertyChanged(nameof(ShowLockdownUnlock));
        };
        _nodeChoice = nodeChoice;
        _address = new PublicAddressProbe(account.GetPublicAddressAsync);
        _account.AccountReset += OnAccountReset;

        ConfirmYesCommand = new AsyncRelayCommand(() => ConfirmAnsweredAsync(true), ReportError);
        ConfirmNoCommand = new AsyncRelayCommand(() => ConfirmAnsweredAsync(false), ReportError);
        // Disabled whenever the screen state turns the dome off.
        ToggleConnectionCommand = new AsyncRelayCommand(ToggleConnectionAsync, ReportError, () => Screen.DomeEnabled);
        SelectNodeCommand = new AsyncRelayCommand<VpnNode>(SelectNodeAsync, ReportError);
        OpenNodePickerCommand = new AsyncRelayCommand(
            () =>
            {
                IsPickingNode = true;
                return Task.CompletedTask;
            }, ReportError, () => CanPickNode);
        CloseNodePickerCommand = new AsyncRelayCommand(() =>
        {
            IsPickingNode = false;
            return Task.CompletedTask;
        }, ReportError);
        MeasureLatencyCommand = new AsyncRelayCommand(MeasureLatencyAsync, ReportError, () => !IsMeasuring);
        OpenAccountPickerCommand = new AsyncRelayCommand(OpenAccountPickerAsync, ReportError);
        CloseAccountPickerCommand = new AsyncRelayCommand(() =>
        {
            IsPickingAccount = false;
            return Task.CompletedTask;
        }, ReportError);
        SelectAccountCommand = new AsyncRelayCommand<AccountOption>(SelectAccountAsync, ex =>
        {
            // Account errors show on the picker, not on the main banner.
            AccountError = NodeErrors.Translate(Describe(ex), _state);
        });
        DismissErrorCommand = new AsyncRelayCommand(() =>
        {
            DismissError();
            return Task.CompletedTask;
        }, ReportError);
        ForgetAccountCommand = new AsyncRelayCommand<AccountOption>(ForgetAccountAsync, ReportError);
        // Enabled only while no add is running and the trimmed key passes AccountToken.IsValid.
        AddAccountCommand = new AsyncRelayCommand(AddAccountAsync, ReportError,
            () => !IsAddingAccount && AccountToken.IsValid(NewAccountToken.Trim()));
        PayCommand = new AsyncRelayCommand(PayAsync, ReportError, () => CanPay);
        OpenCabinetCommand = new AsyncRelayCommand(OpenCabinetAsync, ReportError);
        OpenPrivacyCommand = new AsyncRelayCommand(OpenPrivacyAsync, ReportError);
        OpenDownloadCommand = new AsyncRelayCommand(OpenDownloadAsync, ReportError);
        ChooseLanguageCommand = new AsyncRelayCommand<LanguageOption>(ChooseLanguageAsync, ReportError);
        OpenSettingsCommand = new AsyncRelayCommand(() => { IsInSettings = true; return Task.CompletedTask; }, ReportError);
        TurnOffLockdownCommand = new AsyncRelayCommand(() => ChangeLockdownAsync(false), ReportError, () => CanChangeLockdown);
        CloseSettingsCommand = new AsyncRelayCommand(() => { IsInSettings = false; return Task.CompletedTask; }, ReportError);
        // Masking depends on the selected node and the account, which can change while the screen
        // is closed. Its properties are therefore raised on every opening.
        OpenProtocolCommand = new AsyncRelayCommand(() => { OnPropertyChanged(nameof(Masking)); OnPropertyChanged(nameof(MaskingState)); OnPropertyChanged(nameof(CanChangeMasking)); OnPropertyChanged(nameof(IsMaskingForced)); IsInProtocol = true; return Task.CompletedTask; }, ReportError);
        CloseProtocolCommand = new AsyncRelayCommand(() => { IsInProtocol = false; return Task.CompletedTask; }, ReportError);
        OpenYoutubeFilterCommand = new AsyncRelayCommand(() =>
        {
            YoutubeFilterError = null;
            // Baseline for ReconnectIfYoutubeFilterChanged: only a difference from this value,
            // found on closing, redials.
            _youtubeFilterAtOpen = YoutubeFilter;
            OnPropertyChanged(nameof(YoutubeFilter));
            IsInYoutubeFilter = true;
            return Task.CompletedTask;
        }, ReportError);
        CloseYoutubeFilterCommand = new AsyncRelayCommand(() =>
        {
            IsInYoutubeFilter = false;
            // Closing is what triggers the redial, so several switches inside the screen cost at
            // most one reconnect.
            ReconnectIfYoutubeFilterChanged();
            return Task.CompletedTask;
        }, ReportError);
        AcknowledgeYoutubeFilterCommand = new AsyncRelayCommand(() =>
        {
            _youtubeChoice?.Acknowledge();
            OnPropertyChanged(nameof(ShowYoutubeFilterNotice));
            return Task.CompletedTask;
        }, ReportError);
        // The split is refreshed on opening in the same way, and a sentence left from last time is
        // cleared.
        OpenBypassCommand = new AsyncRelayCommand(() => { OnPropertyChanged(nameof(Bypass)); OnPropertyChanged(nameof(BypassState)); OnPropertyChanged(nameof(CanChangeBypass)); OnPropertyChanged(nameof(IsBypassForced)); OnPropertyChanged(nameof(IsBypassAutoPartial)); BypassError = null; IsInBypass = true; return Task.CompletedTask; }, ReportError);
        CloseBypassCommand = new AsyncRelayCommand(() => { IsInBypass = false; BypassError = null; return Task.CompletedTask; }, ReportError);
        OpenLanguageCommand = new AsyncRelayCommand(() => { IsInLanguage = true; return Task.CompletedTask; }, ReportError);
        CloseLanguageCommand = new AsyncRelayCommand(() => { IsInLanguage = false; return Task.CompletedTask; }, ReportError);
        // Support failures go to the support screen's own line, not the main banner.
        OpenSupportCommand = new AsyncRelayCommand(OpenSupportAsync, SetSupportError);
        CloseSupportCommand = new AsyncRelayCommand(() =>
        {
            IsInSupport = false;
            return Task.CompletedTask;
        }, ReportError);
        SendSupportCommand = new AsyncRelayCommand(SendSupportAsync, SetSupportError,
            () => SupportDraft.Trim().Length > 0 || SupportPictures.Count > 0 || IsDiagnosticsInDraft);
        AttachSupportCommand = new AsyncRelayCommand(AttachSupportPictureAsync, SetSupportError,
            () => CanAttachPicture);
        RemoveSupportPictureCommand = new AsyncRelayCommand<PendingPicture>(RemoveSupportPictureAsync, SetSupportError);
        AttachDiagnosticsCommand = new AsyncRelayCommand(() => { IsDiagnosticsInDraft = true; return Task.CompletedTask; },
            SetSupportError, () => SupportDraftRules.CanAttachDiagnostics(
                Support, IsDiagnosticsInDraft, SupportPictures.Count));
        RemoveDiagnosticsCommand = new AsyncRelayCommand(() => { IsDiagnosticsInDraft = false; return Task.CompletedTask; }, SetSupportError);
        SupportPictures.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(CanAttachPicture));
            OnPropertyChanged(nameof(HasSupportPictures));
            OnPropertyChanged(nameof(HasSupportDraftAttachments));
            SendSupportCommand.RaiseCanExecuteChanged();
            AttachSupportCommand.RaiseCanExecuteChanged();
            AttachDiagnosticsCommand.RaiseCanExecuteChanged();
        };

        // Not started here; InitializeAsync starts it after the first account refresh has been
        // tried.
        _timer = new Avalonia.Threading.DispatcherTimer { Interval = TunnelPollInterval };
        _timer.Tick += (_, _) => Poll();
        // An address change lets a failing refresh retry at once instead of
        // waiting out its back-off. The flag is one volatile write on the
        // network thread; the poll clears it.
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
    }

    #region Confirmation

    public string ConfirmQuestion
    {
        get => _confirmQuestion;
        private set => SetProperty(ref _confirmQuestion, value);
    }

    public bool IsConfirmOpen
    {
        get => _isConfirmOpen;
        private set => SetProperty(ref _isConfirmOpen, value);
    }

    public AsyncRelayCommand ConfirmYesCommand { get; }
    public AsyncRelayCommand ConfirmNoCommand { get; }

    public string ConfirmYesText
    {
        get => _confirmYesText;
        private set => SetProperty(ref _confirmYesText, value);
    }

    // Answers wait on the same screen. A new ask supersedes an old one,
    // which then resolves as "no", the same as walking away.
    // The question may name its own button: "Quit", "Turn off" and
    // "Remove" are clearer answers than a bare Yes for those calls.
    Task<bool> ConfirmAsync(string question, string? yesText = null)
    {
        // A superseded question answers no before the new one takes its place.
        _confirmGate?.TrySetResult(false);
        // Continuations run asynchronously. The code waiting on an answer therefore does not run
        // inside the answer handler or inside the ConfirmAsync that supersedes it.
        _confirmGate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        ConfirmQuestion = question;
        ConfirmYesText = yesText ?? L.Get("confirm.yes");
        IsConfirmOpen = true;
        return _confirmGate.Task;
    }

    // Quitting the program while the tunnel may still be up must be
    // asked, not silent. Asked only while there is something to
    // stop — an idle program exits outright.
    public bool ExitNeedsConfirmation => _tunnel != VpnStatus.Disconnected;

    public async Task<bool> ConfirmExitAsync()
    {
        if (!ExitNeedsConfirmation) return true;
        return await ConfirmAsync(L.Get("win.exit.confirm"), L.Get("win.exit.yes"));
    }

    private Task ConfirmAnsweredAsync(bool yes)
    {
        IsConfirmOpen = false;
        // Dropped once answered, so the next ConfirmAsync has nothing old to resolve.
        _confirmGate?.TrySetResult(yes);
        _confirmGate = null;
        return Task.CompletedTask;
    }

    #endregion

    #region Connection

    public AsyncRelayCommand ToggleConnectionCommand { get; }
    public AsyncRelayCommand<VpnNode> SelectNodeCommand { get; }
    public AsyncRelayCommand OpenNodePickerCommand { get; }
    public AsyncRelayCommand CloseNodePickerCommand { get; }
    public AsyncRelayCommand MeasureLatencyCommand { get; }
    public AsyncRelayCommand OpenAccountPickerCommand { get; }
    public AsyncRelayCommand CloseAccountPickerCommand { get; }
    public AsyncRelayCommand<AccountOption> SelectAccountCommand { get; }
    public AsyncRelayCommand<AccountOption> ForgetAccountCommand { get; }
    public AsyncRelayCommand AddAccountCommand { get; }
    public AsyncRelayCommand PayCommand { get; }
    public AsyncRelayCommand OpenCabinetCommand { get; }
    public AsyncRelayCommand OpenSettingsCommand { get; }
    public AsyncRelayCommand CloseSettingsCommand { get; }
    public AsyncRelayCommand OpenProtocolCommand { get; }
    public AsyncRelayCommand CloseProtocolCommand { get; }
    public AsyncRelayCommand OpenYoutubeFilterCommand { get; }
    public AsyncRelayCommand CloseYoutubeFilterCommand { get; }
    public AsyncRelayCommand AcknowledgeYoutubeFilterCommand { get; }
    public AsyncRelayCommand OpenLanguageCommand { get; }
    public AsyncRelayCommand CloseLanguageCommand { get; }
    public AsyncRelayCommand OpenPrivacyCommand { get; }
    public AsyncRelayCommand OpenDownloadCommand { get; }
    public AsyncRelayCommand<LanguageOption> ChooseLanguageCommand { get; }
    public AsyncRelayCommand OpenSupportCommand { get; }
    public AsyncRelayCommand CloseSupportCommand { get; }
    public AsyncRelayCommand SendSupportCommand { get; }

    // The pure state this screen renders. The shell never consults
    // _vpn.Status directly: the connect-pressed echo is part of how the
    // tunnel is shown, so it is folded in here, once.
    MainScreenState Screen => new()
    {
        Tunnel = _connectPressed && _tunnel == VpnStatus.Disconnected ? VpnStatus.Connecting : _tunnel,
        Account = _state,
        Token = _account.Token ?? "…",
        SelectedNode = SelectedNode,
        ErrorMessage = ErrorMessage,
        ErrorKind = _errorKind,
        Recovering = _recovering,
        PublicAddress = PublicAddress.Length > 0 ? PublicAddress : null,
        Latency = _latency,
        Lockdown = _lockdownView.Blocking,
    };

    public IReadOnlyList<LanguageOption> LanguageOptions
    {
        get
        {
            var chosen = Localization.Preference;
            var options = new List<LanguageOption>(1 + Localization.Languages.Count)
            {
                new(string.Empty, L.Get("account.language.system"), chosen is null),
            };
            options.AddRange(Localization.Languages.Select(code =>
                new LanguageOption(code, LanguageNames.Of(code), code == chosen)));
            return options;
        }
    }

    // Applied straight away rather than on leaving: Settings, the main
    // screen and the status line then all switch over at once, and every
    // string binding reads the shared localization through `Strings`.
    private Task ChooseLanguageAsync(LanguageOption? option)
    {
        if (option is null) return Task.CompletedTask;
        // The first option has an empty code and means following the system; it is stored as no
        // preference (null).
        Localization.Choose(option.Code.Length == 0 ? null : option.Code);
        // A new instance, so bindings to Strings see a different object.
        _strings = new Strings();
        OnPropertyChanged(nameof(Strings));
        OnPropertyChanged(null);
        return Task.CompletedTask;
    }

    // Every XAML string is bound through this, so a refresh has to reach
    // the whole screen; the null name in the notification above is what
    // makes that reach do so.
    public Strings Strings => _strings;

    public string Token => _account.Token ?? "…";
    public IReadOnlyList<VpnNode> Nodes => _state?.ConnectionOptions ?? [];

    public IReadOnlyList<NodeOption> NodeOptions
    {
        get
        {
            var latest = new List<NodeOption>();
            latest.AddRange(Nodes.Select(node =>
                new NodeOption(node, node.Location == SelectedNode?.Location, LatencyOf(node))));
            return latest;
        }
    }

    public bool CanPickNode => Screen.CanPickNode;

    public VpnNode? OnlyNode => Screen.OnlyNode;
    public bool HasOnlyNode => OnlyNode is not null;
    public string OnlyNodeLabel => OnlyNode?.Title ?? string.Empty;
    public IBrush? OnlyNodeFlag => FlagBrushes.Of(OnlyNode?.CountryCode);
    public bool HasOnlyNodeFlag => OnlyNodeFlag is not null;
    public string OnlyNodeBadge
    {
        get
        {
            var code = OnlyNode?.CountryCode;
            // "XX" stands in when the node has no country code.
            return code is { Length: > 0 } ? code : "XX";
        }
    }

    public bool HasOnlyNodeBadge => OnlyNode is not null && OnlyNodeFlag is null;
    public string OnlyNodeLatency => LatencyOf(OnlyNode) ?? string.Empty;
    public bool HasOnlyNodeLatency => OnlyNodeLatency.Length > 0;

    private string? LatencyOf(VpnNode? node)
    {
        if (node is null || node.IsAuto) return null;
        return _latency.TryGetValue(node.Location, out var timing) ? timing.Text : null;
    }

    #endregion

    #region Public IP

    public string PublicAddress
    {
        get => _publicAddress;
        private set { if (SetProperty(ref _publicAddress, value)) OnPropertyChanged(nameof(HasPublicAddress)); }
    }

    public bool HasPublicAddress => PublicAddress.Length > 0;

    private async Task RefreshPublicAddressAsync()
    {
        // Stamped and checked around the await: a connection change starts
        // a new lookup while an old one may still be in flight, and its
        // answer — through the tunnel or not — must not win.
        var generation = ++_addressGeneration;
        // Spaced out from the outset, not only after a failure, so the next
        // poll does not re-ask while this lookup is still in flight.
        _nextAddressRetry = DateTimeOffset.UtcNow + AccountRefreshInterval;
        // The lookup is told whether the tunnel is up at the moment it starts.
        var address = await _address.AskAsync(_tunnel == VpnStatus.Connected);
        if (generation == _addressGeneration)
            PublicAddress = address ?? string.Empty;
    }

    #endregion

    #region Latency

    // One probe per node, all at once: the whole list has to settle quickly
    // because the button is disabled until it does.
    public bool IsMeasuring
    {
        get => _isMeasuring;
        private set { if (SetProperty(ref _isMeasuring, value)) MeasureLatencyCommand.RaiseCanExecuteChanged(); }
    }

    private async Task MeasureLatencyAsync()
    {
        // Auto entries never show a figure (LatencyOf returns null for them), so they are not
        // probed.
        var nodes = (_state?.Nodes ?? []).Where(n => !n.IsAuto).ToArray();
        // With nothing to measure the busy state is never set.
        if (nodes.Length == 0) return;
        IsMeasuring = true;
        try
        {
            // Re-measuring replaces a node's figure only when the new
            // probe answered; a failed probe keeps what is already on
            // screen.
            foreach (var (location, timing) in await Task.WhenAll(nodes.Select(async n =>
                         (n.Location, timing: await NodeProbe.MeasureAsync(n.AccessKey)))))
                if (timing is not null) _latency[location] = timing;
        }
        finally
        {
            IsMeasuring = false;
            // The badge lines read the same figures; without this a
            // measurement taken in the picker would reach the account row
            // only after some other refresh.
            OnPropertyChanged(nameof(NodeOptions));
            OnPropertyChanged(nameof(OnlyNodeLatency));
            OnPropertyChanged(nameof(HasOnlyNodeLatency));
        }
    }

    #endregion

    #region Settings

    public bool IsInSettings { get => _isInSettings; private set => _ = SetProperty(ref _isInSettings, value); }
    public bool IsInProtocol { get => _isInProtocol; private set => _ = SetProperty(ref _isInProtocol, value); }
    public bool IsInYoutubeFilter { get => _isInYoutubeFilter; private set => _ = SetProperty(ref _isInYoutubeFilter, value); }
    public bool IsInLanguage { get => _isInLanguage; private set => _ = SetProperty(ref _isInLanguage, value); }
    public string AboutVersion => L.Format("settings.version", Norlelio.Core.AppVersion.Display);

    public bool Masking
    {
        // Forced states win over the engine's own setting.
        get => MaskingState switch
        {
            MaskingState.ForcedOn => true,
            MaskingState.ForcedOff => false,
            _ => _vpn.Masking,
        };
        set
        {
            // Only a Free state accepts a change, and the same value is ignored.
            if (MaskingState != MaskingState.Free || _vpn.Masking == value) return;
            _vpn.Masking = value;
            OnPropertyChanged();
        }
    }

    public bool IsYoutubeFilterAvailable => _vpn.YoutubeFilterAvailable;

    public bool YoutubeFilter
    {
        // Reads false whenever the engine cannot filter, whatever was saved.
        // While a switch runs it reads the value asked for, so the switch sees a change when the
        // outcome is raised.
        get => _youtubeFilterBusy ? _youtubeFilterAsked : _vpn.YoutubeFilterAvailable && (_youtubeChoice?.Wanted ?? false);
        set
        {
            // Ignored while a switch is running.
            if (_youtubeFilterBusy || value == YoutubeFilter) return;
            _ = ApplyYoutubeFilterAsync(value);
        }
    }

    // The notice shows only when it tells the truth: the filter is on
    // this run and the user has not acknowledged it yet.
    public bool ShowYoutubeFilterNotice
    {
        get
        {
            if (!_vpn.YoutubeFilterAvailable || _youtubeChoice is not { Acknowledged: false } choice)
                return false;
            return choice.Wanted;
        }
    }

    // Reconnects a live tunnel once the filter screen is closed and the
    // filter differs from what it was when the screen was opened.
    void ReconnectIfYoutubeFilterChanged()
    {
        // Example: opened with the filter off, switched on and back off, then closed. There is no
        // difference, so there is no reconnect.
        if (_youtubeFilterBusy || IsInYoutubeFilter || YoutubeFilter == _youtubeFilterAtOpen) return;
        // The baseline moves, so a second close does not redial again.
        _youtubeFilterAtOpen = YoutubeFilter;
        // A running recovery or quiet reconnect already redials.
        if (IsConnected && !_recovering && !_bypassReconnecting)
            ReconnectQuietlyAsync("ytfilter", "filter switched");
    }

    public bool CanChangeYoutubeFilter => !_youtubeFilterBusy;

    public string? YoutubeFilterError
    {
        get => _youtubeFilterError;
        private set { if (SetProperty(ref _youtubeFilterError, value)) OnPropertyChanged(nameof(HasYoutubeFilterError)); }
    }

    public bool HasYoutubeFilterError => !string.IsNullOrEmpty(_youtubeFilterError);

    private async Task ApplyYoutubeFilterAsync(bool wanted)
    {
        _youtubeFilterBusy = true;
        _youtubeFilterAsked = wanted;
        YoutubeFilterError = null;
        OnPropertyChanged(nameof(CanChangeYoutubeFilter));
        try
        {
            // Yields first: the switch's own write into YoutubeFilter ends and reads the asked
            // value back before the outcome is raised below, which then moves the switch.
            await Task.Yield();
            var applied = await _vpn.SetYoutubeFilterAsync(wanted);
            // Only a failed switch-on is reported.
            if (wanted && !applied)
                YoutubeFilterError = L.Get("ytfilter.failed");
            // The saved choice follows what the engine applied, not what was asked.
            _youtubeChoice?.Set(applied);
        }
        catch (Exception ex)
        {
            AppJournal.Current.Failure("ytfilter", "switch failed", ex);
            YoutubeFilterError = L.Get("ytfilter.failed");
        }
        finally
        {
            _youtubeFilterBusy = false;
            OnPropertyChanged(nameof(CanChangeYoutubeFilter));
            OnPropertyChanged(nameof(YoutubeFilter));
            OnPropertyChanged(nameof(ShowYoutubeFilterNotice));
            // Checked again here; it redials only once the screen has already closed.
            ReconnectIfYoutubeFilterChanged();
        }
    }

    public MaskingState MaskingState => Norlelio.Core.MaskingRule.Resolve(_vpn.MaskingState, Screen.SelectedNode, _state);
    public bool CanChangeMasking => MaskingState == MaskingState.Free;
    public bool IsMaskingForced => MaskingState != MaskingState.Free;

    public Norlelio.Core.BypassState BypassState => Norlelio.Core.BypassRule.Resolve(Screen.SelectedNode, _state?.Nodes);
    public bool CanChangeBypass => BypassState == Norlelio.Core.BypassState.Free;
    public bool IsBypassForced => BypassState != Norlelio.Core.BypassState.Free;
    // Automatic but not on: leaving already-blocked sites uncovered would
    // be worse than warning about it. Kept here too, not re-derived in the
    // screen, so the decision is visible to the same tests as the rest.
    public bool IsBypassAutoPartial => !Bypass && Norlelio.Core.BypassRule.AutoPartialForced(Screen.SelectedNode, _state?.Nodes);

    // On when the node forces it, otherwise the last known server
    // preference; on while the account is still unknown.
    public bool Bypass
    {
        get => _state is not { } s
            ? true // safer show-on while unknown than off with blockers
            : Norlelio.Core.BypassDecision.FromServer(
                Norlelio.Core.BypassRule.IsForced(Screen.SelectedNode, s.Nodes),
                s.BypassEnabled).On;
        set
        {
            if (BypassState != Norlelio.Core.BypassState.Free || _state is null) return;
            // The decision reads the last stored answer. Comparing against
            // the flag expression would miss a change while forced (both
            // sides say on) and keep the stale answer underneath to
            // reappear the next time the override stops.
            var previous = _state.BypassEnabled ?? true;
            if (previous == value) return;
            // Optimistic: the screen shows the new value at once, and SaveBypassAsync puts
            // `previous` back if saving or applying fails.
            _state = _state with { BypassEnabled = value };
            BypassError = null;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsBypassAutoPartial));
            SaveBypassAsync(value, previous);
        }
    }

    private async Task SaveBypassAsync(bool value, bool previous)
    {
        try
        {
            await _account.SaveBypassPreferenceAsync(value);
            await ApplyBypassAsync();
        }
        catch (Exception ex)
        {
            // Restores the stored answer, not the displayed flag, for the reason given in the
            // setter.
            if (_state is not null) _state = _state with { BypassEnabled = previous };
            OnPropertyChanged(nameof(Bypass));
            BypassError = NodeErrors.Translate(Describe(ex), _state);
            AppJournal.Current.Failure("bypass", "choice not saved", ex);
        }
    }

    public string? BypassError
    {
        get => _bypassError;
        private set { if (SetProperty(ref _bypassError, value)) OnPropertyChanged(nameof(HasBypassError)); }
    }

    public bool HasBypassError => !string.IsNullOrEmpty(BypassError);
    public bool IsInBypass { get => _isInBypass; private set => _ = SetProperty(ref _isInBypass, value); }
    public AsyncRelayCommand OpenBypassCommand { get; }
    public AsyncRelayCommand CloseBypassCommand { get; }

    public bool IsInSupport { get => _isInSupport; private set => _ = SetProperty(ref _isInSupport, value); }

    // Settable wholesale so the messages and the greeting re-render
    // together: both hang off this one.
    public SupportChat? Support
    {
        get => _support;
        private set
        {
            if (!SetProperty(ref _support, value)) return;
            // Rebuilt on every assignment, and each row's attachments start downloading again.
            _supportRows = [.. (value?.Messages ?? []).Select(m => new SupportRow(m, _account))];
            // Attachments start their downloads with the message itself.
            // Fire and forget: one failed image must not fail the
            // question box.
            foreach (var row in _supportRows)
                foreach (var attachment in row.Attachments)
                    attachment.FetchAsync();
            OnPropertyChanged(nameof(SupportMessages));
            OnPropertyChanged(nameof(SupportGreeting));
            OnPropertyChanged(nameof(HasSupportMessages));
            OnPropertyChanged(nameof(ShowSupportGreeting));
            OnPropertyChanged(nameof(CanAttachPicture));
            AttachSupportCommand.RaiseCanExecuteChanged();
            RefreshDiagnosticsButton();
        }
    }

    public IReadOnlyList<SupportRow> SupportMessages => _supportRows;
    public bool HasSupportMessages => Support?.HasMessages == true;
    public bool ShowSupportGreeting => Support?.HasConversation != true && SupportGreeting.Length > 0;

    // Empty until the first fetch returns: no greeting is shown rather
    // than a stale one.
    public string SupportGreeting => Support?.Greeting ?? string.Empty;

    public string SupportDraft
    {
        get => _supportDraft;
        set { if (SetProperty(ref _supportDraft, value ?? string.Empty)) SendSupportCommand.RaiseCanExecuteChanged(); }
    }

    // The user's own draft, in the order the screen shows them in.
    public ObservableCollection<PendingPicture> SupportPictures { get; } = [];

    // How many pictures one reply may still take, given the conversation
    // and whether the debug block comes along; the "+" tile counts down
    // to match.
    private int SupportAttachmentBudget =>
        SupportDraftRules.PictureBudget(Support, IsDiagnosticsInDraft);

    public bool CanAttachPicture => SupportPictures.Count < SupportAttachmentBudget;
    public bool IsDiagnosticsInDraft
    {
        get => _isDiagnosticsInDraft;
        private set
        {
            if (!SetProperty(ref _isDiagnosticsInDraft, value)) return;
            RefreshDiagnosticsButton();
            OnPropertyChanged(nameof(CanAttachPicture));
            OnPropertyChanged(nameof(HasSupportDraftAttachments));
            AttachSupportCommand.RaiseCanExecuteChanged();
            SendSupportCommand.RaiseCanExecuteChanged();
        }
    }

    public bool DiagnosticsGoesItself => SupportDraftRules.DiagnosticsGoesItself(Support);
    // Hidden where the conversation already sends the report on its own.
    public bool OffersDiagnosticsButton => !DiagnosticsGoesItself;
    public AsyncRelayCommand AttachDiagnosticsCommand { get; }
    public AsyncRelayCommand RemoveDiagnosticsCommand { get; }

    private void RefreshDiagnosticsButton()
    {
        OnPropertyChanged(nameof(DiagnosticsGoesItself));
        OnPropertyChanged(nameof(OffersDiagnosticsButton));
        AttachDiagnosticsCommand.RaiseCanExecuteChanged();
    }

    public AsyncRelayCommand AttachSupportCommand { get; }
    // Injected by the desktop app's entry point; the view model itself has
    // no window, so the same class would serve any future frontend.
    public Func<Task<string[]?>> PickPictureFiles { get; set; } = () => Task.FromResult<string[]?>(null);

    private async Task AttachSupportPictureAsync()
    {
        var paths = await PickPictureFiles();
        // A cancelled or empty pick changes nothing.
        if (paths is not { Length: > 0 }) return;
        foreach (var path in paths)
        {
            // A draft holds at most the budget's pictures (three, one fewer when the report goes
            // along); the rest of a multi-file pick is dropped with one message.
            if (SupportPictures.Count >= SupportAttachmentBudget)
            {
                SupportError = L.Format("support.attach.too_many", SupportAttachmentBudget);
                break;
            }
            var name = Path.GetFileName(path);
            byte[] bytes;
            try
            {
                // Size first, so a huge file is refused before it is read.
                var info = new FileInfo(path);
                // 2 × 1024 × 1024 = 2,097,152 bytes. A larger file is skipped and the next one is
                // still tried.
                if (info.Length > SupportAttachments.MaxImageBytes)
                {
                    SupportError = L.Get("support.attach.too_large");
                    continue;
                }
                bytes = await File.ReadAllBytesAsync(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                SupportError = L.Format("support.attach.unreadable", name);
                continue;
            }
            // The type is read from the bytes, not the file name. Each refusal overwrites
            // SupportError, so only the last one shows.
            var kind = SupportAttachments.DetectImageType(bytes);
            if (kind is null)
            {
                SupportError = L.Get("support.attach.not_image");
                continue;
            }
            var picture = new PendingPicture(name, kind, bytes);
            SupportPictures.Add(picture);
        }
    }

    public bool HasSupportPictures => SupportPictures.Count > 0;

    // "Attached" counts the debug block too: one condition for showing
    // the panel, its title and the selection lines.
    public bool HasSupportDraftAttachments => HasSupportPictures || IsDiagnosticsInDraft;
    public AsyncRelayCommand<PendingPicture> RemoveSupportPictureCommand { get; }

    private Task RemoveSupportPictureAsync(PendingPicture? picture)
    {
        if (picture is not null) SupportPictures.Remove(picture);
        return Task.CompletedTask;
    }

    public bool HasSupportReply => Screen.HasSupportReply;

    private async Task OpenSupportAsync()
    {
        IsInSupport = true;
        ClearError();
        SupportError = string.Empty;
        // Paints the conversation this install last read at once; the
        // fetch below replaces it.
        Support = _account.CachedSupport();
        // The busy state shows only when there is no cached conversation to show meanwhile.
        IsSupportBusy = Support is null;
        try
        {
            await RefreshSupportAsync();
        }
        finally
        {
            IsSupportBusy = false;
        }
    }

    private async Task RefreshSupportAsync()
    {
        Support = await _account.SupportAsync();
        SupportError = string.Empty;
        // Reading the conversation clears the unread mark.
        if (_state is not null && _state.SupportUnread != 0)
        {
            _state = _state with { SupportUnread = 0 };
            OnPropertyChanged(nameof(HasSupportReply));
        }
    }

    private async Task SendSupportAsync()
    {
        var text = SupportDraft.Trim();
        // Repeats the Send command's condition, since the method can be reached without it.
        if (text.Length == 0 && SupportPictures.Count == 0 && !IsDiagnosticsInDraft) return;
        IsSupportBusy = true;
        try
        {
            await SendSupportCoreAsync(text);
        }
        finally
        {
            IsSupportBusy = false;
        }
    }

    private async Task SendSupportCoreAsync(string text)
    {
        // The protection summary and the host's network are gathered only
        // while the debug block is coming along.
        var withDiagnostics = SupportDraftRules.SendsDiagnostics(
            Support, IsDiagnosticsInDraft);
        var protection = withDiagnostics ? await SecurityCenter.SummaryAsync() : null;
        IReadOnlyList<string>? protectionLine = protection is not null
            ? ["защита: " + protection]
            : null;
        var hostNetwork = withDiagnostics ? await Task.Run(() => NetworkAdapters.Describe()) : null;
        var technical = Diagnostics.Compose(AppVersion, RuntimeInformation.OSDescription,
            _state, StatusTitle, _vpn.LastError, null,
            BypassState, Norlelio.Core.BypassRule.AutoPartialForced(SelectedNode, _state?.Nodes),
            protectionLine);
        // Pictures go in the order the draft shows them.
        var sent = SupportPictures.Select(p => p.ToAttachment()).ToList();
        // The log bundle goes first, ahead of the pictures.
        var device = withDiagnostics ? await DiagnosticsAsync(technical, hostNetwork) : null;
        // Only the first attachment of the bundle is used.
        if (device is { Count: > 0 }) sent.Insert(0, device[0]);
        // At most three go. With the bundle in front, a draft of three pictures sends the bundle
        // and the first two. An empty list is sent as null.
        var attachments = sent.Count > 0 ? sent.Take(SupportAttachments.MaxPerMessage).ToArray() : null;
        await _account.SendSupportAsync(
            text,
            technical,
            attachments);
        // Cleared only after the send returned, so a failed send keeps the draft for another try.
        SupportDraft = string.Empty;
        SupportPictures.Clear();
        IsDiagnosticsInDraft = false;
        // The refresh brings in the message just sent.
        await RefreshSupportAsync();
    }

    // The engine's log, this app's journal and the service's own logs,
    // bundled into one attachment.
    private async Task<IReadOnlyList<SupportAttachment>> DiagnosticsAsync(string technical, IReadOnlyList<string>? network)
    {
        string? engineLog = null;
        // A log that cannot be exported leaves an empty entry, and the rest of the bundle still
        // goes.
        try { engineLog = await _vpn.ExportEngineLogAsync(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            AppJournal.Current.Failure("support", "engine log not collected", ex);
        }

        var logs = new List<LogSource>(2 + _vpn.ServiceLogs.Count)
        {
            new("движок", engineLog ?? string.Empty),
            new("действия приложения", AppJournal.Current.Path ?? string.Empty),
        };
        logs.AddRange(_vpn.ServiceLogs);
        return [Diagnostics.LogAttachment(technical, logs, LogTail.DefaultBudget, network)];
    }

    private static string AppVersion => Norlelio.Core.AppVersion.Current;

    #endregion

    #region Accounts

    public bool IsPickingAccount
    {
        get => _isPickingAccount;
        private set => _ = SetProperty(ref _isPickingAccount, value);
    }

    public IReadOnlyList<AccountOption> AccountOptions
    {
        get => _accountOptions;
        private set => _ = SetProperty(ref _accountOptions, value);
    }

    public string NewAccountToken
    {
        get => _newAccountToken;
        set
        {
            if (SetProperty(ref _newAccountToken, value?.Trim() ?? string.Empty))
                AddAccountCommand.RaiseCanExecuteChanged();
        }
    }

    private async Task OpenAccountPickerAsync()
    {
        IsPickingAccount = true;
        NewAccountToken = string.Empty;
        AccountError = null;
        // Known logins are listed from the start; their day counts can only
        // be filled in by asking each one, which happens after the list is
        // already on screen.
        AccountOptions = [.. _account.Accounts.Select(t => new AccountOption(t, t == _account.Token, null))];
        await RefreshAccountDetailsAsync();
    }

    // One read-only state per known login, taken while that login is shown
    // but not adopted. Logins whose account can no longer be read stay
    // listed under a statement saying so.
    private async Task RefreshAccountDetailsAsync()
    {
        var current = AccountOptions;
        var details = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var option in current)
        {
            // The active login's state is already held; peeking would repeat the same request.
            if (option.IsActive && _state is not null)
            {
                details[option.Token] = DescribeAccount(_state);
                continue;
            }
            try
            {
                var state = await _account.PeekAsync(option.Token);
                details[option.Token] = DescribeAccount(state);
            }
            catch (ApiException ex) when (ex.IsUnknownToken)
            {
                details[option.Token] = L.Get("logins.detail.invalid");
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
            {
                details[option.Token] = L.Get("logins.detail.unknown");
            }
        }
        // Details are matched by token onto the list captured at the start.
        AccountOptions = [.. current.Select(o => o with { Detail = details.GetValueOrDefault(o.Token) })];
    }

    private static string DescribeAccount(AccountState? state)
    {
        if (state is null) return L.Get("plan.noaccess");
        switch (state.Access)
        {
            case AccessLevel.Free:
                // Remaining traffic shows only when there is a quota; a quota of 0 gives the plain
                // free label.
                return state.TrialQuota > 0
                    ? L.Format("logins.detail.free", Bytes.Format(state.TrialLeft))
                    : L.Get("plan.free");
            case AccessLevel.Paid:
                var days = state.DaysLeft;
                // A DaysLeft of null or below zero shows the plan name alone.
                return days is >= 0
                    ? L.Format("logins.detail.paid",
                        PlanNames.Of(state, "plan.active"),
                        L.Plural("plural.days.left", days.Value))
                    : PlanNames.Of(state, "plan.active");
            default:
                return state.Status == SubscriptionStatus.Blocked
                    ? L.Get("plan.blocked")
                    : L.Get("plan.noaccess");
        }
    }

    // Adopting an account has to drop the current tunnel first: the
    // service caches one key for its whole lifetime, so a surviving
    // session would keep the previous login's plan and traffic.
    private async Task SelectAccountAsync(AccountOption? option)
    {
        // Picking the active login, or nothing, just closes the picker.
        if (option is null || option.IsActive)
        {
            IsPickingAccount = false;
            return;
        }
        ClearError();
        AccountError = null;
        if (IsConnected) await _vpn.DisconnectAsync();
        await _account.UseAccountAsync(option.Token);
        IsPickingAccount = false;
        // Cleared so RefreshAccountAsync resolves a node from the new account's list.
        SelectedNode = null;
        await RefreshAccountAsync();
        OnPropertyChanged(nameof(Token));
    }

    public bool IsAddingAccount
    {
        get => _isAddingAccount;
        private set
        {
            if (!SetProperty(ref _isAddingAccount, value)) return;
            OnPropertyChanged(nameof(CanEditNewAccount));
            AddAccountCommand.RaiseCanExecuteChanged();
        }
    }

    public bool CanEditNewAccount => !IsAddingAccount;

    public string? AccountError
    {
        get => _accountError;
        private set { if (SetProperty(ref _accountError, value)) OnPropertyChanged(nameof(HasAccountError)); }
    }

    public bool HasAccountError => !string.IsNullOrEmpty(AccountError);

    // Proved against the server before it becomes the current login, so a
    // mistyped or inactive key never replaces one that works.
    private async Task AddAccountAsync()
    {
        var token = NewAccountToken.Trim();
        if (!AccountToken.IsValid(token))
        {
            AccountError = L.Get("addlogin.invalid");
            return;
        }

        ClearError();
        AccountError = null;
        IsAddingAccount = true;
        try
        {
            if (IsConnected) await _vpn.DisconnectAsync();
            await _account.AddAccountAsync(token);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            AccountError = DescribeAddFailure(ex);
            return;
        }
        finally
        {
            IsAddingAccount = false;
        }

        // Reached only on success; a refused key stays in the box to be corrected.
        NewAccountToken = string.Empty;
        IsPickingAccount = false;
        SelectedNode = null;
        await RefreshAccountAsync();
        OnPropertyChanged(nameof(Token));
    }

    // Different sentences: a key the server does not recognise, the
    // server refusing attempts for a while, and having got no answer at
    // all — which is never the same thing.
    private static string DescribeAddFailure(Exception ex)
    {
        return ex switch
        {
            ApiException api when api.IsUnknownToken => L.Get("error.login.unknown.token"),
            ApiException api when api.IsRateLimited => L.Get("error.ratelimited.sentence"),
            ApiException api => api.Message,
            HttpRequestException => L.Get("error.offline.sentence"),
            TaskCanceledException => L.Get("error.timeout.sentence"),
            _ => ex.Message,
        };
    }

    public async Task ClaimLoginCodeAsync(string code)
    {
        try
        {
            // Inside the try, so a blank code ends as an error banner rather than escaping the
            // caller.
            ArgumentException.ThrowIfNullOrWhiteSpace(code);
            // Always asked: an account is a credential, not a preference,
            // and a second process must not be able to move this one onto
            // another person's account without the user seeing it happen.
            // The prompt comes before anything changes, including the
            // tunnel, so a declined claim leaves the program as it was.
            if (!await ConfirmAsync(L.Get("login.link.confirm"), L.Get("login.link.confirm.yes")))
            {
                AppJournal.Current.Info("account", "login link declined by user");
                return;
            }
            ClearError();
            // Same reasoning as elsewhere in this class: the service
            // caches one key for its whole lifetime, so a claimed account
            // must not share it with a live tunnel on the old one.
            if (IsConnected)
            {
                await _vpn.DisconnectAsync();
                // Routing changes only when a tunnel was up, so only then are the API connections
                // and the path reset.
                _connections?.Reset();
                _path = NetworkPath.Unknown;
            }
            await _account.ClaimLoginCodeAsync(code);
            // A node picked under another account means nothing under this
            // one; RefreshAccountAsync falls back to a sensible default.
            SelectedNode = null;
            await RefreshAccountAsync();
            OnPropertyChanged(nameof(Token));
            AppJournal.Current.Info("account", "login link accepted — account activated");
        }
        catch (Exception ex)
        {
            AppJournal.Current.Failure("account", "login link failed", ex);
            ReportError(ex);
        }
    }

    // Removing the active account would strand the app, so the control is
    // offered only on the rest.
    private async Task ForgetAccountAsync(AccountOption? option)
    {
        // Refused here as well as hidden on screen.
        if (option is null || option.IsActive) return;
        if (!await ConfirmAsync(L.Format("logins.forget.confirm", option.Token))) return;
        ClearError();
        _account.ForgetAccount(option.Token);
        AccountOptions = [.. _account.Accounts.Select(t => new AccountOption(t, t == _account.Token, null))];
        await RefreshAccountDetailsAsync();
    }

    #endregion

    #region Node state

    public bool IsPickingNode { get => _isPickingNode; private set => _ = SetProperty(ref _isPickingNode, value); }

    // Account refresh always re-resolves against the fresh node list: a
    // cached node must never connect to keys that are no longer issued.
    public VpnNode? SelectedNode { get => _selectedNode; private set { if (SetProperty(ref _selectedNode, value)) { OnPropertyChanged(nameof(SelectedNodeLabel)); OnPropertyChanged(nameof(SelectedNodeFlag)); OnPropertyChanged(nameof(HasSelectedNodeFlag)); OnPropertyChanged(nameof(SelectedNodeBadge)); OnPropertyChanged(nameof(HasSelectedNodeBadge)); OnPropertyChanged(nameof(NodeOptions)); } } }

    public string SelectedNodeLabel => SelectedNode?.Title ?? L.Get("node.auto.title");
    public IBrush? SelectedNodeFlag => SelectedNode is { IsAuto: false } node ? FlagBrushes.Of(node.CountryCode) : null;
    public bool HasSelectedNodeFlag => SelectedNodeFlag is not null;
    public string SelectedNodeBadge
    {
        get
        {
            var code = SelectedNode?.CountryCode;
            return code is { Length: > 0 } ? code : "XX";
        }
    }
    public bool HasSelectedNodeBadge => SelectedNode is { IsAuto: false } && SelectedNodeFlag is null;

    #endregion

    #region Screen state

    public bool IsConnected => Screen.IsConnected;
    public bool CanToggle => Screen.CanToggle;
    public string ActionText => Screen.ActionText;
    public DomeMode Dome => Screen.Dome;
    public string StatusTitle => Screen.StatusTitle;
    public string StatusDetail => Screen.StatusDetail;
    public string StatusNote => Screen.StatusNote;
    public bool HasStatusNote => StatusNote.Length > 0;
    public string? ErrorMessage { get => _errorMessage; private set => SetProperty(ref _errorMessage, value); }
    public bool HasError => Screen.HasError;
    public bool ErrorRecovering => Screen.ErrorRecovering;
    public AsyncRelayCommand DismissErrorCommand { get; }

    public string? SupportError
    {
        get => _supportError;
        private set
        {
            if (_supportError == value) return;
            _supportError = value;
            OnPropertyChanged(nameof(SupportError));
            OnPropertyChanged(nameof(HasSupportError));
        }
    }

    public bool HasSupportError => SupportError.Length > 0;

    public bool IsSupportBusy
    {
        get => _isSupportBusy;
        private set
        {
            if (_isSupportBusy == value) return;
            _isSupportBusy = value;
            OnPropertyChanged(nameof(IsSupportBusy));
        }
    }

    private void SetSupportError(Exception ex) => SupportError = NodeErrors.Translate(Describe(ex), _state);

    public async Task InitializeAsync()
    {
        try
        {
            await _account.EnsureAccountAsync();
            OnPropertyChanged(nameof(Token));
            await RefreshAccountAsync();
        }
        catch (Exception ex)
        {
            // A failed first refresh enters the retry series, and the poll keeps asking on its
            // back-off.
            PlanConnectionRetry(ex);
        }
        finally
        {
            // In finally, so the address row, the poll and auto-connect start even after a
            // failure.
            _ = RefreshPublicAddressAsync();
            _timer.Start();
            // Kicked off even when the very first account refresh failed:
            // wanting to connect right away under a flaking network is a
            // real way to start this app, and must not have to wait.
            _ = AutoConnectOnLaunchAsync();
        }
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs args) => _networkChanged = true;

    // A failure that reaches this method is an account refresh failure.
    // The retry policy decides when to ask again and whether the screen
    // says anything; a network-level failure speaks only while the tunnel
    // is not changing state.
    private void PlanConnectionRetry(Exception ex, bool pressed = false)
    {
        // Records the failure and returns the wait; whether the connect was pressed is passed
        // through to the policy.
        var wait = _retry.Fail(pressed);
        _nextAccountRefresh = DateTimeOffset.UtcNow + wait;
        AppJournal.Current.Warn("api", $"request failed attempt={_retry.Attempts} retry_in={LogFormat.Span(wait)} tunnel={_tunnel} pressed={pressed} {LogFormat.Error(ex)}");
        _resolveProbe.Observe(ex, _retry.Attempts);
        // A non-network failure is shown at once and recorded as the retry banner, so the next
        // successful refresh clears it.
        if (ex is not (HttpRequestException or TaskCanceledException))
        {
            ReportError(ex);
            _retryBanner = ErrorMessage;
            return;
        }

        // While the tunnel is moving, network failures stay quiet. Otherwise the policy decides
        // whether the banner is due.
        if (_tunnel is VpnStatus.Connecting or VpnStatus.Unstable or VpnStatus.Disconnecting || !_retry.BannerDue(pressed))
            return;
        var online = NetworkInterface.GetIsNetworkAvailable();
        _retryBanner = _retry.Banner(online);
        SetError(_retryBanner, ConnectionRetry.Kind(online));
    }

    private void EndRetrySeries()
    {
        if (!_retry.Failing) return;
        var failures = _retry.Attempts;
        _retry.Succeed();
        // Cleared only if the retry banner is still what the screen shows; a different error
        // raised since then stays.
        if (_retryBanner is not null && ErrorMessage == _retryBanner) ClearError();
        _retryBanner = null;
        AppJournal.Current.Info("api", $"request ok after_failures={failures} tunnel={_tunnel}");
    }

    private async Task RefreshAccountAsync(CancellationToken ct = default)
    {
        // A failure throws from here, before any stamp below. The previous state stays in place
        // and the caller plans the retry.
        _state = await _account.RefreshAsync(ct);
        _accountRefreshedAt = DateTimeOffset.UtcNow;
        _nextAccountRefresh = DateTimeOffset.UtcNow + AccountRefreshInterval;
        // A success ends any failure series and takes down its banner.
        EndRetrySeries();
        OnPropertyChanged(nameof(Token));
        // Resolution order, each step only when the one before left nothing. First the same
        // location in the fresh list, then the saved choice (once per run), then the first node.
        // Example: a picked node whose location left the list falls to the saved choice if that is
        // still unused, otherwise to the first entry.
        if (SelectedNode is not null)
            SelectedNode = Nodes.FirstOrDefault(n => n.Location == SelectedNode.Location);
        if (SelectedNode is null)
            SelectedNode = RestoredNode();
        if (SelectedNode is null)
            SelectedNode = Nodes.FirstOrDefault();
        OnPropertyChanged(nameof(Nodes));
        OnPropertyChanged(nameof(NodeOptions));
        OnPropertyChanged(nameof(CanPickNode));
        OnPropertyChanged(nameof(SelectedNodeLabel));
        OnPropertyChanged(nameof(SelectedNodeFlag));
        OnPropertyChanged(nameof(HasSelectedNodeFlag));
        OnPropertyChanged(nameof(SelectedNodeBadge));
        OnPropertyChanged(nameof(HasSelectedNodeBadge));
        OnPropertyChanged(nameof(OnlyNode));
        OnPropertyChanged(nameof(HasOnlyNode));
        OnPropertyChanged(nameof(OnlyNodeLabel));
        OnPropertyChanged(nameof(OnlyNodeFlag));
        OnPropertyChanged(nameof(HasOnlyNodeFlag));
        OnPropertyChanged(nameof(OnlyNodeBadge));
        OnPropertyChanged(nameof(HasOnlyNodeBadge));
        OnPropertyChanged(nameof(OnlyNodeLatency));
        OnPropertyChanged(nameof(HasOnlyNodeLatency));
        OpenNodePickerCommand.RaiseCanExecuteChanged();
        MeasureLatencyCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(Token));
        OnPropertyChanged(nameof(HasSupportReply));
        OnPropertyChanged(nameof(StatusTitle));
        OnPropertyChanged(nameof(StatusDetail));
        OnPropertyChanged(nameof(StatusNote));
        OnPropertyChanged(nameof(HasStatusNote));
        OnPropertyChanged(nameof(CanToggle));
        OnPropertyChanged(nameof(ActionText));
        OnPropertyChanged(nameof(Dome));
        OnPropertyChanged(nameof(CanPay));
        OnPropertyChanged(nameof(PayText));
        PayCommand.RaiseCanExecuteChanged();
        ToggleConnectionCommand.RaiseCanExecuteChanged();
        // Last, so the split is decided for the node resolved above.
        await ApplyBypassAsync();
    }

    // Hands the engine the split that the node and the saved preference
    // call for, and reconnects a live tunnel when what was applied changed.
    private async Task ApplyBypassAsync()
    {
        if (_state is not { } state) return;
        var forced = Norlelio.Core.BypassRule.IsForced(SelectedNode, state.Nodes);
        var desired = Norlelio.Core.BypassDecision.EngineSplitFor(forced, state.BypassEnabled);
        string? rangesHash;
        string[]? ranges;
        // A forced split takes the stored hash and downloads no list.
        if (forced)
        {
            rangesHash = state.BypassRangesHash;
            ranges = null;
        }
        else
        {
            (ranges, rangesHash) = await _account.BypassRangesAsync(state, SelectedNode);
        }
        // SetBypassList is called only when a split is wanted and a list actually came back.
        if (desired && ranges is not null) _vpn.SetBypassList(ranges);
        _vpn.BypassActive = desired;
        var token = _account.Token;
        // Compared against the last record before it is replaced below.
        var changed = Norlelio.Core.BypassApplied.Changes(_bypassApplied, token, forced, rangesHash, desired);
        // Recorded only when the outcome is fully known. When no list came back, the old record
        // stays, so a later call still sees the difference.
        if (forced || ranges is not null)
            _bypassApplied = new Norlelio.Core.BypassApplied(token, forced, rangesHash, desired);
        OnPropertyChanged(nameof(Bypass));
        OnPropertyChanged(nameof(BypassState));
        OnPropertyChanged(nameof(CanChangeBypass));
        OnPropertyChanged(nameof(IsBypassForced));
        OnPropertyChanged(nameof(IsBypassAutoPartial));
        // A changed split reaches a live tunnel only through a reconnect. That reconnect is
        // skipped while a recovery or another quiet reconnect is already redialling.
        if (changed && (forced || ranges is not null) && IsConnected && !_recovering && !_bypassReconnecting)
            _ = ReconnectQuietlyAsync("bypass", "routes changed");
    }

    // Redials the current node after a setting the engine only reads at
    // connect; a press of the button meanwhile cancels the redial.
    private async Task ReconnectQuietlyAsync(string area, string why)
    {
        // The node's key, falling back to the account's own when no node is chosen.
        var key = SelectedNode?.AccessKey ?? _state?.AccessKey;
        if (string.IsNullOrEmpty(key)) return;
        // Also keeps ApplyBypassAsync and the filter screen from starting another redial until
        // this one ends.
        _bypassReconnecting = true;
        try
        {
            // AutoReconnect decides whether the tunnel's current state allows a redial at all.
            if (!AutoReconnect.MayStart(_vpn.Status))
            {
                AppJournal.Current.Info(area, $"reconnect skipped reason=tunnel_state tunnel={_vpn.Status}");
                return;
            }
            AppJournal.Current.Info(area, why + " — reconnecting");
            _recoveryCancelled = false;
            await _vpn.DisconnectAsync();
            // Checked between the two steps: a stop pressed during the disconnect must not be
            // undone by dialling back up.
            if (_recoveryCancelled)
            {
                AppJournal.Current.Info(area, "reconnect cancelled reason=user_disconnected");
                return;
            }
            await _vpn.ConnectAsync(key);
        }
        catch (Exception ex)
        {
            AppJournal.Current.Failure(area, "reconnect failed", ex);
            SetError(NodeErrors.Translate(ex.Message, _state));
        }
        finally
        {
            _bypassReconnecting = false;
        }
    }

    public bool CanPay => Screen.CanPay;
    public string PayText => Screen.PayText;

    private async Task PayAsync()
    {
        // Process.Start can return null when the link is handed to an already running process,
        // hence the null-conditional dispose.
        var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            await _account.GetPayLinkAsync()) { UseShellExecute = true });
        // The next tick refreshes the account, so a payment shows without waiting two minutes.
        try { RefreshSoon(); }
        finally { process?.Dispose(); }
    }

    private async Task OpenCabinetAsync()
    {
        var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            await _account.GetCabinetLinkAsync()) { UseShellExecute = true });
        // Refreshed at once as well: whatever changed in the cabinet is
        // worth seeing without waiting for the next poll.
        try { RefreshSoon(); }
        finally { process?.Dispose(); }
    }

    private Task OpenPrivacyAsync()
    {
        // A public page, no account in it — straight to the browser.
        using var process = System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo("https://vpn-vendor.example/privacy") { UseShellExecute = true });
        return Task.CompletedTask;
    }

    // The platform whose build this client is. Null where nothing could be
    // offered to install — macOS, for one — so no request is made at all.
    private static string? ReleasePlatform =>
        OperatingSystem.IsWindows() ? "windows"
            : OperatingSystem.IsLinux() ? "linux"
            : null;

    public bool HasUpdate => UpdateCheck.IsNewer(Norlelio.Core.AppVersion.Current, _publishedVersion);

    public string UpdateText => L.Format("win.update.available", _publishedVersion ?? string.Empty);

    private async Task CheckUpdateAsync(string platform)
    {
        // A refusal waits as long as a success: the site is not hammered
        // with the same unanswered question every second.
        _nextUpdateCheck = DateTimeOffset.UtcNow + UpdateCheck.Interval;
        try
        {
            _publishedVersion = await _account.PublishedVersionAsync(platform);
            OnPropertyChanged(nameof(HasUpdate));
            OnPropertyChanged(nameof(UpdateText));
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Left for the next attempt.
            AppJournal.Current.Failure("app", "update check failed", ex);
        }
    }

    private Task OpenDownloadAsync()
    {
        using var process = System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo("https://vpn-vendor.example/download") { UseShellExecute = true });
        return Task.CompletedTask;
    }

    public void RefreshSoon() => _nextAccountRefresh = DateTimeOffset.MinValue;

    #endregion

    #region Poll loop

    private void Poll()
    {
        if (_networkChanged)
        {
            _networkChanged = false;
            // Only a failing series is cut short; a healthy one keeps its normal two-minute
            // spacing.
            if (_retry.Failing)
                _nextAccountRefresh = DateTimeOffset.MinValue;
        }
        // Read here rather than only where it is changed: the service can
        // announce a new rule set on its own. Equality-guarded inside, so
        // a stable rule set costs one read and repaints nothing.
        RefreshLockdown();

        // A recovery keeps the tunnel as it is for its whole run.
        if (_recovering) return;

        var tunnel = _vpn.Status;
        // When the route advances to a new path, the API connections are reset before any request
        // this tick.
        var (path, changedRoute) = NetworkRoute.Advance(tunnel, _path);
        _path = path;
        if (changedRoute) _connections?.Reset();

        if (tunnel != _tunnel)
        {
            var message = $"state={tunnel} prev={_tunnel} prev_for={LogFormat.Span(DateTimeOffset.UtcNow - _tunnelSince)} node={AppJournal.Describe(SelectedNode)}";
            if (tunnel == VpnStatus.Unstable) AppJournal.Current.Warn("tunnel", message);
            else AppJournal.Current.Info("tunnel", message);
            // Computed from the previous state before _tunnel is overwritten below. JournalDrop
            // and the resume policy both read it.
            _droppedWhileUp = ServiceLossResume.DroppedWhileUp(_tunnel, tunnel, _droppedWhileUp);
            // Logged on the first poll that sees Disconnected after a drop from up. JournalDrop
            // reads _stopAsked, so a stop the user asked for goes in as information, not a
            // warning.
            if (tunnel == VpnStatus.Disconnected && _droppedWhileUp) JournalDrop();
            // A tunnel that came up ends the attempt count of any service-loss series.
            if (tunnel == VpnStatus.Connected) _serviceResumeAttempts = 0;
            _tunnel = tunnel;
            _tunnelSince = DateTimeOffset.UtcNow;
            // The next failure is a new event to report, even word for word.
            // Only a new attempt or a successful tunnel clears it: on a
            // disconnect the same failure must stay a duplicate.
            if (tunnel is VpnStatus.Connecting or VpnStatus.Connected) _reportedFailure = null;
            // A retry banner survives a connect. Only a successful account refresh
            // (EndRetrySeries) takes it down.
            if (tunnel == VpnStatus.Connected && HasError && ErrorMessage != _retryBanner)
                ClearError();
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(ActionText));
            OnPropertyChanged(nameof(Dome));
            OnPropertyChanged(nameof(StatusTitle));
            OnPropertyChanged(nameof(CanToggle));
            ToggleConnectionCommand.RaiseCanExecuteChanged();
            // Blanked rather than left as the previous state's answer, and
            // re-asked for the new state; an empty row until it answers.
            PublicAddress = string.Empty;
            // Bumping the generation discards the answer of any lookup still in flight for the old
            // state, even when no new lookup starts below.
            _addressGeneration++;
            // Only settled states are asked. In the other states the row stays empty, and
            // the retry near the end of Poll asks once the tunnel settles.
            if (tunnel is VpnStatus.Disconnected or VpnStatus.Connected)
                _ = RefreshPublicAddressAsync();
        }

        var error = _vpn.LastError;
        // Reported only while disconnected and not during a pressed connect, whose own outcome is
        // still pending. ReportTunnelFailure drops repeats of the same failure.
        if (error is { Length: > 0 } && _tunnel == VpnStatus.Disconnected && !_connectPressed)
            ReportTunnelFailure(error, _vpn.LastErrorType);

        // Every five seconds while the support screen is open.
        if (IsInSupport && DateTimeOffset.UtcNow >= _nextSupportRefresh)
        {
            _nextSupportRefresh = DateTimeOffset.UtcNow + SupportRefreshInterval;
            _ = RefreshSupportQuietlyAsync();
        }

        // RefreshSoon and a network change set the due time to MinValue, which makes this fire on
        // the next tick.
        if (DateTimeOffset.UtcNow >= _nextAccountRefresh)
            _ = RefreshQuietlyAsync();

        // Platforms with no release (ReleasePlatform null) never ask.
        if (ReleasePlatform is { } platform && DateTimeOffset.UtcNow >= _nextUpdateCheck)
            _ = CheckUpdateAsync(platform);

        // With no address held (a first query that failed, say) the row
        // would otherwise sit empty until the tunnel changes state.
        if (PublicAddress.Length == 0 && _tunnel is VpnStatus.Disconnected or VpnStatus.Connected
            && DateTimeOffset.UtcNow >= _nextAddressRetry)
            _ = RefreshPublicAddressAsync();

        Watchdog();
    }

    // The one line that says why a tunnel came down: what the service
    // reported, or that it reported nothing and then went anyway.
    void JournalDrop()
    {
        var reported = _vpn.LastError;
        var error = reported is { Length: > 0 } ? reported : null;
        var kind = error is null ? null : _vpn.LastErrorType ?? "unknown";
        var detail = error is null ? "error=none" : $"error_type={kind} error=\"{LogScrubber.Mask(error)}\"";
        var verdict = ServiceLossResume.DropVerdict(kind, _stopAsked);
        var message = $"dropped from up {detail} {verdict} pressed={_connectPressed}";
        if (_stopAsked || verdict == "resume=yes") AppJournal.Current.Info("tunnel", message);
        else AppJournal.Current.Warn("tunnel", message);
    }

    // The client watches for the two ways a pressed connect dies and
    // acts on its own. Decisions are the TunnelWatchdog's; what remains
    // here is observation and restarting.
    //   - a tunnel that persists unusable is torn down and dialled again
    //   - a connect or disconnect that never settles is raised
    void Watchdog()
    {
        var now = DateTimeOffset.UtcNow;
        var held = now - _tunnelSince;
        _linkProbe.Observe(_tunnel == VpnStatus.Unstable, () => _vpn.TunnelDnsServers);
        // Steady holding is what earns the next recovery its full wait.
        if (_tunnel == VpnStatus.Connected) _recoveryPacer.Settled(held);
        var recoveryAllowed = _recoveryPacer.Allowed(now);
        var verdict = TunnelWatchdog.Decide(_tunnel, _vpn.IsPaused, held, HasError, recoveryAllowed);
        if (_tunnel == VpnStatus.Unstable && !recoveryAllowed && held >= TunnelWatchdog.UnstableLimit)
        {
            // One warning per stretch of held-back recovery. The flag rearms as soon as the tunnel
            // leaves that condition.
            if (!_recoveryHeldLogged)
            {
                _recoveryHeldLogged = true;
                AppJournal.Current.Warn("watchdog", $"recover held tunnel={_tunnel} held={LogFormat.Span(held)} streak={_recoveryPacer.Recoveries} next_allowed_in={LogFormat.Span(_recoveryPacer.WaitLeft(now))}");
            }
        }
        else
        {
            _recoveryHeldLogged = false;
        }
        switch (verdict)
        {
            case WatchdogVerdict.Recover:
                // Stamped before the recovery starts, so the pacer counts it even if it fails.
                // RecoverAsync is not awaited because the timer tick is synchronous.
                _recoveryPacer.Recovered(now);
                RecoverAsync();
                break;
            case WatchdogVerdict.ReportStuck:
                // The sentence names the direction that hung: a stop or a connect.
                SetError(_tunnel == VpnStatus.Disconnecting ? L.Get("main.error.disconnect.stuck") : L.Get("main.error.connect.stuck"));
                break;
        }
    }

    #region Recovery

    // The client's own wheel: tear the dead tunnel down and dial again on
    // the same account and node.
    async Task RecoverAsync()
    {
        var key = SelectedNode?.AccessKey ?? _state?.AccessKey;
        if (string.IsNullOrEmpty(key))
        {
            // With nothing to dial, the held clock restarts from zero. The watchdog then waits out
            // its limit again rather than deciding to recover on every tick.
            _tunnelSince = DateTimeOffset.UtcNow;
            AppJournal.Current.Error("watchdog", "recover impossible reason=no_access_key");
            return;
        }
        AppJournal.Current.Warn("watchdog", $"recover tunnel={_tunnel} held={LogFormat.Span(DateTimeOffset.UtcNow - _tunnelSince)} paused={_vpn.IsPaused} streak={_recoveryPacer.Recoveries}");
        // Reset at the start, so only a stop pressed during this run cancels it.
        _recoveryCancelled = false;
        // Makes Poll return straight after the lockdown read for the whole run. It is cleared in
        // finally however the run ends.
        _recovering = true;
        _tunnelSince = DateTimeOffset.UtcNow;
        // Set by hand so the screen shows a connect in progress, and _recovering keeps the poll
        // from overwriting it. Afterwards the poll sees the real status differ from Connecting and
        // runs its full state-change handling: log line, error clearing and address lookup.
        _tunnel = VpnStatus.Connecting;
        OnPropertyChanged(nameof(StatusTitle)); OnPropertyChanged(nameof(ActionText)); OnPropertyChanged(nameof(Dome));
        try
        {
            await _vpn.DisconnectAsync();
            // The user pressed the button while this ran: do not dial
            // back up behind it and undo what they asked for.
            if (_recoveryCancelled) return;
            await _vpn.ConnectAsync(key);
        }
        catch (Exception ex)
        {
            AppJournal.Current.Failure("watchdog", "recover failed", ex);
            SetError(NodeErrors.Translate(ex.Message, _state));
        }
        finally
        {
            _recovering = false;
            OnPropertyChanged(nameof(StatusTitle));
            // After a redial the pooled API connections and the tracked path are dropped, and the
            // account is refreshed on the next tick.
            _connections?.Reset(); _path = NetworkPath.Unknown; _nextAccountRefresh = DateTimeOffset.MinValue;
        }
    }

    private async Task RefreshSupportQuietlyAsync()
    {
        try
        {
            await RefreshSupportAsync();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // The next tick asks again.
        }
    }

    #endregion

    private async Task RefreshQuietlyAsync()
    {
        // Pushed forward before awaiting, so the next ticks do not start a second refresh while
        // this one is in flight. A failure replaces it with the retry back-off.
        _nextAccountRefresh = DateTimeOffset.UtcNow + AccountRefreshInterval;
        try
        {
            await RefreshAccountAsync();
        }
        catch (Exception ex)
        {
            PlanConnectionRetry(ex);
        }
    }

    #endregion

    #region Connection actions

    private async Task ToggleConnectionAsync()
    {
        ClearError();
        // A press starts the recovery pacing from scratch.
        _recoveryPacer.Reset();
        // What the button will do comes from the screen state: a connect
        // the tunnel has already stopped waiting for reads as a stop.
        if (Screen.TogglePressStops)
        {
            AppJournal.Current.Info("ui", $"disconnect pressed tunnel={_tunnel}");
            // Cancels a running recovery or quiet reconnect before it dials again. It also tells
            // drop logging and the resume policy that this stop was asked for.
            _recoveryCancelled = true;
            _stopAsked = true;
            EndServiceResume();
            await _vpn.DisconnectAsync();
            return;
        }

        ShowConnectPressed(true);
        try
        {
            await ConnectPressedAsync();
        }
        finally
        {
            // Dropped once the attempt has ended; what decides on screen
            // afterwards is the tunnel's own state.
            ShowConnectPressed(false);
        }
    }

    private async Task ConnectPressedAsync()
    {
        if (!await RefreshBeforeConnectAsync()) return;
        if (_state?.CanConnect != true)
        {
            AppJournal.Current.Warn("ui", "connect pressed — refused reason=no_access");
            SetError(L.Get("main.error.noaccess"));
            return;
        }

        AppJournal.Current.Info("ui", "connect pressed node=" + AppJournal.Describe(SelectedNode));
        // From here an unreachable service counts as an error of this run, not stale history.
        _connectAsked = true;
        _stopAsked = false;
        EndServiceResume();
        _reportedFailure = null;
        // _state is non-null here, because CanConnect was checked true above.
        await _vpn.ConnectAsync(SelectedNode?.AccessKey ?? _state.AccessKey);
    }

    // Refreshes the account before a connect, for at most five seconds
    // (PreConnectRefreshLimit). Fresh state is reused; an account that
    // cannot be checked but is already known falls through to the connect,
    // because ConnectPressedAsync still enforces its must-be-active rule.
    private async Task<bool> RefreshBeforeConnectAsync()
    {
        // A recent refresh is good state already: an explicit press would
        // otherwise repeat the same request moments after the poll's.
        if (_accountRefreshedAt is { } refreshed && _state is not null
            && DateTimeOffset.UtcNow - refreshed < AccountRefreshInterval)
        {
            AppJournal.Current.Info("api", "account fresh age=" + LogFormat.Span(DateTimeOffset.UtcNow - refreshed) + " — connecting without a refresh");
            return true;
        }
        var watch = Stopwatch.StartNew();
        // Cancels the refresh after five seconds.
        using var limit = new CancellationTokenSource(PreConnectRefreshLimit);
        try
        {
            await RefreshAccountAsync(limit.Token);
            AppJournal.Current.Info("api", "refresh before connect ok took=" + LogFormat.Span(watch.Elapsed));
            return true;
        }
        // The connect's must-be-active rule decides against the last
        // known state.
        catch (Exception ex) when ((ex is HttpRequestException or OperationCanceledException)
            && _state is not null)
        {
            AppJournal.Current.Warn("api", "refresh before connect failed took=" + LogFormat.Span(watch.Elapsed)
                + " — connecting with known account " + LogFormat.Error(ex));
            return true;
        }
        catch (Exception ex)
        {
            // With no known account there is nothing to decide on. The failure enters the retry
            // series and the connect is abandoned.
            PlanConnectionRetry(ex, pressed: true);
            return false;
        }
    }

    #endregion

    #region Nodes and accounts

    private VpnNode? RestoredNode()
    {
        // An empty list does not use up the single restore. The saved choice applies only to the
        // first list that has nodes, so a later account switch lands on the first node instead.
        if (_nodeChoiceRestored || Nodes.Count == 0) return null;
        _nodeChoiceRestored = true;
        if (_nodeChoice.Read() is not { } location) return null;
        // A saved location missing from the list yields null, and the caller falls back to the
        // first node.
        return Nodes.FirstOrDefault(n => n.Location == location);
    }

    private async Task SelectNodeAsync(VpnNode node)
    {
        // Compared by location, not by reference, because a refresh replaces the node objects.
        var changed = SelectedNode?.Location != node.Location;
        SelectedNode = node;
        // Saved even when unchanged.
        _nodeChoice.Write(node.Location);
        IsPickingNode = false;
        ClearError();
        if (!changed) return;
        // Set around both steps so ApplyBypassAsync does not start a
        // second reconnect behind this one.
        _bypassReconnecting = true;
        try
        {
            await ApplyBypassAsync();
            // Only a live tunnel is moved to the new node.
            if (!IsConnected) return;
            await _vpn.DisconnectAsync();
            await _vpn.ConnectAsync(node.AccessKey);
        }
        finally
        {
            _bypassReconnecting = false;
        }
    }

    #endregion

    #region Authentication

    private void ReportError(Exception ex) => SetError(NodeErrors.Translate(Describe(ex), _state));

    private static string Describe(Exception ex) => ErrorText.Of(ex);

    private void ReportTunnelFailure(string error, string? typeName)
    {
        // Each distinct failure is reported once: the service keeps its
        // last error until the next successful connect, so without this
        // the same sentence returned on every poll.
        var fingerprint = typeName + ": " + error;
        if (fingerprint == _reportedFailure) return;
        _reportedFailure = fingerprint;
        // A failure that starts or continues a service-loss resume is not shown, because the
        // tunnel is expected back on its own.
        if (TryContinueServiceResume(typeName)) return;
        // An unreachable service with no connect in this run is stale
        // history, not an error of the run.
        if (!_connectAsked && typeName == nameof(VpnServiceUnreachableException))
        {
            AppJournal.Current.Info("tunnel", "stale service state ignored — service was restarted, no connect asked in this run");
            return;
        }
        AppJournal.Current.Error("tunnel", $"connect failed type={typeName} msg=\"{LogScrubber.Mask(error)}\"");
        NodePathProbe.JournalAsync(_vpn.LastAccessKey);
        var message = NodeErrors.Translate(error, _state);
        // When the translation hands the raw service text back unchanged, there was no sentence
        // for it. The generic connect failure is shown instead of the raw text.
        SetError(message == error ? L.Get("main.error.connect.failed") : message);
    }

    // After an unexpected service loss the normal UI cycle does not start
    // a connect again, so do it with a bounded back-off unless the user
    // asked to stop.
    private async Task ResumeAfterServiceLossAsync(TimeSpan delay)
    {
        var series = _serviceResumeSeries;
        _serviceResumeAttempts++;
        AppJournal.Current.Warn("tunnel", (_serviceResumeAttempts == 1
            ? "service lost under live tunnel"
            : "reconnect after service loss failed") + $" — reconnecting attempt={_serviceResumeAttempts} in={LogFormat.Span(delay)}");
        await Task.Delay(delay);
        // EndServiceResume bumps the series when the user presses connect or stop during the wait.
        // This run then stands down without touching the flags the new series owns.
        if (series != _serviceResumeSeries) return;

        // Cleared before dialling, not after. If this connect fails, TryContinueServiceResume
        // below must be free to schedule the next attempt. Otherwise it would read the loop as
        // still pending and swallow the failure.
        _serviceResumeScheduled = false;
        if (_stopAsked || _tunnel != VpnStatus.Disconnected || _connectPressed)
        {
            AppJournal.Current.Info("tunnel", $"reconnect after service loss skipped stop_asked={_stopAsked} tunnel={_tunnel} pressed={_connectPressed}");
            _serviceResumeAttempts = 0;
            return;
        }

        var key = SelectedNode?.AccessKey ?? _state?.AccessKey;
        if (string.IsNullOrEmpty(key))
        {
            AppJournal.Current.Error("tunnel", "reconnect after service loss impossible reason=no_access_key");
            _serviceResumeAttempts = 0;
            SetError(L.Get("main.error.connect.failed"));
            return;
        }

        _reportedFailure = null;
        ShowConnectPressed(true);
        try
        {
            await _vpn.ConnectAsync(key);
        }
        catch (Exception ex)
        {
            AppJournal.Current.Failure("tunnel", "reconnect after service loss failed", ex);
            // The same check after the dial: a press made while it ran leaves the outcome to the
            // new series.
            if (series != _serviceResumeSeries) return;
            if (!TryContinueServiceResume(ex.GetType().Name))
                ReportError(ex);
        }
        finally
        {
            ShowConnectPressed(false);
        }
    }

    // Reconnect after an unexpected *service* loss (process gone, IPC
    // refused, wake race): the user still wants the tunnel. The delays
    // come from ServiceLossResume.
    private bool TryContinueServiceResume(string? errorType)
    {
        // While an attempt is waiting, further failures are absorbed here. A repeated report of
        // the same loss never starts a second loop.
        if (_serviceResumeScheduled) return true; // loop already owns the next step
        var delay = ServiceLossResume.NextDelay(errorType, _droppedWhileUp, _stopAsked, _serviceResumeAttempts);
        // No delay means the policy has given up, or the user asked to stop. Attempts restart from
        // zero and the caller shows the error instead.
        if (delay is not { } nextDelay) { _serviceResumeAttempts = 0; return false; }

        _serviceResumeScheduled = true;
        // Fire-and-forget: the wait must not stall the synchronous poll.
        _ = ResumeAfterServiceLossAsync(nextDelay);
        return true;
    }

    private void EndServiceResume()
    {
        // A pressed connect or stop means the supervision should stand
        // down; an invalidated series must not reconnect behind it.
        _serviceResumeSeries++;
        _serviceResumeScheduled = false;
        _serviceResumeAttempts = 0;
    }

    private void ShowConnectPressed(bool pressed)
    {
        // An unchanged value raises nothing.
        if (_connectPressed == pressed) return;
        _connectPressed = pressed;
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(ActionText));
        OnPropertyChanged(nameof(Dome));
        OnPropertyChanged(nameof(StatusTitle));
        OnPropertyChanged(nameof(CanToggle));
        ToggleConnectionCommand.RaiseCanExecuteChanged();
    }

    private void SetError(string message, BannerKind kind = BannerKind.Error)
    {
        _errorKind = kind;
        ErrorMessage = message;
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(ErrorRecovering));
    }

    private void ClearError()
    {
        _errorKind = BannerKind.Error;
        ErrorMessage = null;
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(ErrorRecovering));
    }

    // Turning the retry banner away tells the retry series to stop
    // showing it; a query already out is not recalled.
    private void DismissError()
    {
        // Dismissing the retry banner tells the series; any other banner is just cleared.
        if (_retryBanner is not null && ErrorMessage == _retryBanner) _retry.Dismiss();
        ClearError();
    }

    private void OnAccountReset(object? sender, EventArgs args)
    {
        OnPropertyChanged(nameof(Token));
    }

    #endregion

    public void Dispose()
    {
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        _timer.Stop();
        _account.AccountReset -= OnAccountReset;
        // The controller passed to the constructor is disposed with this view model.
        _vpn.Dispose();
    }
}

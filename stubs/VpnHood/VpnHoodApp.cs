// Stand-in for the VPN engine library: the window's side of the engine. It hands a connection to the
// device's service host in vpn.config, starts the host through the device, and follows it in vpn.status
// and through its message channel.
using Microsoft.Extensions.Logging;
using VpnHood.AppLib.Api.App;
using VpnHood.AppLib.Api.Proxies;
using VpnHood.AppLib.Api.Sessions;
using VpnHood.AppLib.App.VpnProfiles;
using VpnHood.Core.Client.Abstractions;
using VpnHood.Core.Client.Devices.Abstractions;
using VpnHood.Core.Client.VpnServices.Abstractions;
using VpnHood.Net.Toolkit.Logging;

namespace VpnHood.AppLib.App;

public sealed class VpnHoodApp : IDisposable
{
    private readonly IDevice _device;
    private readonly AppOptions _options;
    private readonly AppLogFile _log;
    private readonly Timer _watcher;
    private readonly Lock _gate = new();

    /// <summary>The connection last handed to the host; a status about any other is not read.</summary>
    private Guid? _configId;
    private string? _lastStatus;

    private VpnHoodApp(IDevice device, AppOptions options)
    {
        _device = device;
        _options = options;
        Directory.CreateDirectory(options.Context.StoragePath);
        Directory.CreateDirectory(options.Context.NoBackupStoragePath);
        Settings = AppSettings.Load(Path.Combine(options.Context.StoragePath, "settings.json"));
        SettingsService = new AppSettingsService(Settings);
        VpnProfileService = new VpnProfileService(Settings);
        _log = new AppLogFile(Path.Combine(NoBackupStorageFolderPath, "app.log"));
        State = new AppState(_log.Path);
        VhLogger.AddProvider(_log);
        _watcher = new Timer(_ => Watch(), null, options.EventWatcherInterval, options.EventWatcherInterval);
    }

    public static VpnHoodApp Init(IDevice device, AppOptions options) => new(device, options);

    public AppSettings Settings { get; }
    public UserSettings UserSettings => Settings.UserSettings;
    public AppSettingsService SettingsService { get; }
    public VpnProfileService VpnProfileService { get; }
    public AppState State { get; }
    public string NoBackupStorageFolderPath => _options.Context.NoBackupStoragePath;
    public string TempFolderPath => Path.Combine(_options.Context.StoragePath, "temp");

    public event EventHandler? ConnectionStateChanged;

    private string StatusPath => Path.Combine(_device.VpnServiceConfigFolder, "vpn.status");

    /// <summary>Returns once the host reports the connection up; throws when it reports it failed.</summary>
    public async Task Connect(ConnectOptions? connectOptions = null, CancellationToken cancellationToken = default)
    {
        var profileId = connectOptions?.VpnProfileId ?? UserSettings.VpnProfileId;
        var profile = Settings.VpnProfiles.FirstOrDefault(p => p.VpnProfileId == profileId)
                      ?? throw new InvalidOperationException("There is no VPN profile to connect with.");
        var config = new VpnConfig
        {
            AccessKey = profile.AccessKey,
            AdapterName = _options.AdapterName,
            AppId = _options.Context.AppId,
            UseTcpProxy = UserSettings.UseTcpProxy
        };
        // Each connection starts a new engine log.
        File.Delete(_log.Path);
        lock (_gate) _configId = config.Id;
        Update(AppConnectionState.Connecting, null, null, TcpProxyUsageReason.None);
        try
        {
            Directory.CreateDirectory(_device.VpnServiceConfigFolder);
            StandInJson.Write(Path.Combine(_device.VpnServiceConfigFolder, "vpn.config"), config);
            await _device.StartVpnService(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Update(AppConnectionState.None, null, ApiError.From(ex), TcpProxyUsageReason.None);
            throw;
        }

        while (true)
        {
            FollowStatus();
            if (State.ConnectionState != AppConnectionState.Connecting) break;
            await Task.Delay(_options.EventWatcherInterval, cancellationToken).ConfigureAwait(false);
        }
        if (State is { ConnectionState: AppConnectionState.None, LastError: { } error })
            throw new InvalidOperationException(error.Message);
    }

    /// <summary>Asked of the host over its message API; a host that does not answer is reported unreachable.</summary>
    public async Task Disconnect()
    {
        if (State.ConnectionState == AppConnectionState.None) return;
        Update(AppConnectionState.Disconnecting, State.SessionInfo, null, State.TcpProxyUsageReason);
        try
        {
            await _device.CreateMessageClient().Disconnect().ConfigureAwait(false);
            Update(AppConnectionState.None, null, null, TcpProxyUsageReason.None);
        }
        catch (Exception ex)
        {
            Update(AppConnectionState.None, null, ApiError.From(new VpnServiceUnreachableException(ex.Message)), TcpProxyUsageReason.None);
        }
    }

    public async Task CopyLogToStream(Stream stream)
    {
        await using var log = new FileStream(_log.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        await log.CopyToAsync(stream).ConfigureAwait(false);
    }

    /// <summary>
    /// Follows vpn.status and, while connected, the host itself: a host gone without a word (killed)
    /// leaves its status at Connected, so a channel that refuses is reported as an unreachable host.
    /// </summary>
    private void Watch()
    {
        FollowStatus();
        if (State.ConnectionState != AppConnectionState.Connected) return;
        try
        {
            _device.CreateMessageClient().Probe().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // A host that stopped in order has reported it by now.
            FollowStatus();
            if (State.ConnectionState == AppConnectionState.Connected)
                Update(AppConnectionState.None, null, ApiError.From(new VpnServiceUnreachableException(ex.Message)), TcpProxyUsageReason.None);
        }
    }

    /// <summary>Takes a new status of the current connection into <see cref="State"/>.</summary>
    private void FollowStatus()
    {
        ConnectionInfo? info;
        lock (_gate)
        {
            string text;
            try { text = File.ReadAllText(StatusPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
            if (text == _lastStatus) return;
            info = StandInJson.TryRead<ConnectionInfo>(StatusPath);
            if (info is null || info.ConfigId != _configId) return;
            _lastStatus = text;
        }
        var state = info.ClientState switch
        {
            ClientState.Connected => AppConnectionState.Connected,
            ClientState.None => AppConnectionState.None,
            ClientState.Disconnecting => AppConnectionState.Disconnecting,
            _ => AppConnectionState.Connecting
        };
        Update(state, info.SessionInfo, info.Error, info.TcpProxyUsageReason);
    }

    private void Update(AppConnectionState state, SessionInfo? session, ApiError? error, TcpProxyUsageReason reason)
    {
        lock (_gate)
        {
            State.ConnectionState = state;
            State.SessionInfo = session;
            State.LastError = error;
            State.TcpProxyUsageReason = reason;
        }
        VhLogger.Log(LogLevel.Information, $"state={state}" + (error is null ? "" : $" error={error.TypeName} {error.Message}"));
        ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        _watcher.Dispose();
        VhLogger.RemoveProvider(_log);
        _device.Dispose();
    }

    /// <summary>app.log: the engine's lines in this process.</summary>
    private sealed class AppLogFile(string path) : ILoggerProvider, ILogger
    {
        public string Path { get; } = path;

        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            var line = $"{DateTime.UtcNow:O} {logLevel} {formatter(state, exception)}"
                       + (exception is null ? "" : $" {exception.GetType().Name}: {exception.Message}");
            lock (this) File.AppendAllText(Path, line + "\n");
        }

        public void Dispose() { }
    }

    /// <summary>Named by the window's resume rule.</summary>
    private sealed class VpnServiceUnreachableException(string message) : Exception(message);
}

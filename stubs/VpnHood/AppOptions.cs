// Stand-in for the VPN engine library: what the window tells the app side when it starts it.
using VpnHood.Net.Toolkit.Assets;

namespace VpnHood.AppLib.App;

public sealed class AppOptionsContext
{
    public string AppId { get; init; } = string.Empty;
    public string AppName { get; init; } = string.Empty;
    public Version AppVersion { get; init; } = new();

    /// <summary>Where settings.json is kept.</summary>
    public string StoragePath { get; init; } = string.Empty;

    /// <summary>Where the engine's log, app.log, is kept.</summary>
    public string NoBackupStoragePath { get; init; } = string.Empty;

    public FolderAssetProvider? PackagedAssetProvider { get; init; }
}

public sealed class AppOptions
{
    /// <param name="isCreateLogger">The stand-in keeps app.log either way.</param>
    public AppOptions(AppOptionsContext context, bool isCreateLogger) => Context = context;

    public AppOptionsContext Context { get; }
    public string PackageTitle { get; init; } = string.Empty;
    public string CompanyName { get; init; } = string.Empty;

    /// <summary>Name of the TUN interface the connection opens.</summary>
    public string AdapterName { get; init; } = string.Empty;

    public string LogoAssetPath { get; init; } = string.Empty;
    public string PrivacyConsentAssetName { get; init; } = string.Empty;
    public string? DeviceId { get; init; }
    public bool IsAddAccessKeySupported { get; init; }

    /// <summary>How often the host's status is read.</summary>
    public TimeSpan EventWatcherInterval { get; init; } = TimeSpan.FromSeconds(1);
}

public sealed class ConnectOptions
{
    public Guid? VpnProfileId { get; set; }
}

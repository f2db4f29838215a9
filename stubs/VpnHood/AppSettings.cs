// Stand-in for the VPN engine library: the app side's settings, kept in settings.json under the storage path.
using VpnHood.AppLib.Api.SplitTunneling;
using VpnHood.AppLib.App.VpnProfiles;

namespace VpnHood.AppLib.App;

public sealed class AppSettings
{
    private string _path = string.Empty;

    public UserSettings UserSettings { get; init; } = new();
    public SplitIpsViaDevice? SplitIpsViaDevice { get; set; }
    public List<VpnProfile> VpnProfiles { get; init; } = [];

    internal static AppSettings Load(string path)
    {
        var settings = StandInJson.TryRead<AppSettings>(path) ?? new();
        settings._path = path;
        return settings;
    }

    public void Save() => StandInJson.Write(_path, this);
}

public sealed class UserSettings
{
    public bool DropQuic { get; set; }
    public bool UseTcpProxy { get; set; }
    public Guid? VpnProfileId { get; set; }
    public SplitTunnelingSettings SplitTunneling { get; init; } = new();
}

public sealed class SplitTunnelingSettings
{
    public bool UseLocalNetwork { get; set; }
    public bool UseIpViaDevice { get; set; }
}

public sealed class AppSettingsService(AppSettings settings)
{
    public SplitIpViaDeviceSettings SplitIpViaDeviceSettings { get; } = new(settings);
}

public sealed class SplitIpViaDeviceSettings(AppSettings settings)
{
    public void Set(SplitIpsViaDevice value)
    {
        settings.SplitIpsViaDevice = value;
        settings.Save();
    }
}

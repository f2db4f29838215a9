// Stand-in for the VPN engine library: the access keys the app side has taken in.
using VpnHood.Core.Client;

namespace VpnHood.AppLib.App.VpnProfiles;

public sealed class VpnProfile
{
    public Guid VpnProfileId { get; init; } = Guid.NewGuid();
    public string AccessKey { get; init; } = string.Empty;
}

public sealed class VpnProfileService(AppSettings settings)
{
    /// <summary>
    /// Refuses a key that does not decode. A key already taken in gives its profile back. The
    /// profile is kept with the settings, which the caller saves.
    /// </summary>
    public VpnProfile ImportAccessKey(string accessKey)
    {
        AccessKeyInfo.Parse(accessKey);
        var profile = settings.VpnProfiles.FirstOrDefault(p => p.AccessKey == accessKey);
        if (profile is null)
        {
            profile = new VpnProfile { AccessKey = accessKey };
            settings.VpnProfiles.Add(profile);
        }
        return profile;
    }
}

using System.Linq;

namespace Norlelio.Vpn;

// The fixed install location for the standalone service and the systemd unit
// paths that indicate it is installed. An environment variable can override
// the service folder.
public static class ServiceFolder
{
    public const string EnvOverride = "NORLELIO_SERVICE_FOLDER";
    public const string Root = "/var/lib/norlelio";
    public const string GroupName = "norlelio";

    /// <summary>
    /// An empty override variable counts as unset and falls back to the default under Root.
    /// </summary>
    public static string Path =>
        Environment.GetEnvironmentVariable(EnvOverride) is { Length: > 0 } over
            ? over
            : System.IO.Path.Combine(Root, "vpn-service");

    /// <summary>
    /// Any one of these unit files existing is enough for HasRootService.
    /// </summary>
    public static readonly string[] UnitPaths = [
        "/usr/lib/systemd/system/norlelio-vpnservice.service",
        "/lib/systemd/system/norlelio-vpnservice.service",
        "/etc/systemd/system/norlelio-vpnservice.service"
    ];

    // An installed unit file counts as a root service; so does the env
    // override, which serves as the test seam.
    public static bool HasRootService() =>
        UnitPaths.Any(File.Exists)
        || Environment.GetEnvironmentVariable(EnvOverride) is { Length: > 0 };
}

// Stand-in for the product's HTTP API server: its settings, read from the "Stand" section of appsettings.json.
namespace ApiServer;

public sealed class StandSettings
{
    /// <summary>Address and port of the TCP listener that node keys point at.</summary>
    public string NodeHost { get; init; } = "127.0.0.1";
    public int NodePort { get; init; } = 5443;

    /// <summary>The "hname" in keys: the account key gets this name, a node gets "location.HostName".</summary>
    public string HostName { get; init; } = "node.stand.example";

    /// <summary>DNS servers of a session, written into every key as "dns".</summary>
    public string[] Dns { get; init; } = [];

    public long TrialQuota { get; init; }
    public int TrialResetDays { get; init; } = 1;
    public int LoginCodeMinutes { get; init; } = 10;
    public int PayCodeMinutes { get; init; } = 30;
    public string PayBot { get; init; } = "stand_pay_bot";
    public string CabinetUrl { get; init; } = "https://cabinet.example/";
    public string OperatorName { get; init; } = "Support";

    /// <summary>Support greeting by language ("ru", "en", ...); "en" is the fallback.</summary>
    public Dictionary<string, string> Greeting { get; init; } = new();

    public string[] BypassRanges { get; init; } = [];
    public NodeSettings[] Nodes { get; init; } = [];

    /// <summary>Release manifest by platform key ("linux", "windows").</summary>
    public Dictionary<string, ReleaseSettings> Download { get; init; } = new();

    public string DefaultEndpoint() => NodeHost.Contains(':') ? $"[{NodeHost}]:{NodePort}" : $"{NodeHost}:{NodePort}";
}

public sealed class NodeSettings
{
    public string Name { get; init; } = "";
    public string? CountryCode { get; init; }
    public string? City { get; init; }
    public string Location { get; init; } = "";

    /// <summary>"normal", "high" or "down".</summary>
    public string Load { get; init; } = "normal";
    public bool Masking { get; init; }
    public bool Bypass { get; init; }

    /// <summary>"host:port" overriding the default endpoint, e.g. a port where nothing listens.</summary>
    public string? Endpoint { get; init; }
}

public sealed class ReleaseSettings
{
    public string Version { get; init; } = "";
    public string? Url { get; init; }
}

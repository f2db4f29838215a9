// Stand-in for the VPN engine library: its access key, "vh://" and base64 of JSON with the server's
// endpoints under "ser"/"ep", its name under "ser"/"hname", and the session's DNS servers under "dns".
using System.Net;
using System.Text.Json;

namespace VpnHood.Core.Client;

internal sealed record AccessKeyInfo(string? HostName, IPEndPoint[] Endpoints, IPAddress[] DnsServers)
{
    private const string Prefix = "vh://";

    /// <summary>Throws ArgumentException for a key that does not decode or names no server.</summary>
    public static AccessKeyInfo Parse(string accessKey)
    {
        try
        {
            if (!accessKey.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                throw new FormatException($"An access key starts with {Prefix}.");
            using var document = JsonDocument.Parse(Convert.FromBase64String(accessKey[Prefix.Length..]));
            var server = document.RootElement.GetProperty("ser");
            var endpoints = server.GetProperty("ep").EnumerateArray().Select(e => IPEndPoint.Parse(e.GetString()!)).ToArray();
            if (endpoints.Length == 0)
                throw new FormatException("The access key names no server endpoint.");
            var dns = document.RootElement.TryGetProperty("dns", out var list)
                ? list.EnumerateArray().Select(e => IPAddress.Parse(e.GetString()!)).ToArray()
                : [];
            var hostName = server.TryGetProperty("hname", out var name) ? name.GetString() : null;
            return new AccessKeyInfo(hostName, endpoints, dns);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new ArgumentException($"The access key is malformed: {ex.Message}", nameof(accessKey), ex);
        }
    }
}

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Norlelio.Core;

/// <summary>
/// Reads endpoints and the host name straight from an access key without contacting the server, and
/// times a plain TCP connect to the primary endpoint.
/// </summary>
public static class NodeProbe
{
    /// <summary>How long one connect may take before the node is declared unreachable.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    /// <summary>Plan address pools. An endpoint inside one is the tunnel itself, not the node.</summary>
    private static readonly IPNetwork[] TunnelPools =
        [IPNetwork.Parse("10.240.0.0/12"), IPNetwork.Parse("fd12:2020::/48")];

    /// <summary>Every public endpoint of a node, in the order the key lists them — the first is the primary one.</summary>
    public static IReadOnlyList<string> EndpointsOf(string accessKey)
    {
        // A missing or non-array "ep" gives an empty list, and blank entries are dropped, so the
        // order of the remaining endpoints is kept.
        var endpoints = ReadServer(accessKey, static server => server.TryGetProperty("ep", out var ep) &&
                                                               ep.ValueKind == JsonValueKind.Array
            ? ((IReadOnlyList<string>) [.. ep.EnumerateArray().Select(static e => e.GetString()).Where(static e => !string.IsNullOrWhiteSpace(e)).Select(static e => e!)])
            : [])
            ;
        // An unreadable key returns null from ReadServer; callers always get a list, empty rather
        // than null.
        return endpoints ?? [];
    }

    /// <summary>The server's own name, printed on the node (<c>hname</c>). Null when the key carries none.</summary>
    public static string? HostNameOf(string accessKey) =>
        ReadServer(accessKey, static server =>
            server.TryGetProperty("hname", out var hname) && hname.ValueKind == JsonValueKind.String
                ? hname.GetString() : null);

    /// <summary>One field of the server object carried inside a key, without talking to the server.</summary>
    private static T? ReadServer<T>(string accessKey, Func<JsonElement, T?> read) where T : class
    {
        if (string.IsNullOrWhiteSpace(accessKey))
        {
            return null;
        }

        var raw = accessKey.Trim();
        foreach (var prefix in new[] { "vh://", "vhkey://", "vh:", "vhkey:" })
        {
            if (raw.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                raw = raw[prefix.Length..];
                break;
            }
        }

        try
        {
            // The key body must be standard Base64 of UTF-8 JSON with the server object under
            // "ser".
            using var document = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(raw)));
            return document.RootElement.TryGetProperty("ser", out var server) ? read(server) : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or DecoderFallbackException
                                       or InvalidOperationException)
        {
            // A malformed key, or a field of the wrong JSON type, reads the same as a key without
            // the field: null.
            return null;
        }
    }

    /// <summary>Time one address - the primary one, when there are several.</summary>
    public static async Task<NodeLatency?> MeasureAsync(string accessKey, CancellationToken ct = default)
    {
        // Only the first endpoint is timed; a key with none gives null rather than an unreachable
        // result.
        var address = EndpointsOf(accessKey).FirstOrDefault();
        return address is null ? null : await MeasureEndpointAsync(address, ct);
    }

    /// <summary>
    /// Latency is null when the endpoint cannot be parsed, the connect fails or times out, or the
    /// route went through the tunnel.
    /// </summary>
    public static async Task<NodeLatency> MeasureEndpointAsync(string endpoint, CancellationToken ct = default)
    {
        if (!TryParse(endpoint, out var host, out var port))
        {
            return new NodeLatency(endpoint, null, ReachedThroughTunnel: false);
        }

        using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        // The linked source lets either the caller's token or the 2 s deadline end the connect.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(Timeout);

        // ConnectAsync with a host string resolves the name first, so for a host name the figure
        // includes the lookup.
        var watch = Stopwatch.StartNew();
        try
        {
            await socket.ConnectAsync(host, port, deadline.Token);
            watch.Stop();
            // A handshake that left from a tunnel address is the tunnel itself: the route to this node went through
            // the VPN, so the figure says nothing about the node and must never be shown as if it did.
            return socket.LocalEndPoint is IPEndPoint local && IsTunnelAddress(local.Address)
                ? new NodeLatency(endpoint, null, ReachedThroughTunnel: true)
                : new NodeLatency(endpoint, watch.Elapsed, ReachedThroughTunnel: false);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            // Caller cancellation is reported as unreachable, not thrown.
            return new NodeLatency(endpoint, null, ReachedThroughTunnel: false);
        }
    }

    /// <summary>Whether an address belongs to one of the client plan's tunnel pools.</summary>
    public static bool IsTunnelAddress(IPAddress address)
    {
        // A dual-mode socket reports IPv4 local addresses as IPv4-mapped IPv6; mapping them back
        // lets them match the IPv4 pool.
        var plain = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
        return TunnelPools.Any(pool => pool.Contains(plain));
    }

    /// <summary>Splits <c>host:port</c> without the hazards of a naive <c>LastIndexOf</c> on an IPv6 address.</summary>
    public static bool TryParse(string endpoint, out string host, out int port)
    {
        host = string.Empty;
        port = 0;
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return false;
        }

        var value = endpoint.Trim();

        var separator = value.LastIndexOf(':');
        // This rejects no colon, a leading colon, or an empty port, e.g. "host:".
        if (separator <= 0 || separator == value.Length - 1)
        {
            return false;
        }

        if (value.StartsWith('['))
        {
            var closing = value.IndexOf(']');
            // In "[::1]" with no port, the last colon sits inside the brackets. "[fe80::1]:443"
            // gives host "fe80::1" and port 443.
            if (closing < 0 || separator < closing)
            {
                return false;
            }

            host = value[1..closing];
        }
        else
        {
            if (value.IndexOf(':') != separator)
            {
                return false; // A bare IPv6 address without brackets is ambiguous where to cut the port.
            }

            host = value[..separator];
        }

        // An empty host such as "[]:443" is rejected, and the port must be 1–65535.
        return host.Length > 0 && int.TryParse(value[(separator + 1)..], out port) && port is > 0 and <= 65535;
    }
}

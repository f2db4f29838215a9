using System.Net;
using System.Net.Sockets;

namespace Norlelio.Vpn;

// Host-side DNS helpers for the elevated service process: flushing
// systemd-resolved's cache and probing a resolver over plain UDP/53.
//
// Teardown is intentionally passive: nothing here reverts systemd-resolved,
// /etc/resolv.conf or the tunnel's DNS settings when the guard goes down.
internal static class SystemDns
{
    // Hard wall-clock caps for the resolvectl flush and the UDP probe.
    private const int FlushTimeoutMs = 4000;
    private const int ProbeTimeoutMs = 4000;

    public static void FlushResolver()
    {
        try
        {
            // Process.Start can return null, and the null checks below allow for that.
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "resolvectl",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "flush-caches" },
            }
            );
            // This waits at most 4 s. The flush is not confirmed, and its exit code is ignored.
            process?.WaitForExit(FlushTimeoutMs);
            if (process is not null && !process.HasExited)
            {
                try
                {
                    // The process may exit between the HasExited check and the kill, which throws
                    // InvalidOperationException.
                    process.Kill(entireProcessTree: true);
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // A missing resolvectl binary leaves the resolver cache as it was.
        }
    }

    // Host DNS is not changed when the guard comes up.
    public static void OnGuardUp()
    {
    }

    public static void OnGuardDown()
    {
        // No host DNS mutation on the normal stop path: the resolv.conf
        // fallback and systemd-resolved's DNS stay exactly as they were.
    }

    // No stale automatic DoH block is tracked here, so there is never one to lift.
    public static bool ForgetStaleAutoDohBlock() => false;

    // Sends one plain UDP/53 A query to `server` and reports whether a reply
    // with the same transaction id comes back before the timeout.
    public static async Task<bool> ProbeServerAsync(IPAddress server, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(server);

        try
        {
            // The socket is bound to the wildcard address of the server's family on an ephemeral
            // port, because an IPv4 socket cannot reach an IPv6 server.
            using var udp = new UdpClient(
                new IPEndPoint(server.AddressFamily == AddressFamily.InterNetworkV6
                    ? IPAddress.IPv6Any
                    : IPAddress.Any, 0));
            // Either caller cancellation or the 4 s cap ends the send and receive.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ProbeTimeoutMs);

            ushort transactionId = (ushort)Random.Shared.Next(0x0000, 0xFFFF);
            // The query is 12 header bytes + 19 name bytes + 4 type/class bytes = 35 bytes.
            byte[] query = new byte[12 + ProbeNameLabels.Length + 4];
            // The transaction id is written big-endian, in network byte order.
            query[0] = (byte)(transactionId >> 8);
            query[1] = (byte)transactionId;
            query[2] = 0x01; // recursion desired
            query[5] = 0x01; // one question
            ProbeNameLabels.CopyTo(query, 12);
            int typeOffset = query.Length - 4;
            query[typeOffset + 0] = 0x00;
            query[typeOffset + 1] = 0x01; // QTYPE A
            query[typeOffset + 2] = 0x00;
            query[typeOffset + 3] = 0x01; // QCLASS IN

            await udp.SendAsync(query, new IPEndPoint(server, 53), timeout.Token);
            UdpReceiveResult reply = await udp.ReceiveAsync(timeout.Token);
            // Only the id is checked. Any reply that echoes it counts, including an error response
            // or one from another source.
            return reply.Buffer.Length >= 12
                && reply.Buffer[0] == (byte)(transactionId >> 8)
                && reply.Buffer[1] == (byte)transactionId;
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException
                                  or ObjectDisposedException or ArgumentException)
        {
            return false;
        }
    }

    // QNAME www.microsoft.com in DNS wire format (length-prefixed labels,
    // zero-terminated), built as bytes so there is nothing to quote or escape.
    private static readonly byte[] ProbeNameLabels =
    [
        3, (byte)'w', (byte)'w', (byte)'w',
        9, (byte)'m', (byte)'i', (byte)'c', (byte)'r', (byte)'o', (byte)'s', (byte)'o', (byte)'f', (byte)'t',
        3, (byte)'c', (byte)'o', (byte)'m',
        0
    ];
}

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Norlelio.Core;

/// <summary>
/// What one DNS check said: <see cref="Reason"/> is a short word (ok, timeout, refused, a socket
/// error name, bad_reply) and <see cref="Elapsed"/> how long it took.
/// </summary>
public sealed record ProbeOutcome(bool Answered, string Reason, TimeSpan Elapsed)
{
    public override string ToString() => $"{Reason}/{(int)Elapsed.TotalMilliseconds}ms";
}

/// <summary>
/// One DNS query (an A record for www.microsoft.com) to a given server over UDP or TCP port 53,
/// with a time limit, reporting what happened rather than throwing.
/// </summary>
public static class TunnelProbe
{
    public static Task<ProbeOutcome> DnsOverUdpDetailedAsync(IPAddress server, TimeSpan timeout, CancellationToken ct) =>
        RunAsync(timeout, ct, async (id, query, token) =>
        {
            using var udp = new UdpClient(server.AddressFamily);
            await udp.SendAsync(query, new IPEndPoint(server, 53), token).ConfigureAwait(false);
            return (await udp.ReceiveAsync(token).ConfigureAwait(false)).Buffer;
        });

    public static Task<ProbeOutcome> DnsOverTcpDetailedAsync(IPAddress server, TimeSpan timeout, CancellationToken ct) =>
        RunAsync(timeout, ct, async (id, query, token) =>
        {
            using var tcp = new TcpClient(server.AddressFamily);
            await tcp.ConnectAsync(server, 53, token).ConfigureAwait(false);
            var stream = tcp.GetStream();
            // DNS over TCP prefixes each message with its two-byte length.
            await stream.WriteAsync(new[] { (byte)(query.Length >> 8), (byte)query.Length }, token).ConfigureAwait(false);
            await stream.WriteAsync(query, token).ConfigureAwait(false);
            var length = new byte[2];
            await stream.ReadExactlyAsync(length, token).ConfigureAwait(false);
            var reply = new byte[(length[0] << 8) | length[1]];
            await stream.ReadExactlyAsync(reply, token).ConfigureAwait(false);
            return reply;
        });

    private static async Task<ProbeOutcome> RunAsync(
        TimeSpan timeout, CancellationToken ct, Func<ushort, byte[], CancellationToken, Task<byte[]>> exchange)
    {
        var clock = Stopwatch.StartNew();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        var id = (ushort)Random.Shared.Next(0, 0x10000);
        try
        {
            var reply = await exchange(id, Query(id), limit.Token).ConfigureAwait(false);
            var answered = reply.Length >= 12 && reply[0] == (byte)(id >> 8) && reply[1] == (byte)id;
            return new ProbeOutcome(answered, answered ? "ok" : "bad_reply", clock.Elapsed);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new ProbeOutcome(false, "timeout", clock.Elapsed);
        }
        catch (SocketException e)
        {
            return new ProbeOutcome(false, e.SocketErrorCode == SocketError.ConnectionRefused ? "refused" : e.SocketErrorCode.ToString(), clock.Elapsed);
        }
        catch (Exception e) when (e is IOException or EndOfStreamException)
        {
            return new ProbeOutcome(false, "closed", clock.Elapsed);
        }
    }

    private static byte[] Query(ushort id)
    {
        byte[] name = [3, (byte)'w', (byte)'w', (byte)'w', 9, (byte)'m', (byte)'i', (byte)'c', (byte)'r', (byte)'o',
            (byte)'s', (byte)'o', (byte)'f', (byte)'t', 3, (byte)'c', (byte)'o', (byte)'m', 0];
        var query = new byte[12 + name.Length + 4];
        query[0] = (byte)(id >> 8);
        query[1] = (byte)id;
        query[2] = 0x01; // recursion desired
        query[5] = 0x01; // one question
        name.CopyTo(query, 12);
        query[^3] = 0x01; // QTYPE A
        query[^1] = 0x01; // QCLASS IN
        return query;
    }
}

// Stand-in for the product's HTTP API server: the TCP port node keys point at. It accepts connections and
// holds each one until the peer closes it, so a latency probe or the engine stand-in's connect succeeds.
using System.Net;
using System.Net.Sockets;

namespace ApiServer;

public sealed class NodeListener(StandSettings settings, ILogger<NodeListener> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        var listener = new TcpListener(IPAddress.Parse(settings.NodeHost), settings.NodePort);
        listener.Start();
        log.LogInformation("Node endpoint listening on {Endpoint}", settings.DefaultEndpoint());
        try
        {
            while (true)
                _ = HoldAsync(await listener.AcceptTcpClientAsync(stop), stop);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            listener.Stop();
        }
    }

    private static async Task HoldAsync(TcpClient client, CancellationToken stop)
    {
        using (client)
        {
            var buffer = new byte[4096];
            try
            {
                while (await client.GetStream().ReadAsync(buffer, stop) > 0)
                {
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or SocketException)
            {
            }
        }
    }
}

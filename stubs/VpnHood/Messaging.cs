// Stand-in for the VPN engine library: the host's message API on loopback TCP. The listener publishes its
// port and key in an API file; a client that can read the file asks the host to disconnect. Messages are
// [int32 little-endian length][JSON].
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VpnHood.Net.Toolkit.Logging;

namespace VpnHood.Core.Client.VpnServices.Abstractions.Messaging;

public interface IMessageClient
{
    Task Disconnect(CancellationToken cancellationToken = default);

    /// <summary>Throws when the host's message channel no longer takes a connection.</summary>
    Task Probe(CancellationToken cancellationToken = default);
}

public static class TcpMessageTransport
{
    private const int MaxMessageLength = 16 * 1024 * 1024 - 1;

    public static string GetApiFilePath(string folder) => Path.Combine(folder, "vpn.api.json");

    internal static async Task WriteAsync<T>(Stream stream, T message, CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(message, StandInJson.Options);
        var frame = new byte[4 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
        payload.CopyTo(frame, 4);
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<T> ReadAsync<T>(Stream stream, CancellationToken cancellationToken)
    {
        var prefix = new byte[4];
        await stream.ReadExactlyAsync(prefix, cancellationToken).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(prefix);
        if (length is <= 0 or > MaxMessageLength)
            throw new InvalidDataException($"Invalid message length: {length}.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(payload, StandInJson.Options) ?? throw new InvalidDataException("Empty message.");
    }
}

internal sealed class ApiFile
{
    public int Port { get; init; }
    public string Key { get; init; } = string.Empty;
}

internal sealed class DisconnectRequest
{
    public string Key { get; init; } = string.Empty;
}

internal sealed class DisconnectReply
{
    public string? Error { get; init; }
}

public sealed class TcpMessageClient(string configFolder) : IMessageClient
{
    public async Task Disconnect(CancellationToken cancellationToken = default)
    {
        var api = ReadApiFile();
        using var tcp = new TcpClient(AddressFamily.InterNetwork);
        await tcp.ConnectAsync(IPAddress.Loopback, api.Port, cancellationToken).ConfigureAwait(false);
        var stream = tcp.GetStream();
        await TcpMessageTransport.WriteAsync(stream, new DisconnectRequest { Key = api.Key }, cancellationToken).ConfigureAwait(false);
        var reply = await TcpMessageTransport.ReadAsync<DisconnectReply>(stream, cancellationToken).ConfigureAwait(false);
        if (reply.Error is { } error)
            throw new InvalidOperationException(error);
    }

    /// <summary>Connects and closes without a message; the listener lets that pass unlogged.</summary>
    public async Task Probe(CancellationToken cancellationToken = default)
    {
        using var tcp = new TcpClient(AddressFamily.InterNetwork);
        await tcp.ConnectAsync(IPAddress.Loopback, ReadApiFile().Port, cancellationToken).ConfigureAwait(false);
    }

    private ApiFile ReadApiFile() => StandInJson.TryRead<ApiFile>(TcpMessageTransport.GetApiFilePath(configFolder))
                                     ?? throw new IOException("The host's API file is missing or unreadable.");
}

public sealed class TcpMessageListener(string folder)
{
    private TcpListener? _listener;
    private string _key = string.Empty;

    internal void Start(Func<Task> disconnect)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _listener = listener;
        _key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        Directory.CreateDirectory(folder);
        StandInJson.Write(TcpMessageTransport.GetApiFilePath(folder),
            new ApiFile { Port = ((IPEndPoint)listener.LocalEndpoint).Port, Key = _key });
        _ = AcceptAsync(listener, disconnect);
    }

    private async Task AcceptAsync(TcpListener listener, Func<Task> disconnect)
    {
        while (true)
        {
            TcpClient tcp;
            try
            {
                tcp = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                return; // stopped
            }
            _ = ServeAsync(tcp, disconnect);
        }
    }

    private async Task ServeAsync(TcpClient tcp, Func<Task> disconnect)
    {
        using (tcp)
        {
            try
            {
                var stream = tcp.GetStream();
                var request = await TcpMessageTransport.ReadAsync<DisconnectRequest>(stream, CancellationToken.None).ConfigureAwait(false);
                string? error = request.Key == _key ? null : "The key does not match.";
                if (error is null)
                    await disconnect().ConfigureAwait(false);
                await TcpMessageTransport.WriteAsync(stream, new DisconnectReply { Error = error }, CancellationToken.None).ConfigureAwait(false);
            }
            catch (EndOfStreamException)
            {
                // A probe: closed before any message.
            }
            catch (Exception ex)
            {
                VhLogger.Log(LogLevel.Warning, "message not served", ex);
            }
        }
    }

    internal void Stop()
    {
        _listener?.Stop();
        try { File.Delete(TcpMessageTransport.GetApiFilePath(folder)); }
        catch (IOException) { }
    }
}

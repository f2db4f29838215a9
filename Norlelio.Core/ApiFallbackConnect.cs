/*
 * Opens a TCP stream to a host name. Only when the failure is a name-resolution error does it try
 * addresses from the fallback callback, in order, on the original port. The first overload plugs
 * in a real socket opener, and the second takes the opener as a parameter. Other connection
 * failures, and resolution failures with no fallback addresses, surface the original exception.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Norlelio.Core;

/// <summary>
/// Откат на адреса, которые DNS отдавал прежде, когда сейчас имя не разрешается.
/// </summary>
/// <remarks>
/// Пока имена разрешаются, обычный путь не меняется.
/// </remarks>
public static class ApiFallbackConnect
{
    public static ValueTask<Stream> ConnectAsync(
        DnsEndPoint target,
        Func<IReadOnlyList<IPAddress>> fallback,
        CancellationToken cancellationToken)
        => ConnectAsync(target, fallback, OpenAsync, cancellationToken);

    /// <param name="open">Открывает TCP-соединение и отдаёт поток; отдельно, чтобы тестировать без сети.</param>
    public static async ValueTask<Stream> ConnectAsync(
        DnsEndPoint target,
        Func<IReadOnlyList<IPAddress>> fallback,
        Func<EndPoint, CancellationToken, Task<Stream>> open,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(fallback);
        ArgumentNullException.ThrowIfNull(open);
        try
        {
            // The DnsEndPoint is passed as is, so the socket resolves the name itself.
            return await open(target, cancellationToken).ConfigureAwait(false);
        }
        catch (SocketException ex) when (IsNameFailure(ex.SocketErrorCode))
        {
            IReadOnlyList<IPAddress> addresses;
            try
            {
                addresses = fallback();
            }
            catch (Exception readError) when (readError is IOException or UnauthorizedAccessException)
            {
                // A fallback source that cannot be read counts as empty.
                addresses = [];
            }

            if (addresses.Count == 0)
            {
                // Rethrows the name failure with its original stack.
                throw;
            }

            // Starts as the name failure, and each failed address replaces it. Non-socket errors
            // from an attempt, such as cancellation, propagate immediately.
            Exception last = ex;
            foreach (var address in addresses)
            {
                try
                {
                    var stream = await open(new IPEndPoint(address, target.Port), cancellationToken).ConfigureAwait(false);
                    AppJournal.Current.Info("api", $"name not resolved host={target.Host} — connected by the service's address {address}");
                    return stream;
                }
                catch (SocketException connectError)
                {
                    last = connectError;
                }
            }

            throw last;
        }
    }

    /// <summary>Ошибка разрешения имени, а не транспорта или связи.</summary>
    public static bool IsNameFailure(SocketError error)
        => error is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData;

    private static async Task<Stream> OpenAsync(
        EndPoint endPoint, CancellationToken cancellationToken)
    {
        // A DnsEndPoint has no address family yet, so the constructor without one is used.
        var socket = endPoint is IPEndPoint ip
            ? new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
            : new Socket(SocketType.Stream, ProtocolType.Tcp);
        socket.NoDelay = true;
        try
        {
            await socket.ConnectAsync(endPoint, cancellationToken).ConfigureAwait(false);
            // The stream owns the socket, so disposing the stream closes it. Until that point, the
            // catch below disposes it.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}

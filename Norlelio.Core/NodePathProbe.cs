using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace Norlelio.Core;

/// <summary>
/// Checks the path to a key's nodes: a TCP connect, then a TLS handshake. If TCP answers but TLS is reset,
/// that points to per-flow filtering (DPI).
/// </summary>
public static class NodePathProbe
{
    /// <summary>
    /// These defaults apply when CheckAsync gets no timeout of its own. In the worst case one
    /// endpoint takes about 5 + 8 = 13 s, and the three checked in turn take about 39 s.
    /// </summary>
    public static readonly TimeSpan TcpTimeout = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan TlsTimeout = TimeSpan.FromSeconds(8);

    /// <summary>Upper limit of endpoints checked per key.</summary>
    private const int MaxEndpoints = 3;

    /// <summary>Journal area.</summary>
    public const string Area = "probe";

    /// <summary>
    /// Minimum interval between two checks; a call within it returns nothing.
    /// </summary>
    public static readonly TimeSpan MinInterval = TimeSpan.FromMinutes(2);

    /// <summary>
    /// long.MinValue means no check has started yet, so the first call is never throttled.
    /// </summary>
    private static long lastStartedAt = long.MinValue;
    private static int running;

    /// <summary>Checks the key’s nodes and returns the report lines for the journal.</summary>
    /// <remarks>
    /// Returns nothing (<see cref="Array.Empty{T}"/>) while another check is running or if <paramref name="minInterval"/>
    /// has not yet expired — the caller then writes nothing.
    /// </remarks>
    public static async Task<IReadOnlyList<(JournalLevel Level, string Text)>> RunAsync(
        string accessKey, CancellationToken ct = default, TimeSpan? minInterval = null, bool bindLikeEngine = false)
    {
        // A repeat while a check is in progress.
        if (Interlocked.CompareExchange(ref running, 1, 0) != 0) return Array.Empty<(JournalLevel, string)>();

        // TickCount64 is monotonic milliseconds, so changing the clock doesn't affect the
        // interval. Example: last = 10 000, now = 100 000 gives 90 000 < 120 000, so the call is
        // skipped.
        long now = Environment.TickCount64;
        long last = Interlocked.Read(ref lastStartedAt);
        if (last != long.MinValue && now - last < (long)(minInterval ?? MinInterval).TotalMilliseconds)
        {
            // The try/finally below is not entered yet, so the flag is released here. Otherwise
            // every later call would return nothing.
            Volatile.Write(ref running, 0);
            return Array.Empty<(JournalLevel, string)>();
        }
        // The interval is counted from when a check starts, not from when it ends.
        Interlocked.Exchange(ref lastStartedAt, now);

        try
        {
            return await RunOnceAsync(accessKey, bindLikeEngine, ct).ConfigureAwait(false);
        }
        finally { Volatile.Write(ref running, 0); }
    }

    private static async Task<IReadOnlyList<(JournalLevel Level, string Text)>> RunOnceAsync(
        string accessKey, bool bindLikeEngine, CancellationToken ct)
    {
        // If the caller cancels, the result is empty, as for a throttled call. Any other failure
        // becomes one Error line instead of an exception.
        try
        {
            var endpoints = NodeProbe.EndpointsOf(accessKey);
            if (endpoints.Count == 0)
                return [(JournalLevel.Warn, "path skipped — no endpoints in the access key")];

            string host = NodeProbe.HostNameOf(accessKey);
            var lines = new List<(JournalLevel, string)>();
            // Endpoints are checked one after another, so their timeouts add up.
            foreach (string endpoint in endpoints.Take(MaxEndpoints))
            {
                NodePathResult r = await CheckAsync(endpoint, host, ct, bindLikeEngine: bindLikeEngine).ConfigureAwait(false);
                // Anything short of a completed TLS handshake is a warning.
                lines.Add((r.Tls == TlsStep.Ok ? JournalLevel.Info : JournalLevel.Warn, r.JournalLine));
            }
            return lines;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return Array.Empty<(JournalLevel, string)>(); }
        catch (Exception e) { return [(JournalLevel.Error, "path check failed " + LogFormat.Error(e))]; }
    }

    /// <summary>
    /// <see cref="RunAsync"/> written into the app journal (<see cref="AppJournal"/>).
    /// </summary>
    public static async Task JournalAsync(string accessKey, CancellationToken ct = default)
    {
        // Uses the default interval and no binding. An empty result writes nothing.
        foreach ((JournalLevel level, string text) in await RunAsync(accessKey, ct).ConfigureAwait(false))
            AppJournal.Current.Write(level, Area, text);
    }

    /// <summary>
    /// Checks one endpoint: TCP connect, then TLS handshake.
    /// </summary>
    public static async Task<NodePathResult> CheckAsync(
        string endpoint, string host, CancellationToken ct = default,
        TimeSpan? tcpTimeout = null, TimeSpan? tlsTimeout = null, bool bindLikeEngine = false)
    {
        // A malformed endpoint is reported as a result, not thrown.
        if (!NodeProbe.TryParse(endpoint, out string address, out int port))
            return new NodePathResult(endpoint, TcpStep.Error, null, TlsStep.Skipped, "endpoint is not host:port", Bind: null);

        // With bindLikeEngine the socket is bound to the primary adapter's address.
        var family = IPAddress.TryParse(address, out var addr) ? addr.AddressFamily : AddressFamily.InterNetwork;
        // The constructor without a family gives a dual-mode socket that accepts IPv4, IPv6 or a
        // host name. A host name gets InterNetwork when bound.
        using var socket = bindLikeEngine
            ? new Socket(family, SocketType.Stream, ProtocolType.Tcp)
            : new Socket(SocketType.Stream, ProtocolType.Tcp);

        string? bind = null;
        if (bindLikeEngine)
        {
            var src = NetworkAdapters.PrimarySource(family);
            // Source and target differ in being loopback — binding would fail; fall back to automatic binding.
            if (src is not null && addr is not null && IPAddress.IsLoopback(src) != IPAddress.IsLoopback(addr)) src = null;
            // Bind only labels the report: "none" when the socket is left unbound.
            bind = src is null ? "none" : NetworkAdapters.NameOf(src) ?? "unknown adapter";

            // Port 0 lets the OS pick the source port.
            try { if (src is not null) socket.Bind(new IPEndPoint(src, 0)); }
            catch (SocketException bindError) { return new NodePathResult(endpoint, TcpStep.Error, null, TlsStep.Skipped, $"bind {bindError.SocketErrorCode}", bind); }
        }

        // StepsAsync knows nothing of binding, so the adapter label is added to whatever it
        // returns.
        return await StepsAsync(socket, endpoint, address, port, host, ct, tcpTimeout, tlsTimeout)
            .ConfigureAwait(false) with { Bind = bind };
    }

    /// <summary>The TCP → TLS steps.</summary>
    private static async Task<NodePathResult> StepsAsync(
        Socket socket, string endpoint, string address, int port, string host,
        CancellationToken ct, TimeSpan? tcpTimeout, TimeSpan? tlsTimeout)
    {
        var watch = Stopwatch.StartNew();

        using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            connectCts.CancelAfter(tcpTimeout ?? TcpTimeout);
            try
            {
                await socket.ConnectAsync(address, port, connectCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only the TCP timeout lands here. The caller's own cancellation propagates.
                return new NodePathResult(endpoint, TcpStep.Timeout, null, TlsStep.Skipped);
            }
            catch (SocketException e) when (e.SocketErrorCode is SocketError.ConnectionReset or SocketError.Shutdown)
            {
                // RST already on connect.
                return new NodePathResult(endpoint, TcpStep.Reset, watch.Elapsed, TlsStep.Skipped, e.SocketErrorCode.ToString());
            }
            catch (SocketException e)
            {
                // Only a reset keeps the elapsed time. Other TCP failures report none.
                return new NodePathResult(endpoint, Classify(e.SocketErrorCode), null, TlsStep.Skipped, e.SocketErrorCode.ToString());
            }
        }

        // Taken before the streams exist, so this is the connect time alone.
        TimeSpan tcp = watch.Elapsed;

        // Neither stream closes the socket; the using in CheckAsync disposes it.
        await using var stream = new NetworkStream(socket, ownsSocket: false);
        await using var tls = new SslStream(stream, leaveInnerStreamOpen: true);

        try
        {
            using var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The TLS timeout starts only after TCP has connected.
            handshakeCts.CancelAfter(tlsTimeout ?? TlsTimeout);

            // Target host: the key's host name, or the address if there is none.
            var tlsOptions = new SslClientAuthenticationOptions
            {
                TargetHost = string.IsNullOrWhiteSpace(host) ? address : host,
                ApplicationProtocols = [SslApplicationProtocol.Http11],
                // Only reachability is checked here; the node's certificate is not expected to validate.
                RemoteCertificateValidationCallback = static (_, _, _, _) => true,
            };

            await tls.AuthenticateAsClientAsync(tlsOptions, handshakeCts.Token).ConfigureAwait(false);
            return new NodePathResult(endpoint, TcpStep.Ok, tcp, TlsStep.Ok);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // TCP answered but the handshake got no reply in time. This is kept apart from a
            // reset.
            return new NodePathResult(endpoint, TcpStep.Ok, tcp, TlsStep.Stalled);
        }
        catch (Exception e) when (e is IOException or System.Security.Authentication.AuthenticationException or SocketException)
        {
            // The exception type name is kept as the detail for the journal.
            return new NodePathResult(endpoint, TcpStep.Ok, tcp, ClassifyTls(e), e.GetType().Name);
        }
    }

    /// <summary>
    /// Only these codes get a specific step; any other code is Error.
    /// </summary>
    private static TcpStep Classify(SocketError error) => error switch
    {
        SocketError.ConnectionRefused => TcpStep.Refused,
        SocketError.TimedOut => TcpStep.Timeout,
        SocketError.NetworkUnreachable or SocketError.HostUnreachable or SocketError.NetworkDown => TcpStep.Unreachable,
        _ => TcpStep.Error,
    };

    /// <summary>
    /// Reset means the stream was torn. Failed is left for other handshake errors, such as an
    /// AuthenticationException with no socket error inside.
    /// </summary>
    private static TlsStep ClassifyTls(Exception e)
    {
        // A reset or abort mid-handshake surfaces as a SocketException, possibly wrapped.
        for (Exception? x = e; x is not null; x = x.InnerException)
        {
            // Only abort or reset counts, at any depth of the InnerException chain.
            if (x is SocketException { SocketErrorCode: SocketError.ConnectionAborted or SocketError.ConnectionReset })
                return TlsStep.Reset;
        }
        // Any other IOException is a torn stream — counted as a reset too.
        return e is IOException ? TlsStep.Reset : TlsStep.Failed;
    }
}

using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Norlelio.Core;

/// <summary>
/// Пул соединений к API, который можно сбросить: <see cref="Reset"/> подменяет обработчик новым,
/// а запросы, прерванные сбросом, повторяются уже на новом пуле.
/// </summary>
public sealed class ApiConnections : HttpMessageHandler
{
    private readonly Func<HttpMessageHandler> _createPool;
    /// <summary>
    /// Replaced by Reset while requests may be running; always read through Volatile.
    /// </summary>
    private HttpMessageInvoker _current;
    private bool _disposed;

    public ApiConnections(Func<HttpMessageHandler> createPool)
    {
        ArgumentNullException.ThrowIfNull(createPool);
        _createPool = createPool;
        // The invoker owns the handler, so disposing the invoker also drops its sockets.
        _current = new HttpMessageInvoker(createPool(), disposeHandler: true);
    }

    /// <summary>
    /// Drops the pooled API sockets by swapping in a fresh handler; the previous one is disposed.
    /// </summary>
    public void Reset()
    {
        if (Volatile.Read(in _disposed)) return;
        // Exchange ensures concurrent Resets each dispose only the invoker they replaced; requests
        // still on it may fail and be retried in SendAsync.
        var previous = Interlocked.Exchange(ref _current, new HttpMessageInvoker(_createPool(), disposeHandler: true));
        previous.Dispose();
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Captured once so AbortedByReset can tell whether the pool changed while this request
        // ran.
        var invoker = Volatile.Read(ref _current);
        try
        {
            return await invoker.SendAsync(request, cancellationToken);
        }
        catch (Exception ex) when (AbortedByReset(invoker, ex, request, cancellationToken))
        {
            // Retry on the new pool only when Reset() swapped the handler during the request —
            // the caller's own cancellation still surfaces to the caller.
            return await Volatile.Read(ref _current).SendAsync(request, cancellationToken);
        }
    }

    private bool AbortedByReset(HttpMessageInvoker used, Exception error, HttpRequestMessage request, CancellationToken ct)
    {
        // Caller-driven cancellation must still surface; otherwise a failure of the disposed handler
        // or of a request that cannot double (GET/HEAD) is retried.
        if (ct.IsCancellationRequested || Volatile.Read(in _disposed)
                || ReferenceEquals(used, Volatile.Read(ref _current))) return false;
        return error is ObjectDisposedException
               || request.Method == HttpMethod.Get || request.Method == HttpMethod.Head;
    }

    protected override void Dispose(bool disposing)
    {
        // The exchange makes the current invoker disposed exactly once, even across repeated
        // Dispose calls.
        if (disposing && !Interlocked.Exchange(ref _disposed, true))
            _current.Dispose();
        base.Dispose(disposing);
    }
}

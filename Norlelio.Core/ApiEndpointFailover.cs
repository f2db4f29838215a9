/*
 * Sends each HTTP request to a ring of base addresses. It starts at the address that last answered
 * and moves to the next one only when the connection fails before anything is sent. The request's
 * path and query are re-rooted onto each address, and the body is buffered once so every copy can
 * carry it. The index of the last responding address is shared across calls through volatile reads
 * and writes.
 */
namespace Norlelio.Core;

/// <summary>
/// Резервные адреса API: если основной недоступен, запрос повторяется на следующем.
/// </summary>
public sealed class ApiEndpointFailover(
    IReadOnlyList<Uri> endpoints,
    HttpMessageHandler innerHandler) : DelegatingHandler(innerHandler)
{
    /// <summary>
    /// The list is copied to an array. An empty list is rejected because the modulo in SendAsync
    /// would then divide by zero.
    /// </summary>
    private readonly Uri[] _endpoints = (endpoints ?? throw new ArgumentNullException(nameof(endpoints))).Count > 0
        ? endpoints.ToArray()
        : throw new ArgumentException("Нужен хотя бы один адрес", nameof(endpoints));
    private int _current;

    /// <summary>С какого адреса последний раз ответили (для журнала и опроса).</summary>
    public Uri Current => _endpoints[Volatile.Read(ref _current)];

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // PathAndQuery starts with a slash, so new Uri(endpoint, path) keeps only the endpoint's
        // scheme, host and port, and drops any path it had.
        var path = request.RequestUri?.PathAndQuery
            ?? throw new InvalidOperationException("У запроса нет адреса");
        // The content is read into bytes once, because each attempt needs its own ByteArrayContent
        // built from them.
        var body = request.Content is null
            ? null
            : await request.Content.ReadAsByteArrayAsync(cancellationToken);
        var start = Volatile.Read(ref _current);
        Exception? last = null;
        for (var attempt = 0; attempt < _endpoints.Length; attempt++)
        {
            // With three addresses and start 2, the attempts go to indexes 2, 0 and 1.
            var index = (start + attempt) % _endpoints.Length;
            using var candidate = Clone(request, new Uri(_endpoints[index], path), body);
            try
            {
                // Any response, even an error status, ends the loop and makes this address the
                // current one.
                var response = await base.SendAsync(candidate, cancellationToken);
                Volatile.Write(ref _current, index);
                return response;
            }
            catch (HttpRequestException ex) when (IsBeforeRequestSent(ex))
            {
                // Адрес недоступен: пробуем следующий. Прерванный запрос сюда не попадает:
                // отмену запрос не повторяет.
                last = ex;
            }
        }

        throw last ?? new HttpRequestException("Не удалось связаться ни с одним адресом");
    }

    /// <summary>
    /// Only these connection-stage categories lead to another address. Other failures, including
    /// cancellation, propagate at once.
    /// </summary>
    private static bool IsBeforeRequestSent(HttpRequestException ex) =>
        ex.HttpRequestError is HttpRequestError.NameResolutionError
            or HttpRequestError.ConnectionError
            or HttpRequestError.SecureConnectionError
            or HttpRequestError.ProxyTunnelError;

    /// <summary>
    /// Копия запроса с другим адресом: HttpRequestMessage нельзя отправить дважды.
    /// </summary>
    private static HttpRequestMessage Clone(HttpRequestMessage source, Uri uri, byte[]? body)
    {
        // Headers are copied without validation, so values the source already held are not
        // rejected again. Content headers live on the content and are copied separately.
        var clone = new HttpRequestMessage(source.Method, uri) { Version = source.Version };
        foreach (var header in source.Headers)
        {
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        if (body is not null)
        {
            clone.Content = new ByteArrayContent(body);
            foreach (var header in source.Content!.Headers)
            {
                clone.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        return clone;
    }
}

namespace Norlelio.Core;

using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;

// <summary>Единый лог-формат: ошибки и длительности кодом, а не расшифровкой на каждом сайте.<remarks>
// В лог идёт машинный код (<c>tls_failed</c>), расшифровка по-русски — при разборе лога: один словарь вместо дублей.</remarks></summary>
public static class LogFormat
{
    // <summary>Машинный код ошибки для лога: <c>connect_failed</c>, <c>tls_failed</c>, <c>timeout</c>, <c>api_…</c>.<remarks>
    // <para>У оборачивающего <c>HttpRequestException</c> причина часто в <c>InnerException</c>:
    // сокет (<c>ECONNREFUSED</c>) или TLS (<c>AuthenticationException</c>).</para>
    // <para>Отказ собственного API (<c>ApiException</c>) — его код с сервера, не разворачиваем: он же и причина.</para>
    // <para>Неизвестная ошибка — пустая строка.</para></remarks></summary>
    public static string ErrorCode(Exception ex) => ex switch
    {
        ApiException api when api.IsRateLimited => "api_rate_limited",
        ApiException api => $"api_{api.Code}",
        SocketException socket => Socket(socket.SocketErrorCode),
        HttpRequestException http when http.InnerException is SocketException socket => Socket(socket.SocketErrorCode),
        HttpRequestException http when http.InnerException is AuthenticationException => "tls_failed",
        HttpRequestException http when http.HttpRequestError != HttpRequestError.Unknown => Http(http.HttpRequestError),
        HttpRequestException { StatusCode: { } status } => $"http_{(int)status}",
        AuthenticationException => "tls_failed",
        TimeoutException or TaskCanceledException { InnerException: TimeoutException } => "timeout",
        OperationCanceledException => "canceled",
        UnauthorizedAccessException => "access_denied",
        _ => string.Empty,
    };

    // <summary>Одна строка для лога: машинный код и тип — без сырого текста исключения.<remarks>
    // В сообщении бывают адрес, логин или ключ, поэтому для известного кода оно не пишется вовсе, а у неизвестного
    // типа режется через <see cref="LogScrubber"/>.</remarks></summary>
    public static string Error(Exception ex)
    {
        var code = ErrorCode(ex);
        var type = ex.GetType().Name;
        // A known code drops the message entirely, e.g. error=timeout type=TimeoutException. Only
        // unknown types carry a masked message.
        return code.Length > 0 ? $"error={code} type={type}" : $"error=unknown type={type} msg=\"{LogScrubber.Mask(ex.Message)}\"";
    }

    /// <summary>
    /// dns_not_found is shared with Http and timeout with TimeoutException, so one failure gets one
    /// code whichever layer raised it. Unlisted values keep the enum name, e.g.
    /// socket_AccessDenied.
    /// </summary>
    private static string Socket(SocketError error) => error switch
    {
        SocketError.HostNotFound or SocketError.TryAgain => "dns_not_found",
        SocketError.NoData => "dns_no_data",
        SocketError.ConnectionRefused => "refused",
        SocketError.TimedOut => "timeout",
        SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.HostDown or SocketError.HostUnreachable => "unreachable",
        SocketError.ConnectionAborted or SocketError.ConnectionReset or SocketError.Shutdown => "reset",
        SocketError.OperationAborted => "canceled",
        SocketError.TooManyOpenSockets or SocketError.NoBufferSpaceAvailable => "no_buffers",
        _ => $"socket_{error}",
    };

    /// <summary>
    /// This is reached only for a non-Unknown HttpRequestError. Unlisted values keep the enum name,
    /// e.g. http_ProxyTunnelError, which stays apart from a numeric status code such as http_404.
    /// </summary>
    private static string Http(HttpRequestError error) => error switch
    {
        HttpRequestError.NameResolutionError => "dns_not_found",
        HttpRequestError.ConnectionError => "connect_failed",
        HttpRequestError.SecureConnectionError => "tls_failed",
        HttpRequestError.ResponseEnded or HttpRequestError.InvalidResponse => "bad_response",
        _ => $"http_{error}",
    };

    // <summary>Длительность для лога: <c>38ms</c>, <c>2.1s</c>, <c>1m04s</c>, <c>1h23m</c> — в инвариантной культуре,
    // без сырого <c>TotalMilliseconds.ToString()</c>.<remarks>
    // <para>Секунды при минутах и минуты при часах — всегда двумя цифрами.</para>
    // <para>Отрицательная длительность (монотонные часы) печатается как ноль: время идёт вперёд.</para></remarks></summary>
    public static string Span(TimeSpan span)
    {
        if (span < TimeSpan.Zero)
            span = TimeSpan.Zero;
        // Invariant culture keeps '.' as the decimal point; under a Russian culture 2.1s would
        // print as 2,1s.
        var culture = CultureInfo.InvariantCulture;

        // Format "0" rounds, so 999.6 ms prints as 1000ms.
        if (span < TimeSpan.FromSeconds(1))
            return $"{span.TotalMilliseconds.ToString("0", culture)}ms";
        // 2.14 s prints as 2.1s, and 59.96 s rounds up to 60.0s.
        if (span < TimeSpan.FromMinutes(1))
            return $"{span.TotalSeconds.ToString("0.0", culture)}s";
        // Minutes are truncated and Seconds is only the component, so 64 s gives 1m04s.
        if (span < TimeSpan.FromHours(1))
            return $"{(int)span.TotalMinutes}m{span.Seconds.ToString("00", culture)}s";
        // Seconds are dropped and hours do not roll into days: 83 min gives 1h23m and 25 h gives
        // 25h00m.
        return $"{(int)span.TotalHours}h{span.Minutes.ToString("00", culture)}m";
    }

    // <summary>Список адресов в лог одной строкой: <c>[1.2.3.4,…]</c>.</summary>
    public static string List(IEnumerable<IPAddress> addresses) =>
        $"[{string.Join(',', addresses)}]";
}

namespace Norlelio.Core;

/// <summary>Результат одной проверки пути до узла.</summary>
public sealed record NodePathResult(string Endpoint, TcpStep Tcp, TimeSpan? TcpTime, TlsStep Tls, string? Error = null, string? Bind = null)
{
    /// <summary>
    /// Строка для журнала; адрес узла и адрес привязки маскируются.
    /// </summary>
    public string JournalLine
        => "path endpoint=" + LogScrubber.Mask(Endpoint) +
           " tcp=" + Name(Tcp) + (TcpTime is { } t ? $" tcp_ms={(int)t.TotalMilliseconds}" : "") +
           " tls=" + Name(Tls) +
           (Error == null ? "" : " error=\"" + Error + "\"") +
           (Bind == null ? "" : " bind=\"" + LogScrubber.Mask(Bind) + "\"");

    /// <summary>
    /// Имя шага для журнала: имя члена перечисления строчными буквами.
    /// </summary>
    private static string Name<T>(T value) where T : Enum => value.ToString().ToLowerInvariant();
}

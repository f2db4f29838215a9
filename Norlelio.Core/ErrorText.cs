using Norlelio.Core.L10n;

namespace Norlelio.Core;

/// <summary>
/// Текст исключения для пользователя. У сбоя сети у человека один вопрос — идёт ли
/// интернет, поэтому для сети это одна фраза, а не перечень причин.
/// </summary>
public static class ErrorText
{
    /// <summary>
    /// The first matching arm wins, so rate limiting must come before the general ApiException. Any
    /// other exception shows its own Message.
    /// </summary>
    public static string Of(Exception ex) => ex switch
    {
        ApiException { IsRateLimited: true } => L.Get("error.ratelimited"),
        ApiException api => api.Message,
        HttpRequestException => L.Get("error.offline"),
        TaskCanceledException => L.Get("error.timeout"),
        _ => ex.Message,
    };
}

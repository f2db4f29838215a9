namespace Norlelio.Core;

/// <summary>
/// Человеческий язык для отказов узла: сообщения о квотах трафика переводятся
/// для пользователя, прочие ошибки возвращаются как есть.
/// </summary>
public static class NodeErrors
{
    public const string DailyQuotaMarker = "Daily traffic quota";
    public const string TotalQuotaMarker = "All traffic quota";

    public static string Translate(string error, AccountState state)
    {
        // Null or blank input yields an empty string, not null.
        if (string.IsNullOrWhiteSpace(error)) return string.Empty;
        // The daily marker is checked first, so text containing both markers gets the daily
        // message.
        if (error.Contains(DailyQuotaMarker, StringComparison.OrdinalIgnoreCase))
            return DailyQuota(state);
        if (error.Contains(TotalQuotaMarker, StringComparison.OrdinalIgnoreCase))
        {
            // Для бесплатного доступа это суточная квота.
            if (state?.Access == AccessLevel.Free) return DailyQuota(state);
            return "Трафик по учётной записи исчерпан";
        }
        return error;
    }

    private static string DailyQuota(AccountState state)
    {
        // The quota size appears only when TrialQuota is positive. A null state omits both the
        // size and the reset time.
        var day = state is { TrialQuota: > 0 } ? " (" + Bytes.Format(state.TrialQuota) + " в сутки)" : string.Empty;
        if (state?.TrialResetsAt is not { } at) return "Трафик на сегодня закончился" + day;
        return $"Трафик на сегодня закончился{day}. Обновится в {at.ToLocalTime():HH\\:mm}";
    }
}

using Norlelio.Core.L10n;

namespace Norlelio.Core;

/// <summary>
/// Повторная связь с сервером при обрыве: учёт попыток и провалов, после которых показан баннер,
/// плюс фраза для него. Задержку до следующей попытки отдаёт <see cref="RetryPolicy"/>.
/// </summary>
public sealed class ConnectionRetry
{
    /// <summary>С этой попытки баннер становится постоянным — раньше он только мелькал бы.</summary>
    public const int BannerFromAttempt = 2;

    /// <summary>Провалов подряд с момента последней удачи; 0 — связь в порядке.</summary>
    public int Attempts { get; private set; }

    /// <summary>Был ли хоть один провал с последней удачи.</summary>
    public bool Failing => Attempts > 0;

    /// <summary>Человек закрыл баннер: пока связь тянется, он больше не его забота.</summary>
    public bool Dismissed { get; private set; }

    /// <summary>
    /// Провал: учесть попытку и отдать задержку до следующей. Нажатая «Повторить» снова
    /// показывает баннер, даже если прошлый закрыли.
    /// </summary>
    public TimeSpan Fail(bool pressed = false)
    {
        // The count goes up before the delay is asked for, so the first failure asks RetryPolicy
        // for attempt 1.
        Attempts++;
        if (pressed)
        {
            // Only an explicit retry clears a dismissal; automatic failures keep a closed banner
            // closed.
            Dismissed = false;
        }
        return RetryPolicy.Delay(Attempts);
    }

    /// <summary>Удачная проверка связи возвращает баннер в покой и чистит попытки.</summary>
    public void Succeed()
    {
        // Both are reset, so the next outage starts over and the banner waits again for the second
        // failure.
        Attempts = 0;
        Dismissed = false;
    }

    public void Dismiss()
    {
        // A dismiss while the link is fine is ignored, so it can't silently hide the banner of the
        // next outage.
        if (Failing)
        {
            Dismissed = true;
        }
    }

    /// <summary>
    /// Пора ли показывать баннер: «Повторить» — всегда, иначе только если он не убран и попытка
    /// не раньше <see cref="BannerFromAttempt"/>.
    /// </summary>
    public bool BannerDue(bool pressed) => pressed || (!Dismissed && Attempts >= BannerFromAttempt);

    /// <summary>Тип баннера: нет сети или повторная связь.</summary>
    public static BannerKind Kind(bool networkAvailable) =>
        networkAvailable ? BannerKind.Reconnecting : BannerKind.NoNetwork;

    /// <summary>Текст баннера: нет сети — своя фраза, иначе — со счётчиком попыток.</summary>
    public string Banner(bool networkAvailable) =>
        networkAvailable
            ? L.Format("error.offline.retry", Attempts)
            : L.Get("error.offline.nonet");
}

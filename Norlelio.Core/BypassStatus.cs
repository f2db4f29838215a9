namespace Norlelio.Core;

/// <summary>
/// Состояние обхода для выбранного адреса.
/// </summary>
public enum BypassState
{
    /// <summary>
    /// Включать обход или нет - решает пользователь.
    /// </summary>
    Free,

    /// <summary>Обход включён принудительно.</summary>
    ForcedOn,
}

/// <param name="State">Состояние обхода.</param>
/// <param name="On">Включён ли обход.</param>
public readonly record struct BypassDecision(BypassState State, bool On)
{
    /// <summary>Можно ли пользователю менять флажок обхода.</summary>
    public bool CanToggle => State == BypassState.Free;

    /// <summary>
    /// Решение по ответу сервера и сохранённому выбору пользователя: принудительный
    /// обход всегда включён, иначе - сохранённый выбор, а без него - включён.
    /// </summary>
    public static BypassDecision FromServer(bool forced, bool? savedEnabled)
        => new(forced ? BypassState.ForcedOn : BypassState.Free, forced || (savedEnabled ?? true));

    /// <summary>
    /// Разделять ли туннель: только без принудительного обхода и при включённом
    /// (или не сохранённом) выборе пользователя.
    /// </summary>
    public static bool EngineSplitFor(bool forced, bool? savedEnabled)
        => !forced && (savedEnabled ?? true);
}

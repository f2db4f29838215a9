namespace Norlelio.Core;

/// <summary>
/// Что изменилось в обходе по сравнению с прошлым <see cref="BypassApplied"/>.
/// </summary>
public enum BypassTransition
{
    Unchanged,

    Renewed,

    Rebased,

    Lost,
}

/// <summary>
/// Применённый обход: владелец, принудительность, отпечаток списка и включение.
/// </summary>
public readonly record struct BypassApplied(string Owner, bool Forced, string Hash, bool On)
{
    /// <summary>
    /// Есть ли прежнее применение и отличается ли оно от нового.
    /// </summary>
    public static bool Changes(BypassApplied? applied, string owner, bool forced, string hash, bool on)
        => applied.HasValue && applied.Value != new BypassApplied(owner, forced, hash, on);
}

namespace Norlelio.Core;

/// <summary>
/// Напоминание про Private DNS после включения защиты от рекламы. Скрытое
/// напоминание снова показывается, когда адрес Private DNS меняется.
/// </summary>
public sealed class AdBlockNotice
{
    private string? _dismissedHost;

    //<summary>Показать или пропустить: адрес для напоминания или null.</summary>
    public string? Due(bool connected, bool filterForced, string? privateDnsHost)
    {
        // Observe runs before the checks, so a host change clears the dismissal even while nothing
        // is shown.
        var current = Observe(privateDnsHost);
        if (!connected || !filterForced || current is null)
        {
            return null;
        }

        return current != _dismissedHost ? current : null;
    }

    //<summary>Обновить память без показа: при смене адреса отказ сбрасывается.</summary>
    public string? Observe(string? privateDnsHost)
    {
        var current = Normalize(privateDnsHost);
        // Any other value, null included, forgets the dismissal, so returning to the old host
        // shows it again.
        if (_dismissedHost is not null && current != _dismissedHost)
        {
            _dismissedHost = null;
        }

        return current;
    }

    //<summary>Скрыть напоминание для текущего адреса Private DNS.</summary>
    public void Dismiss(string? privateDnsHost) => _dismissedHost = Normalize(privateDnsHost);

    /// <summary>
    /// Blank means no host; case and outer spaces never make hosts differ.
    /// </summary>
    private static string? Normalize(string? host)
        => string.IsNullOrWhiteSpace(host) ? null : host.Trim().ToLowerInvariant();
}

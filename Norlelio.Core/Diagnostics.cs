using System.Text;

namespace Norlelio.Core;

/// <summary>
/// Диагностика для тикета: вложение с хвостом журналов и блок технической справки.
/// </summary>
public static class Diagnostics
{
    /// <summary>Вложение обращения в поддержку: блок технической справки плюс хвост журналов.
    /// <paramref name="network"/> — строки сетевой диагностики, что ложатся в блок своим разделом.</summary>
    public static SupportAttachment LogAttachment(
        string technicalBlock,
        IReadOnlyList<LogSource> logs,
        int budget = LogTail.DefaultBudget,
        IReadOnlyList<string>? network = null)
    {
        // The network section is added only when there are lines; a null or empty list adds
        // nothing.
        var net = network is { Count: > 0 } ? "\n\n== сеть ==\n" + string.Join('\n', network) : "";
        // The mask below runs over the joined text, so the technical block and network lines are
        // scrubbed along with the logs.
        var diagnostics = technicalBlock + net + "\n\n" + LogTail.Compose(logs, budget);

        return new SupportAttachment
        {
            Name = SupportAttachments.DiagnosticsFileName,
            ContentType = SupportAttachments.TextPlain,
            // Перед вложением приватные данные в тексте маскируются.
            Data = Encoding.UTF8.GetBytes(LogScrubber.Mask(diagnostics)),
        };
    }

    /// <summary>
    /// Техблок «О программе»/«Поддержка»: версия, ОС, строки оболочки, доступ и норма, тариф,
    /// число узлов, байпас, состояние туннеля, последняя ошибка и последний сбой.
    /// </summary>
    public static string Compose(
        string appVersion,
        string osDescription,
        AccountState? state,
        string tunnelStatus,
        string lastError,
        string? lastCrash = null,
        BypassState? bypass = null,
        bool bypassAutoPartial = false,
        IReadOnlyList<string>? hostLines = null)
    {
        var lines = new List<string> { $"приложение: {appVersion}", $"система: {osDescription}" };
        if (hostLines is not null)
        {
            // Blank host lines are dropped rather than printed as empty lines.
            lines.AddRange(hostLines.Where(l => !string.IsNullOrWhiteSpace(l)));
        }
        if (state is not null)
        {
            lines.Add($"доступ: {Access(state)}");
            // A zero or negative quota skips the quota line.
            if (state.TrialQuota > 0)
            {
                lines.Add($"норма: {Bytes.Format(state.TrialUsed)} из {Bytes.Format(state.TrialQuota)}");
            }

            if (state.PlanName is { Length: > 0 } plan)
            {
                lines.Add($"тариф: {plan}");
            }

            lines.Add($"узлов доступно: {state.Nodes.Count}");

            // A null hash means the panel did not report the mode. BypassSummary then prints only
            // that fact and ignores the other flags.
            var bypassKnown = state.BypassRangesHash is not null;
            // An explicit bypass state wins. Nodes decide only when it is null, and an empty node
            // list never counts as forced.
            var forced = bypass == BypassState.ForcedOn ||
                         (bypass == null && BypassRule.AllForced(state.Nodes) && state.Nodes.Count > 0);
            lines.Add($"байпас: {BypassSummary(forced, state.BypassEnabled, !bypassKnown, bypassAutoPartial)}");
        }

        if (!string.IsNullOrWhiteSpace(tunnelStatus))
        {
            lines.Add($"туннель: {tunnelStatus}");
        }

        if (!string.IsNullOrWhiteSpace(lastError))
        {
            lines.Add($"последняя ошибка: {lastError}");
        }

        if (!string.IsNullOrWhiteSpace(lastCrash))
        {
            lines.Add($"последний сбой: {lastCrash}");
        }

        return string.Join('\n', lines);
    }

    // Строка байпаса для техблока: состояние, кто его задал, и пояснения к нему.
    internal static string BypassSummary(bool forced, bool? savedEnabled, bool modeUnknown = false, bool autoPartial = false)
    {
        // This early return keeps an unknown mode from being reported as on or off.
        if (modeUnknown)
        {
            return "о режиме байпаса узла панель не сообщила (старая панель?)";
        }

        // An unread choice (null) counts as on, matching the default.
        var on = forced || (savedEnabled ?? true);
        var state = on ? "включён" : "выключен";

        // Выбор не прочитан: при чтении действует включённый по умолчанию.
        var savedNote = !savedEnabled.HasValue && !forced ? " (выбор не прочитан — показываем включённым)" : "";

        // This note appears only when a node overrides a saved "off".
        var reason = forced && savedEnabled == false
            ? " (сохранённый выбор человека — выключен)"
            : "";

        var autoNote = autoPartial && !forced && savedEnabled == false
            ? " (часть узлов навязывает байпас: на них выключенное не действует)"
            : "";

        // For example, forced with saved false gives "включён, навязан узлом, переключатель заперт
        // (сохранённый выбор человека — выключен)".
        return $"{state}, {(forced ? "навязан узлом, переключатель заперт" : "выбор пользователя")}{reason}{savedNote}{autoNote}";
    }

    /// <summary>
    /// Any level other than Free or Paid shows as "нет".
    /// </summary>
    private static string Access(AccountState state) => state.Access switch
    {
        AccessLevel.Free => "бесплатный",
        AccessLevel.Paid => "оплаченный",
        _ => "нет",
    };
}

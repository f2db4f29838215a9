using System.IO;

namespace Norlelio.Core;

/// <summary>
/// Сохраняет копию предыдущего лога движка, чтобы причина отказа прошлого запуска не пропала,
/// когда следующий запуск перепишет файл.
/// </summary>
public static class EngineLogKeeper
{
    public static async Task KeepPreviousAsync(string logPath, CancellationToken ct = default)
    {
        // With no log there is nothing to keep, and any earlier copy stays as it is.
        if (!File.Exists(logPath)) return;

        // Копия + новый файл, а не перенос: пишущий процесс может держать файл открытым.
        var target = PreviousPath(logPath);
        // The copy lands at target only after it is complete. A failed or cancelled copy leaves
        // the earlier copy intact.
        var temp = target + ".tmp";
        // The sharing flags let the engine keep writing or deleting the file during the copy. The
        // copy holds whatever length was there at read time.
        await using (var from = new FileStream(logPath, FileMode.Open,
            FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
        await using (var to = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await from.CopyToAsync(to, ct);
        }
        // Only one previous run is kept. Each call replaces the older copy.
        File.Move(temp, target, overwrite: true);
    }

    /// <summary>Копия, которую берут перед запуском, чтобы не переписать причину отказа следующей попытки.</summary>
    public const string PreviousExtension = ".prev.log";

    /// <summary>Где лежит копия предыдущего запуска для <paramref name="logPath"/>.</summary>
    public static string PreviousPath(string logPath) => Path.ChangeExtension(logPath, PreviousExtension);

    /// <summary>
    /// То же, что <see cref="KeepPreviousAsync"/>, но отказ копии не рушит запуск: ошибка
    /// ввода-вывода или доступа только пишется в журнал.
    /// </summary>
    public static async Task TryKeepPreviousAsync(string logPath, CancellationToken ct = default)
    {
        try
        {
            // Cancellation is not caught here and reaches the caller.
            await KeepPreviousAsync(logPath, ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppJournal.Current.Failure("tunnel", "engine log not kept", ex);
        }
    }
}

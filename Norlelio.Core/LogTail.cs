namespace Norlelio.Core;

using System.Text;

// <summary>Хвосты лог-файлов для страницы расшифровки.<remarks>
// <para>Бюджет общий на все источники — чтобы объём не разрастался с числом модулей.</para></remarks></summary>
public static class LogTail
{
    public const int DefaultBudget = 64 * 1024;

    // <summary>Только конец файла, не больше <paramref name="maxBytes"/> байт. Нет файла или он недоступен — <c>null</c>.<remarks>
    // <para>Общий доступ на чтение: файл модуль держит открытым на запись.</para>
    // <para>Если файл срезан, всё до первого перевода строки отбрасывается — чтобы не начинать с обрезанной строки.</para></remarks></summary>
    public static string? Read(string path, int maxBytes)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            // This is checked after the existence test, so a missing file still reads as null and
            // a zero or negative share as empty text.
            if (maxBytes <= 0)
                return string.Empty;
            // FileShare.Delete lets the writer rotate or delete the file while it is open here.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var start = Math.Max(0, stream.Length - maxBytes);
            stream.Seek(start, SeekOrigin.Begin);
            // The buffer is sized from the length at open. If the file shrinks meanwhile,
            // ReadExactly throws EndOfStreamException, an IOException, and the result is null.
            var buffer = new byte[stream.Length - start];
            stream.ReadExactly(buffer);
            // Starting mid-file can split a UTF-8 character into replacement chars. They fall in
            // the first line, which is dropped below.
            var text = Encoding.UTF8.GetString(buffer);
            if (start > 0)
            {
                var cut = text.IndexOf('\n');
                // A tail with no newline, one line longer than the share, becomes empty.
                text = cut < 0 ? string.Empty : text[(cut + 1)..];
            }

            return text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // <summary>Каждому — поровну от остатка, а не пропорционально: маленький лог иначе крал бы у соседа свою долю и
    // показывался целиком, пока у соседа — ни строки; больше своей доли не берёт никто.</summary>
    public static string Compose(IReadOnlyList<LogSource> logs, int budget = DefaultBudget)
    {
        if (logs.Count == 0)
            return string.Empty;
        var shares = Allocate(logs, budget);
        var buffer = new StringBuilder();
        for (var i = 0; i < logs.Count; i++)
        {
            var source = logs[i];
            var text = Read(source.Path, shares[i]);
            buffer.Append("== ").Append(source.Title);
            if (text == null)
            {
                buffer.AppendLine(" — нет файла ==");
                continue;
            }

            // This counts the bytes actually shown, after the first line was dropped, not the
            // share.
            buffer.Append(" (последние ").Append(Bytes.Format(Encoding.UTF8.GetByteCount(text))).AppendLine(") ==");
            buffer.AppendLine(text.TrimEnd());
            buffer.AppendLine();
        }

        return buffer.ToString();
    }

    private static int[] Allocate(IReadOnlyList<LogSource> logs, int budget)
    {
        var sizes = logs.Select(Length).ToArray();
        var shares = new int[logs.Count];
        var remaining = budget;
        var left = logs.Count;
        // Smallest first. With budget 65536 and sizes 1000, 50000 and 200000, the shares are 1000,
        // then 64536/2=32268, then the remaining 32268.
        foreach (var i in Enumerable.Range(0, logs.Count).OrderBy(i => sizes[i]))
        {
            var share = remaining / Math.Max(1, left);
            // The last source takes whatever integer division left over.
            shares[i] = (int)Math.Min(sizes[i], share);
            remaining -= shares[i];
            left--;
        }

        return shares;
    }

    private static long Length(LogSource log)
    {
        try
        {
            var file = new FileInfo(log.Path);
            return file.Exists ? file.Length : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return 0;
        }
    }
}

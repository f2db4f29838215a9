using System.Text;

namespace Norlelio.Core;

/// <summary>
/// Journal file: one line per record with a UTC time stamp and the process id. When the file is
/// full it is moved to <see cref="PreviousPath"/>. A failed write never throws to the caller.
/// </summary>
public sealed class JournalFile
{
    public const long DefaultMaxBytes = 131072;
    public const int MaxMessageChars = 300;
    private const string LineBreakMark = " ⏎ ";
    private const int AreaWidth = 8;

    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    private readonly Lock _gate = new();
    private readonly long _maxBytes;
    private readonly int _maxMessageChars;

    public JournalFile(string path, long maxBytes = DefaultMaxBytes, int maxMessageChars = MaxMessageChars)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxMessageChars);
        Path = path;
        _maxBytes = maxBytes;
        _maxMessageChars = maxMessageChars;
    }

    public string Path { get; }

    /// <summary>Яруса ровно два: текущий файл и предыдущий.</summary>
    public string PreviousPath => Path + ".1";

    /// <summary>
    /// Writes a line; <c>false</c> if it could not be written. Losing a line must not break the caller.
    /// </summary>
    public bool Write(string message)
    {
        // The time stamp and encoding are done before the lock. Under contention, lines may land
        // slightly out of time order.
        var line = Utf8.GetBytes(FormatLine(DateTime.UtcNow, Environment.ProcessId, message));
        try
        {
            using (_gate.EnterScope())
            {
                // Size is checked before writing, so the file can exceed the limit by one line
                // before it is moved.
                RotateIfFull();
                // Unbuffered writes reach the file at once. FileShare.ReadWrite lets other
                // processes append too, but the lock only orders writers in this instance.
                using var stream = new FileStream(Path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite,
                    bufferSize: 0);
                stream.Write(line);
            }
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>С уровнем и областью; переносы строк убираются внутри.</summary>
    public bool Write(JournalLevel level, string area, string message)
        => Write($"{Letter(level)} {area,-AreaWidth} {message}");

    /// <summary>I/W/E, the format assumes one-character levels.</summary>
    private static char Letter(JournalLevel level) => level switch
    {
        JournalLevel.Warn => 'W',
        JournalLevel.Error => 'E',
        _ => 'I',
    };

    private string FormatLine(DateTime utc, int pid, string message)
        => $"{utc:yyyy-MM-ddTHH:mm:ss.fff}Z pid={pid} {OneLine(message)}\n";

    private string OneLine(string message)
    {
        var flat = message.ReplaceLineEndings(LineBreakMark);
        // Line-break marks count toward the limit. Example: with a limit of 300, a 350-char
        // message keeps 300 chars plus "…".
        return flat.Length <= _maxMessageChars ? flat : flat[.._maxMessageChars] + "…";
    }

    private void RotateIfFull()
    {
        var info = new FileInfo(Path);
        // The check uses >=, so a file exactly at the limit is rotated.
        if (info.Exists && info.Length >= _maxBytes)
            File.Move(Path, PreviousPath, overwrite: true);
    }
}

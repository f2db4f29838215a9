using System.IO;

namespace Norlelio.Core;

/// <summary>
/// Выбор места в файле: как у устройства, голый файл без протектора,
/// а ошибка записи не ломает вход.
/// </summary>
public sealed class FileNodeChoice : INodeChoice
{
    private readonly string _path;
    private const int Limit = 128;

    public FileNodeChoice(string path) => _path = path;

    public string? Read()
    {
        try
        {
            var info = new FileInfo(_path);
            // A file over 128 bytes is treated as having no saved choice.
            if (!info.Exists || info.Length > Limit)
                return null;
            // A blank file is Auto, which reads as null.
            var location = File.ReadAllText(_path).Trim();
            return location.Length == 0 ? null : location;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Write(string? location)
    {
        // An over-long value is dropped without touching the file, so the previous choice stays.
        // Null writes an empty file: Auto.
        if (location?.Length > Limit)
            return;
        try
        {
            // Write failures are swallowed, so a choice may not survive a restart.
            File.WriteAllText(_path, location);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}

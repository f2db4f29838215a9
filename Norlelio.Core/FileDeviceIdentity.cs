using System.IO;

namespace Norlelio.Core;

/// <summary>
/// Идентификатор устройства в файле. Голый файл, без протектора.
/// Ошибка записи не ломает вход: новый идентификатор в памяти всё равно действует.
/// </summary>
public sealed class FileDeviceIdentity(string path)
{
    private const int Limit = 64;

    public string Get()
    {
        // A missing, unreadable or over-long file reaches Resolve as null.
        var (id, random) = DeviceIdentity.Resolve(Read());
        // The id is written only when Resolve sets the flag. A failed write is ignored and the
        // returned id is still used.
        if (random)
            Write(id);
        return id;
    }

    private string? Read()
    {
        try
        {
            var info = new FileInfo(path);
            // Length is in bytes. Larger files are treated as absent and never read.
            if (!info.Exists || info.Length > Limit)
                return null;
            // Trim drops a trailing newline added by hand editing.
            return File.ReadAllText(path).Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void Write(string id)
    {
        try
        {
            File.WriteAllText(path, id);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Norlelio.Core;

/// <summary>
/// Файловый кэш списка диапазонов обхода. Метка файла - отпечаток токена, не
/// он сам: список другого токена не читается.
/// </summary>
public sealed class BypassCache
{
    public const string FileName = "bypass.json";

    /// <summary>
    /// Добавка к токену перед взятием sha256.
    /// </summary>
    private const string Salt = "norlelio.bypass.v1:";

    private readonly string path;

    public BypassCache(string folder) => this.path = Path.Combine(folder, FileName);

    /// <summary>
    /// Диапазоны, сохранённые под тем же токеном; иначе null.
    /// </summary>
    public (string[] Ranges, string Hash)? Read(string token)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var document = JsonSerializer.Deserialize(
                File.ReadAllText(path), ApiJsonContext.Default.BypassCacheFile);
            // A file with no ranges, no hash or another token's mark reads as absent. It stays on
            // disk until the next Write overwrites it.
            if (document?.Ranges is null || document.Hash is null
                || document.Token != Mark(token))
            {
                return null;
            }

            return (document.Ranges, document.Hash);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException)
        {
            // Испорченный файл - как его отсутствие: кэш наполнит следующий ответ.
            return null;
        }
    }

    /// <param name="token">
    /// Токен, под который диапазоны получены: файл помечается его отпечатком.
    /// </param>
    public void Write(string token, string[] ranges, string hash)
    {
        try
        {
            // GetDirectoryName is non-null here because the path always combines a folder and a
            // file name.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The whole file is replaced, so only one token's list is kept. Writing for another
            // account discards the previous one.
            File.WriteAllText(
                path,
                JsonSerializer.Serialize(
                    new BypassCacheFile { Token = Mark(token), Hash = hash, Ranges = ranges },
                    ApiJsonContext.Default.BypassCacheFile));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppJournal.Current.Failure("bypass", "range list not saved", ex);
        }
    }

    /// <summary>
    /// Стирает сохранённые диапазоны.
    /// </summary>
    public void Forget()
    {
        try
        {
            // File.Delete does not throw for a missing file, so Forget with no cache does nothing.
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppJournal.Current.Failure("bypass", "range list not deleted", ex);
        }
    }

    /// <summary>
    /// Метка: первые 16 hex-символов sha256 от <see cref="Salt"/> + токена.
    /// </summary>
    private static string Mark(string token)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Salt + token)))[..16];
}

using System.Security.Cryptography;
using System.Text;

namespace Norlelio.Core;

/// <summary>
/// The device token in one file, AES-GCM encrypted with the key kept beside it (<see cref="AesSecretFile"/>).
/// </summary>
public sealed class AesSecretTokenStore(string path) : ITokenStore
{
    public string? Read() => AesSecretFile.Read(path).FirstOrDefault();

    public void Write(string token) => AesSecretFile.Write(path, [token]);

    public void Clear() => AesSecretFile.Delete(path);
}

/// <summary>
/// The tokens that logged in on this device, most recent first, AES-GCM encrypted in one file.
/// </summary>
public sealed class AesSecretAccountList(string path) : IAccountList
{
    /// <summary>How many accounts are kept; the oldest goes first.</summary>
    public const int Cap = 10;

    public IReadOnlyList<string> Tokens() => AesSecretFile.Read(path);

    public void Remember(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return;
        AesSecretFile.Write(path, [token, .. Tokens().Where(t => t != token).Take(Cap - 1)]);
    }

    public void Forget(string token) => AesSecretFile.Write(path, Tokens().Where(t => t != token).ToArray());
}

/// <summary>
/// Lines of text kept AES-GCM encrypted: nonce, tag and cipher text in the file, and a random 256-bit key in
/// <c>secret.key</c> of the same folder, readable by its owner alone. A missing or damaged file reads as empty.
/// </summary>
internal static class AesSecretFile
{
    private const string KeyName = "secret.key";
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static IReadOnlyList<string> Read(string path)
    {
        try
        {
            if (!File.Exists(path))
                return [];
            var sealedBytes = File.ReadAllBytes(path);
            if (sealedBytes.Length < NonceSize + TagSize)
                return [];
            var text = new byte[sealedBytes.Length - NonceSize - TagSize];
            using var aes = new AesGcm(Key(path, create: false) ?? [], TagSize);
            aes.Decrypt(sealedBytes.AsSpan(0, NonceSize), sealedBytes.AsSpan(NonceSize + TagSize),
                sealedBytes.AsSpan(NonceSize, TagSize), text);
            return Encoding.UTF8.GetString(text).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or ArgumentException)
        {
            AppJournal.Current.Failure("secret", "unreadable " + Path.GetFileName(path), ex);
            return [];
        }
    }

    public static void Write(string path, IReadOnlyList<string> lines)
    {
        var text = Encoding.UTF8.GetBytes(string.Join('\n', lines));
        var sealedBytes = new byte[NonceSize + TagSize + text.Length];
        RandomNumberGenerator.Fill(sealedBytes.AsSpan(0, NonceSize));
        using (var aes = new AesGcm(Key(path, create: true)!, TagSize))
        {
            aes.Encrypt(sealedBytes.AsSpan(0, NonceSize), text, sealedBytes.AsSpan(NonceSize + TagSize),
                sealedBytes.AsSpan(NonceSize, TagSize));
        }
        // Written beside and moved over, so a crash never leaves half a file.
        var building = path + ".tmp";
        File.WriteAllBytes(building, sealedBytes);
        File.Move(building, path, overwrite: true);
    }

    public static void Delete(string path) => File.Delete(path);

    private static byte[]? Key(string path, bool create)
    {
        var keyPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, KeyName);
        if (File.Exists(keyPath))
            return File.ReadAllBytes(keyPath);
        if (!create)
            return null;
        Directory.CreateDirectory(Path.GetDirectoryName(keyPath)!);
        var key = RandomNumberGenerator.GetBytes(32);
        using (var stream = new FileStream(keyPath, new FileStreamOptions
               {
                   Mode = FileMode.CreateNew, Access = FileAccess.Write,
                   UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite,
               }))
        {
            stream.Write(key);
        }
        return key;
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Norlelio.Core;

/// <summary>Size limits and content types accepted for support attachments.</summary>
public static class SupportAttachments
{
    public const int MaxTextBytes = 256 * 1024;

    public const int MaxImageBytes = 2 * 1024 * 1024;

    public const int MaxPerMessage = 3;

    public const string TextPlain = "text/plain";

    public const string ImageJpeg = "image/jpeg";

    public const string ImagePng = "image/png";

    public const string DiagnosticsFileName = "диагностика.txt";

    /// <summary>
    /// Types match the constants exactly and case-sensitively; anything else never fits. A size
    /// equal to the limit fits: text up to 262,144 bytes, images up to 2,097,152.
    /// </summary>
    public static bool Fits(SupportAttachment attachment) => attachment.ContentType switch
    {
        TextPlain => attachment.Size <= MaxTextBytes,
        ImageJpeg or ImagePng => attachment.Size <= MaxImageBytes,
        _ => false
    };

    /// <summary>What is actually here, whatever the file was named: a picture told by its own first bytes is a picture.</summary>
    public static string? DetectImageType(byte[] data)
    {
        if (data is null)
            return null;
        var length = data.Length;
        // Each length check comes before its indexing, so short arrays do not throw; an empty
        // array gives null.
        if (length >= 4 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
            return ImagePng;
        if (length >= 2 && data[0] == 0xFF && data[1] == 0xD8)
            return ImageJpeg;
        return null;
    }
}

/// <summary>
///     Support attachments cached on the device, in a folder keyed by a hash of the device token.
/// </summary>
public sealed class SupportAttachmentStore
{
    private const string Dir = "support-attachments";

    private static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(1);

    /// <summary>
    ///     Folder mark = first 16 hex digits of SHA-256 of this salt plus the token, so the folders never spell
    ///     the token out.
    /// </summary>
    private const string Salt = "norlelio.attachments.v1:";

    /// <summary>The root folder of the attachment cache.</summary>
    private readonly string path;

    private readonly object Gate;

    /// <summary>When each attachment last failed to download.</summary>
    private readonly Dictionary<string, DateTimeOffset> _lastAttempt;

    public SupportAttachmentStore(string folder)
    {
        // All cache folders sit under one subfolder of the given folder.
        path = Path.Combine(folder, Dir);
        Gate = new object();
        _lastAttempt = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
    }

    /// <summary>Stores an attachment's bytes so the next request reads them from disk.</summary>
    public void Save(string token, string id, byte[] data)
    {
        // Empty data is never written, and an id that fails Usable never becomes a path.
        if (!Usable(id) || data.Length == 0)
            return;
        try
        {
            var folder = FolderFor(token);
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, id);
            // Bytes go to a .tmp file first and are then moved over the id, so a half-written file
            // only ever carries the .tmp name.
            var building = file + ".tmp";
            File.WriteAllBytes(building, data);
            File.Move(building, file, overwrite: true);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            AppJournal.Current.Failure("support", "attachment not saved", caught);
        }
    }

    /// <summary>What one's finished bytes may already be on this device, or <c>null</c> when they are not.</summary>
    public byte[]? Load(string token, string id)
    {
        if (!Usable(id))
            return null;
        try
        {
            var file = Path.Combine(FolderFor(token), id);
            // A missing or unreadable file both give null, so the caller treats it as not cached.
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    ///     Downloads an attachment and keeps it on success; an id that failed less than <see cref="RetryAfter"/>
    ///     ago is not asked again yet and gives <c>null</c>.
    /// </summary>
    public async Task<byte[]?> Download(ApiClient client, string token, string id, CancellationToken ct)
    {
        lock (Gate)
        {
            if (_lastAttempt.TryGetValue(id, out var failed) && DateTimeOffset.UtcNow - failed < RetryAfter)
                return null;
        }
        byte[]? data = null;
        try
        {
            data = await client.DownloadSupportAttachmentAsync(token, id, ct).ConfigureAwait(false);
        }
        finally
        {
            lock (Gate)
            {
                if (data is { Length: > 0 })
                    _lastAttempt.Remove(id);
                else if (!ct.IsCancellationRequested)
                    _lastAttempt[id] = DateTimeOffset.UtcNow;
            }
        }
        if (data is { Length: > 0 })
            Save(token, id, data);
        return data;
    }

    /// <summary>Deletes every cached attachment for the token, folder and all.</summary>
    public void Forget(string token)
    {
        try
        {
            var folder = FolderFor(token);
            // A missing folder is not an error.
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            AppJournal.Current.Failure("support", "attachment cache not deleted", caught);
        }
    }

    private string FolderFor(string token) => Path.Combine(path, Mark(token));

    /// <summary>Only ids of up to 64 hex digits and dashes are used as file names.</summary>
    private static bool Usable(string id) => id.Length is > 0 and <= 64 && id.All(c => char.IsAsciiHexDigit(c) || c == '-');

    /// <summary>
    /// 16 hex digits are the first 8 bytes of the hash. The salt differs from SupportCache's, so
    /// one token gives two different marks.
    /// </summary>
    private static string Mark(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Salt + token)))[..16];
}

/// <summary>
///     A snapshot of the support chat kept on the device, tagged with a hash of the device token so that
///     another token never reads it.
/// </summary>
public sealed class SupportCache
{
    public const string FileName = "support.json";

    /// <summary>
    ///     Token mark = first 16 hex digits of SHA-256 of this salt plus the token. Bumping the salt forgets
    ///     every snapshot.
    /// </summary>
    private const string Salt = "norlelio.support.v1:";

    /// <summary>The one file, holding the one case.</summary>
    private readonly string path;

    /// <summary>
    /// One file serves every token; writing for a new token replaces the previous snapshot.
    /// </summary>
    public SupportCache(string folder) => path = Path.Combine(folder, FileName);

    /// <summary>
    ///     The case this device's token may still see, or <c>null</c> when it holds nothing for it -- somebody
    ///     else's, nobody's, or nothing at all.
    /// </summary>
    public SupportChat? Read(string token)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            var cached = JsonSerializer.Deserialize(File.ReadAllText(path), ApiJsonContext.Default.SupportCacheFile);
            // A snapshot for another token reads as nothing rather than failing.
            if (cached?.Chat is null || cached.Token != Mark(token))
                return null;
            return SupportMapper.ToChat(cached.Chat);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    internal void Write(string token, SupportPayload chat)
    {
        try
        {
            var cached = new SupportCacheFile
            {
                Token = Mark(token),
                Chat = chat
            };
            File.WriteAllText(path, JsonSerializer.Serialize(cached, ApiJsonContext.Default.SupportCacheFile));
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            AppJournal.Current.Failure("support", "chat snapshot not saved", caught);
        }
    }

    public void Forget()
    {
        try
        {
            // Deleting a missing file does not throw.
            File.Delete(path);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            AppJournal.Current.Failure("support", "chat snapshot not deleted", caught);
        }
    }

    private static string Mark(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Salt + token)))[..16];
}

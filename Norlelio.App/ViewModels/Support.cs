/*
 * Handles support-chat pictures in both directions: rows for received attachments that load an
 * image preview on demand, and pictures the user has staged for sending. Both turn bytes into a
 * bitmap through PictureDecoder, which returns null instead of throwing for data it cannot decode.
 * A received row tries the account's cached bytes before the network, and once its Image holds a
 * picture it keeps it.
 */
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Norlelio.Core;
using Norlelio.Core.L10n;

namespace Norlelio.App.ViewModels;

// One attachment of a support message, with a lazily fetched preview.
public sealed class SupportAttachmentRow : INotifyPropertyChanged
{
    private readonly AccountManager _account;
    private Bitmap? _image;
    /// <summary>
    /// Set by the first FetchAsync call, so any later call returns immediately.
    /// </summary>
    private bool _asked;

    public SupportAttachmentRow(SupportAttachmentInfo info, AccountManager account)
    {
        _account = account;
        Id = info.Id;
        Name = info.Name;
        IsImage = info.IsImage;
        Label = info.Name + " · " + Bytes.Format(info.Size);
    }

    public string Id { get; }
    public string Name { get; }
    public bool IsImage { get; }
    public string Label { get; }

    public Bitmap? Image
    {
        get => _image;
        private set
        {
            // Once an image is held, further assignments are ignored.
            if (_image is not null) return;
            _image = value;
            // HasImage and ShowPlaceholder are derived from Image, so all three are announced
            // together.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Image)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasImage)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowPlaceholder)));
        }
    }

    public bool HasImage => Image is not null;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool ShowPlaceholder => !HasImage;

    // Cached bytes first, then the network once per row.
    public async Task FetchAsync(CancellationToken ct = default)
    {
        // Non-image attachments never fetch anything.
        if (!IsImage || _asked) return;
        // Set before the await, so a second call made while the download runs returns at once; if
        // the download throws, later calls also return without retrying.
        _asked = true;
        if (Image is null)
            Image = FromBytes(_account.CachedSupportAttachmentBytes(Id));
        // A decodable cached copy ends the fetch without a network request.
        if (Image is not null) return;
        byte[] bytes = await _account.SupportAttachmentBytesAsync(Id, ct);
        if (Image is null)
            Image = FromBytes(bytes);
    }

    private static Bitmap? FromBytes(byte[]? data)
        => PictureDecoder.Decode(data);
}

// One picture staged for sending, with a preview when the codec can decode it.
public sealed class PendingPicture
{
    public PendingPicture(string name, string contentType, byte[] data)
    {
        Name = name;
        ContentType = contentType;
        Data = data;
        Size = Bytes.Format(data.Length);
        // Decoded once when the picture is staged; ShowNoPreview becomes true when the codec
        // rejects the data.
        Image = PictureDecoder.Decode(data);
    }

    public string Name { get; }
    public string ContentType { get; }
    public byte[] Data { get; }
    public string Size { get; }
    public Bitmap? Image { get; }
    public bool HasImage => Image is not null;
    public bool ShowNoPreview => Image is null;
    public string RemoveHint => L.Get("support.attach.remove");

    /// <summary>
    /// Hands over the same byte array instead of a copy.
    /// </summary>
    public SupportAttachment ToAttachment() => new() { Name = Name, ContentType = ContentType, Data = Data };
}

// Formats the bitmap codec declines and corrupt files yield no preview
// instead of an exception.
internal static class PictureDecoder
{
    public static Bitmap? Decode(byte[]? data)
    {
        // Missing or empty data gives no preview, and no stream is created.
        if (data is null || data.Length == 0) return null;
        // Only the exception types named in the filter turn into null; any other exception from
        // the Bitmap constructor reaches the caller.
        try
        {
            using var stream = new MemoryStream(data);
            return new Bitmap(stream);
        }
        catch (Exception ex) when (ex is IOException or System.Xml.XmlException
            or System.InvalidOperationException or System.ArgumentException
            or System.NotSupportedException)
        {
            return null;
        }
    }
}

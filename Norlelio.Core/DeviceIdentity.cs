using System.Security.Cryptography;
using System.Text;

namespace Norlelio.Core;

/// <summary>
/// Устройственный id: сохранённый, если это непустой GUID, иначе новый случайный.
/// </summary>
public static class DeviceIdentity
{
    public static (string Id, bool Random) Resolve(string? saved)
    {
        // A malformed value and the empty GUID are both treated as absent. Random is true whenever
        // a new id was made.
        return Guid.TryParse(saved, out var g) && g != Guid.Empty
            ? (g.ToString(), false)
            : (Guid.NewGuid().ToString(), true);
    }

    /// <summary>
    /// Устройственный id из отпечатка: первые 16 байт SHA-256 от метки и <paramref name="seed"/>
    /// в виде GUID.
    /// </summary>
    public static string Derive(string seed)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(seed);

        // Changing this tag changes every derived id for the same seed.
        const string tag = "norlelio.device.v1:";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(tag + seed));
        // The first 16 of the 32 hash bytes are used, so the same seed always yields the same id.
        return new Guid(hash.AsSpan(0, 16)).ToString();
    }
}

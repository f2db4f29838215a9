using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Norlelio.Core;

/// <summary>
/// Закрепление сертификата сервиса: хеш SubjectPublicKeyInfo (продление
/// сертификата с той же парой ключей оставляет пин годным). Проверка - в каждом
/// TLS-рукопожатии, поверх обычной проверки цепочки.
/// </summary>
public sealed class CertificatePinning
{
    /// <summary>Закрепление отключено: остаётся только обычная проверка цепочки.</summary>
    public static CertificatePinning Disabled { get; } = new([]);

    /// <summary>
    /// An empty array means pinning is off. Only Disabled has one, because For rejects empty input.
    /// </summary>
    private readonly string[] _pins;

    private CertificatePinning(string[] pins)
    {
        _pins = pins;
    }

    /// <summary>Список закрепления: отпечатки открытого ключа (Base64 от SHA256).</summary>
    public static CertificatePinning For(params string[] pins)
    {
        ArgumentNullException.ThrowIfNull(pins);
        if (pins.Length == 0)
        {
            throw new ArgumentException("Нужен хотя бы один отпечаток", nameof(pins));
        }

        // Copied so that later changes to the caller's array do not alter the pins.
        return new CertificatePinning([.. pins]);
    }

    public bool IsEnabled => _pins.Length > 0;

    /// <summary>
    /// Отпечаток сертификата в том же виде, что и в списке закрепления.
    /// </summary>
    public static string ComputePin(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        // The hash covers the DER SubjectPublicKeyInfo, so a reissued certificate with the same
        // key pair keeps the same pin.
        return Convert.ToBase64String(
            SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>
    /// Сертификат принят, если цепочка верна и (при включённом закреплении)
    /// отпечаток листа или одного из элементов цепочки есть в списке.
    /// </summary>
    public bool Validate(X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        // Any chain or name error rejects even a pinned certificate. Pinning only narrows what is
        // accepted.
        if (errors != SslPolicyErrors.None)
        {
            return false;
        }

        if (!IsEnabled)
        {
            return true;
        }

        // With pinning on, a leaf that is not an X509Certificate2 is rejected.
        if (certificate is not X509Certificate2 leaf)
        {
            return false;
        }

        if (Matches(leaf))
        {
            return true;
        }

        if (chain is not null)
        {
            // Chain elements include the CA certificates, so pinning an intermediate or root key
            // also matches.
            foreach (var element in chain.ChainElements)
            {
                if (Matches(element.Certificate))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>Отпечаток SPKI равен одному из закреплённых.</summary>
    private bool Matches(X509Certificate2 certificate)
        => Array.IndexOf(_pins, ComputePin(certificate)) >= 0;
}

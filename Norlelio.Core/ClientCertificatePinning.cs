namespace Norlelio.Core;

/// <summary>
/// Закрепление сертификата панели: на каких отпечатках может стоять рукопожатие, в котором
/// уезжает токен учётки.
///
/// Пин — SHA-256 от **публичного ключа** (SPKI, в той же форме, что считает .NET и openssl:
/// <c>openssl pkey -pubin -outform DER | openssl dgst -sha256</c>), а не от всего сертификата:
/// отпечаток SPKI переживает перевыпуск сертификата на том же ключе.
///
/// Пустой набор пинов в рабочей сборке — не поведение по умолчанию, а отказ:
/// <see cref="Resolved.Refusal"/>.
/// </summary>
public static class ClientCertificatePinning
{
    public const string MetadataName = "CertificatePins";
    public const string EnvOverride = "NORLELIO_PINS";
    public const string EnvDisable = "NORLELIO_PINNING";
    public const string DisableOff = "off";

    /// <summary>Разбирает строку пинов через запятую или пробел.</summary>
    public static string[] Parse(string raw) =>
        (raw ?? string.Empty).Split([' ', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Пин обязан быть отпечатком SHA-256: 32 байта после декодирования из base64.</summary>
    public static bool LooksValid(string pin)
    {
        if (string.IsNullOrWhiteSpace(pin))
        {
            return false;
        }
        try
        {
            // 32 bytes is the SHA-256 digest length. Text that isn't base64 throws and counts as
            // invalid.
            return Convert.FromBase64String(pin).Length == 32;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static Resolved Resolve(string buildValue, string envValue, string disableValue)
    {
        // The disable switch is checked before any pins. Any casing of "off" turns pinning off
        // even when valid pins are set; any other value falls through to pin handling.
        if (string.Equals(disableValue, DisableOff, StringComparison.OrdinalIgnoreCase))
        {
            return new Resolved(CertificatePinning.Disabled, [], null);
        }

        // A non-blank environment value replaces the build value entirely; the two lists are never
        // merged.
        var raw = string.IsNullOrWhiteSpace(envValue) ? buildValue : envValue;
        var pins = Parse(raw);
        // Null, empty or separator-only input gives a refusal with no Pinning, never a pinning
        // over zero pins.
        if (pins.Length == 0)
        {
            return new Resolved(
                null,
                [],
                "Сборка не знает отпечатков сертификата — соединение без закрепления " +
                "возит токен учётки открыто.\n\nСоберите с -p:CertificatePins=<пин> или задайте " +
                "NORLELIO_PINS; для стенда — NORLELIO_PINNING=off.");
        }

        // One malformed entry rejects the whole set rather than being dropped, and the message
        // lists every bad entry.
        var bad = pins.Where(p => !LooksValid(p)).ToArray();
        if (bad.Length > 0)
        {
            return new Resolved(
                null,
                [],
                $"Строка пинов содержит не-отпечатки ({string.Join(", ", bad)}): ожидался " +
                "base64 от SHA-256 публичного ключа, 32 байта.\n\nПроверьте -p:CertificatePins / NORLELIO_PINS.");
        }

        return new Resolved(CertificatePinning.For(pins), pins, null);
    }

    /// <summary>
    /// Refusal is set only when Pinning is null. The disabled case also returns empty Pins, so
    /// empty Pins alone does not mean a refusal.
    /// </summary>
    public sealed record Resolved(CertificatePinning? Pinning, string[] Pins, string? Refusal);
}

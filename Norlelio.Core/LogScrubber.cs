namespace Norlelio.Core;

using System.Linq;
using System.Text.RegularExpressions;

// <summary>Скраб текста перед записью в лог.<remarks>
// <para>Маскируются ключи доступа <c>vh://…</c>, адреса IPv4 и IPv6 и GUID: любой текст, куда попал адрес или ключ,
// маскируется сам.</para>
// <para>Ключ маскируется целиком, до первого пробела.</para></remarks></summary>
public static partial class LogScrubber
{
    public const string Ipv4Mask = "x.x.x.x";
    public const string Ipv6Mask = "[ipv6]";
    public const string KeyMask = "vh://…";
    public const string GuidMask = "{…}";

    public static string Mask(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return text!;
        // Keys go first, so an address inside a key is swallowed by KeyMask rather than leaving
        // the key partly visible.
        var rewritten = AccessKey().Replace(text, KeyMask);
        rewritten = Ipv4().Replace(rewritten, Ipv4Mask);
        rewritten = Ipv6().Replace(rewritten, MaskIfIpv6);
        return Guid().Replace(rewritten, GuidMask);
    }

    // <summary>Шаблон IPv6 ловит и время вида <c>12:30:45</c>: маскируется только то, где есть <c>::</c> или
    // шестнадцатеричная буква.</summary>
    private static string MaskIfIpv6(Match match)
    {
        var value = match.Value;
        var isIpv6Like =
            value.Contains("::", StringComparison.Ordinal)
            || value.Any(c => c is >= 'a' and <= 'f' or >= 'A' and <= 'F');
        // A time such as 12:30:45 is kept. ::1 and fe80::1%eth0 are masked, zone included.
        return isIpv6Like ? Ipv6Mask : value;
    }

    [GeneratedRegex(@"(?<![\w.])(?:25[0-5]|2[0-4]\d|1?\d?\d)(?:\.(?:25[0-5]|2[0-4]\d|1?\d?\d)){3}(?![\w.])")]
    private static partial Regex Ipv4();

    [GeneratedRegex(@"(?<![\w:])(?:[0-9A-Fa-f]{0,4}:){2,7}[0-9A-Fa-f]{1,4}(?:%\w+)?(?![\w:])")]
    private static partial Regex Ipv6();

    [GeneratedRegex(@"vh://\S+")]
    private static partial Regex AccessKey();

    [GeneratedRegex(@"\b[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\b")]
    private static partial Regex Guid();
}

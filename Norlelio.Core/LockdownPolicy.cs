using System.Net;
using System.Net.Sockets;

namespace Norlelio.Core;

/// <summary>
/// Диапазон адресов в виде «первый—последний».
/// </summary>
public readonly record struct AddressRange(IPAddress First, IPAddress Last)
{
    /// <inheritdoc />
    public override string ToString() => First.Equals(Last) ? First.ToString() : $"{First}-{Last}";
}

/// <summary>
/// Builds the API address list and the address ranges that lie outside the tunnel.
/// </summary>
public static class LockdownPolicy
{
    /// <remarks>
    /// Private, link-local, multicast and broadcast networks; never used as API addresses.
    /// </remarks>
    public static readonly IReadOnlyList<string> LocalNetworksV4 =
    [
        "10.0.0.0/8",
        "172.16.0.0/12",
        "192.168.0.0/16",
        "169.254.0.0/16",
        "224.0.0.0/4",
        "255.255.255.255/32",
    ];

    public static readonly IReadOnlyList<string> LocalNetworksV6 =
    [
        "fc00::/7",
        "fe80::/10",
        "ff00::/8",
    ];

    public const ushort ApiPort = 443;

    /// <summary>
    /// Сколько адресов API берётся из списка.
    /// </summary>
    public const int MaxApiAddresses = 32;

    /// <summary>Годится ли адрес как адрес API.</summary>
    /// <remarks>Не годятся петлевой, неопределённый, широковещательный, IPv4 внутри IPv6
    /// и адреса локальных сетей.</remarks>
    public static bool IsUsableApiAddress(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        if (IPAddress.IsLoopback(address)
            || address.Equals(IPAddress.Any)
            || address.Equals(IPAddress.IPv6Any)
            || address.Equals(IPAddress.Broadcast)
            || address.IsIPv4MappedToIPv6)
            return false;
        var networks = address.AddressFamily == AddressFamily.InterNetwork ? LocalNetworksV4 : LocalNetworksV6;
        return !networks.Any(n => IPNetwork.Parse(n).Contains(address));
    }

    /// <summary>Разбор списка адресов API по строкам: без повторов и не больше <see cref="MaxApiAddresses"/>.</summary>
    public static IReadOnlyList<IPAddress> ParseApiAddresses(IEnumerable<string>? lines)
    {
        // A null list gives an empty result.
        if (lines is null) return [];
        var parsed = new List<IPAddress>();
        foreach (var line in lines)
        {
            // The cap counts accepted addresses. Rejected or repeated lines use no slot.
            if (parsed.Count >= MaxApiAddresses) break;
            // A null line trims to null and fails to parse.
            if (IPAddress.TryParse(line?.Trim(), out var address) && IsUsableApiAddress(address) && !parsed.Contains(address))
                parsed.Add(address);
        }
        return parsed;
    }

    /// <summary>
    /// Диапазоны адресов вне префиксов, включённых в туннель, отдельно по каждому виду адресов.
    /// </summary>
    public static IReadOnlyList<AddressRange> OutsideTunnel(IEnumerable<(IPAddress Prefix, int Length)> included)
    {
        ArgumentNullException.ThrowIfNull(included);
        var v4 = new List<(UInt128 Lo, UInt128 Hi)>();
        var v6 = new List<(UInt128 Lo, UInt128 Hi)>();
        foreach (var (prefix, length) in included)
        {
            // Each prefix goes to the list for its own family.
            var range = ToRange(prefix, length);
            (prefix.AddressFamily == AddressFamily.InterNetwork ? v4 : v6).Add(range);
        }
        var result = new List<AddressRange>();
        // A family with no included prefix yields no ranges at all, not the whole space.
        result.AddRange(Gaps(v4, MaxOf(AddressFamily.InterNetwork)).Select(r => ToAddresses(r, AddressFamily.InterNetwork)));
        result.AddRange(Gaps(v6, MaxOf(AddressFamily.InterNetworkV6)).Select(r => ToAddresses(r, AddressFamily.InterNetworkV6)));
        return result;
    }

    /// <summary>Префикс как диапазон чисел.</summary>
    private static (UInt128 Lo, UInt128 Hi) ToRange(IPAddress prefix, int length)
    {
        // The width is 32 bits for IPv4 and 128 for IPv6.
        var width = prefix.AddressFamily == AddressFamily.InterNetwork ? 4 * 8 : 16 * 8;
        if (length < 0 || length > width)
            throw new ArgumentOutOfRangeException(nameof(length), length, $"Длина префикса вне 0…{width}");
        var value = ToNumber(prefix);
        var host = width - length;
        // Сдвиг UInt128 на все 128 битов не работает, поэтому этот случай отдельно.
        var hostBits = host == 128 ? UInt128.MaxValue : (UInt128.One << host) - 1;
        var lo = value & ~hostBits;
        return (lo, lo | hostBits);
    }

    /// <summary>Наибольшее число адреса одного вида.</summary>
    private static UInt128 MaxOf(AddressFamily family) =>
        family == AddressFamily.InterNetwork ? uint.MaxValue : UInt128.MaxValue;

    /// <summary>
    /// Промежутки от нуля до <paramref name="max"/>, не покрытые диапазонами.
    /// </summary>
    private static List<(UInt128 Lo, UInt128 Hi)> Gaps(List<(UInt128 Lo, UInt128 Hi)> ranges, UInt128 max)
    {
        var gaps = new List<(UInt128 Lo, UInt128 Hi)>();
        if (ranges.Count == 0)
            return gaps;
        // Sorting by start lets overlapping and nested ranges be skipped by the cursor.
        ranges.Sort((a, b) => a.Lo.CompareTo(b.Lo));
        var cursor = UInt128.Zero;
        // Покрыто до самой границы: дальше курсор сдвигать некуда.
        var covered = false;
        foreach (var (lo, hi) in ranges)
        {
            if (covered) break;
            if (lo > cursor) gaps.Add((cursor, lo - 1));
            if (hi >= cursor)
            {
                // At max, cursor + 1 would wrap to zero, so the loop stops instead.
                if (hi == max) covered = true;
                else cursor = hi + 1;
            }
        }
        // This adds the tail after the last range, unless the range ran to the top.
        if (!covered) gaps.Add((cursor, max));
        return gaps;
    }

    private static UInt128 ToNumber(IPAddress address)
    {
        var value = UInt128.Zero;
        foreach (var octet in address.GetAddressBytes())
            value = (value << 8) | octet;
        return value;
    }

    private static AddressRange ToAddresses((UInt128 Lo, UInt128 Hi) range, AddressFamily family) =>
        new(ToAddress(range.Lo, family), ToAddress(range.Hi, family));

    private static IPAddress ToAddress(UInt128 value, AddressFamily family)
    {
        var bytes = family == AddressFamily.InterNetwork ? 4 : 16;
        var buffer = new byte[bytes];
        // This reverses ToNumber and fills from the last byte, which is the least significant.
        for (var i = bytes - 1; i >= 0; i--)
        {
            buffer[i] = (byte)(value & 0xFF);
            value >>= 8;
        }
        return new IPAddress(buffer);
    }
}

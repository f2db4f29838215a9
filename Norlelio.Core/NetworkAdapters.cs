/*
 * Reports, for logging, which adapters carry outgoing connections and which local addresses the
 * system would use for them. PrimarySource asks the operating system for a route by connecting a
 * UDP socket and reading the source address it picks. DescribeAll calls PrimarySource once per
 * address family. It then marks each active non-loopback adapter as primary when that adapter owns
 * one of those addresses. Describe and NameOf catch exceptions and return a message line or null
 * instead.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Norlelio.Core;

/// <summary>
/// Как выглядит сеть, по которой уходят соединения узлов: кто основной, какие адаптеры.
/// </summary>
public static class NetworkAdapters
{
    /// <summary>IfType виртуального адаптера (propVirtual).</summary>
    private const int PropVirtual = 53;

    /// <summary>Адреса, по которым узнают маршрут: UDP-сокет к ним ничего не отправляет.</summary>
    private static readonly IPEndPoint ProbeV4 = new(IPAddress.Parse("203.0.113.1"), 53);
    private static readonly IPEndPoint ProbeV6 = new(IPAddress.Parse("2001:4860:ffff::1234"), 53);

    /// <summary>
    /// Какой адрес компьютер проставит на пакете, уходящем без привязки, и есть ли у него путь.
    /// Для IPv6 годится только глобальный адрес.
    /// </summary>
    public static IPAddress PrimarySource(AddressFamily family)
    {
        try
        {
            using var socket = new Socket(family, SocketType.Dgram, ProtocolType.Udp);
            // Connecting a datagram socket sends nothing; it only makes the system choose a route
            // and a local source address, and it throws SocketException when there is none.
            socket.Connect(family == AddressFamily.InterNetworkV6 ? ProbeV6 : ProbeV4);
            var chosen = (socket.LocalEndPoint as IPEndPoint)?.Address;
            // An IPv6 source outside 2000::/3, such as a unique-local fd00:: address, yields null,
            // the same as having no route; a null chosen address is returned as is.
            return family == AddressFamily.InterNetworkV6 && chosen is not null && !IsGlobalV6(chosen) ? null : chosen;
        }
        catch (SocketException)
        {
            return null;                              // семейства в компьютере нет, это не ошибка
        }
    }

    /// <summary>Глобальный IPv6: 2000::/3 (ULA и линк-локальные отсеиваются).</summary>
    private static bool IsGlobalV6(IPAddress address) => (address.GetAddressBytes()[0] & 0xE0) == 0x20;

    /// <summary>Имя интерфейса, которому принадлежит данный адрес.</summary>
    public static string NameOf(IPAddress address)
    {
        try
        {
            // The first interface listing the address among its unicast addresses wins.
            var ni = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(address)));
            return ni is null ? null : Title(ni);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Строки для журнала: по одной на включённый адаптер и итоги.</summary>
    public static IReadOnlyList<string> Describe()
    {
        try { return DescribeAll(); }
        catch (Exception ex) { return ["адаптеры не прочитаны: " + ex.GetType().Name + ": " + ex.Message]; }
    }

    private static IReadOnlyList<string> DescribeAll()
    {
        var all = NetworkInterface.GetAllNetworkInterfaces();
        // Both primary sources are computed once before the loop, so every adapter line is
        // compared against the same result.
        var primaryV4 = PrimarySource(AddressFamily.InterNetwork);
        var primaryV6 = PrimarySource(AddressFamily.InterNetworkV6);
        var lines = new List<string>();
        var down = 0;
        // Loopback adapters are skipped completely: they are neither listed nor counted as down.
        foreach (var ni in all.Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
        {
            // Any status other than Up counts as down, including Dormant or Unknown.
            if (ni.OperationalStatus != OperationalStatus.Up) { down++; continue; }
            lines.Add(Line(ni, primaryV4, primaryV6));
        }
        // Summary lines come after the adapter lines; for example, two active adapters and one
        // inactive one give two adapter lines plus "выключенных адаптеров: 1".
        if (lines.Count == 0) lines.Add("включённых адаптеров нет");
        if (down > 0) lines.Add($"выключенных адаптеров: {down}");
        if (primaryV4 == null && primaryV6 == null)
            lines.Add("основного адаптера нет: маршрута в интернет не нашлось");
        return lines;
    }

    private static string Line(NetworkInterface ni, IPAddress primaryV4, IPAddress primaryV6)
    {
        string facts;
        try
        {
            var props = ni.GetIPProperties();
            var gateway = props.GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any));
            // The null check is needed because PrimarySource returns null when a family has no
            // route.
            bool Is(IPAddress a) => a is not null && props.UnicastAddresses.Any(u => u.Address.Equals(a));
            var onV4 = Is(primaryV4);
            var onV6 = Is(primaryV6);
            // For example, an adapter that owns the IPv4 source but not the IPv6 one gets " —
            // основной (IPv4)".
            var primary = onV4 && onV6 ? " — основной (IPv4 и IPv6)"
                       : onV4 ? " — основной (IPv4)"
                       : onV6 ? " — основной (IPv6)"
                       : "";
            facts = "шлюз " + (gateway ? "есть" : "нет") + primary + (primary.Length > 0 ? ": к нему служба привязывает соединения с узлом" : "");
        }
        catch (Exception ex)
        {
            // A failure to read properties affects only this adapter's line, and its title and
            // kind are still printed.
            facts = "свойства не прочитаны (" + ex.GetType().Name + ")";
        }
        return $"{Title(ni)}: {KindOf(ni.NetworkInterfaceType)}, {facts}";
    }

    /// <summary>
    /// The description is added in parentheses only when it is non-empty and differs from the name,
    /// ignoring case.
    /// </summary>
    private static string Title(NetworkInterface ni)
        => string.Equals(ni.Name, ni.Description, StringComparison.OrdinalIgnoreCase) || ni.Description.Length == 0
            ? ni.Name
            : ni.Name + " (" + ni.Description + ")";

    /// <summary>Вид адаптера по-русски, для журнала.</summary>
    public static string KindOf(NetworkInterfaceType type) => type switch
    {
        _ when type == (NetworkInterfaceType)PropVirtual => "виртуальный",
        NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet => "проводной",
        NetworkInterfaceType.Wireless80211 => "Wi-Fi",
        NetworkInterfaceType.Ppp => "PPP",
        NetworkInterfaceType.Tunnel => "туннель",
        NetworkInterfaceType.Wman or NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => "мобильная сеть",
        NetworkInterfaceType.Unknown => "тип не указан (виртуальный?)",
        _ => type.ToString()
    };
}

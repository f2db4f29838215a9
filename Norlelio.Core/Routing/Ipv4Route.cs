using System.Globalization;
using System.Linq;
using System.Numerics;

namespace Norlelio.Core.Routing;

/// <summary>
/// One static IPv4 route: an address range and its mask, as written in a <c>ROUTE ADD</c> command line.
/// </summary>
public readonly record struct Ipv4Route(string Address, string SubnetMask);

/// <summary>
/// Complementary exclusions for whole-network routing above a route count.
/// </summary>
/// <remarks>
/// A complementary route set is equivalent to all the addresses that are <i>not</i> covered by the includes. Address arithmetic
/// uses <see cref="ulong"/> so split rows covering the entire IPv4 range cannot wrap around at <c>2^32</c>.
/// </remarks>
public static class Ipv4RouteComplement
{
	/// <summary>Default route count above which routes are converted to complementary excludes.</summary>
	public const int RewriteThreshold = 200;

	/// <summary>Count of IPv4 addresses.</summary>
	private const ulong AddressCount = 1UL << 32;

	/// <summary>
	/// The complementary exclude set, or <see langword="null"/> when there is nothing to exclude. It is produced only when
	/// <paramref name="includes"/> has more than <paramref name="threshold"/> rows, and only when the excludes are fewer than the includes.
	/// </summary>
	/// <exception cref="FormatException">An include is not an IPv4 prefix with a contiguous mask.</exception>
	/// <returns>
	/// A list when complementary exclusions replace <paramref name="includes"/>, or <see langword="null"/> when the includes remain in force.
	/// </returns>
	public static IReadOnlyList<Ipv4Route>? ExcludesFor(IReadOnlyCollection<Ipv4Route> includes, int threshold = RewriteThreshold)
	{
		if (includes.Count == 0 || includes.Count <= threshold)
		{
			return null;
		}

		List<(ulong First, ulong Last)> ranges = includes.Select(ToRange).ToList();
		// Tuples sort by First then Last, so one pass finds every gap. Overlaps and duplicates
		// merge through next.
		ranges.Sort();

		List<Ipv4Route> result = [];
		ulong next = 0;
		foreach ((ulong first, ulong last) in ranges)
		{
			if (first > next)
			{
				AddCidrs(next, first - 1, result);
			}

			next = Math.Max(next, last + 1);
		}

		if (next < AddressCount)
		{
			AddCidrs(next, AddressCount - 1, result);
		}

		// An exclude set no smaller than the includes yields no saving.
		return result.Count is > 0 and var count && count < includes.Count ? result : null;
	}

	/// <summary>The contiguous address range that an IPv4 route's subnet mask covers.</summary>
	/// <exception cref="FormatException">Either field is not an IPv4 address, or the mask bits are not contiguous.</exception>
	private static (ulong First, ulong Last) ToRange(Ipv4Route route)
	{
		if (!TryParseAddress(route.Address, out uint address) || !TryParseAddress(route.SubnetMask, out uint mask))
		{
			throw new FormatException($"маршрут «{route.Address}/{route.SubnetMask}»: не адрес IPv4");
		}

		uint host = ~mask;
		if ((host & host + 1) != 0)
		{
			throw new FormatException($"маршрут «{route.Address}/{route.SubnetMask}»: маска не сплошная");
		}

		ulong first = address & mask;
		return (first, first + host);
	}

	/// <summary>The address as a <see cref="uint"/>; the strict grammar admits no sign, no space and no non-ASCII digit.</summary>
	private static bool TryParseAddress(string text, out uint value)
	{
		value = 0;
		string[] octets = text.Split('.');
		if (octets.Length != 4)
		{
			return false;
		}

		foreach (string octet in octets)
		{
			if (!byte.TryParse(octet, NumberStyles.None, CultureInfo.InvariantCulture, out byte number))
			{
				return false;
			}

			value = value << 8 | number;
		}

		return true;
	}

	/// <summary>Appends the minimal set of CIDR ranges that covers <paramref name="first"/> to <paramref name="last"/>.</summary>
	private static void AddCidrs(ulong first, ulong last, List<Ipv4Route> result)
	{
		while (first <= last)
		{
			// Starts from the largest block aligned at first. Address 0 is aligned to every size,
			// so it starts from the whole space.
			int size = first == 0 ? 32 : BitOperations.TrailingZeroCount(first);
			// Shrinks until the block ends at or before last; the sum stays below 2^33, so it
			// cannot overflow.
			while (first + (1UL << size) - 1 > last)
			{
				--size;
			}

			// A block of 2^size addresses has mask 2^32 - 2^size: size 8 gives 255.255.255.0.
			result.Add(new Ipv4Route(Format(first), Format(AddressCount - (1UL << size))));
			first += 1UL << size;
		}
	}

	/// <summary>The address as dotted-decimal text.</summary>
	private static string Format(ulong address)
		=> string.Create(CultureInfo.InvariantCulture, $"{address >> 24 & 255}.{address >> 16 & 255}.{address >> 8 & 255}.{address & 255}");
}

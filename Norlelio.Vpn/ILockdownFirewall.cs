using System.Net;
using Norlelio.Core;

namespace Norlelio.Vpn;

// Applies and removes the lockdown firewall rules.
public interface ILockdownFirewall
{
    string? Apply(IReadOnlyList<AddressRange> outside, IReadOnlyList<IPAddress> api);
    string? Remove();
}

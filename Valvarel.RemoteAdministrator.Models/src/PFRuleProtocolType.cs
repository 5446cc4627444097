/*
 * Protocols; All is its own value 5, not an OR, since Tcp|Udp gives 3, which is Icmp.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum PFRuleProtocolType
{
    Undefined = 0,
    Tcp = 1,
    Udp = 2,
    Icmp = 3,
    Icmpv6 = 4,
    All = 5,
}

/*
 * Rule directions; InboundAndOutbound is 3, the bitwise OR of Inbound (1) and Outbound (2).
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum PFRuleDirectionType
{
    Undefined = 0,
    Inbound = 1,
    Outbound = 2,
    InboundAndOutbound = 3,
}

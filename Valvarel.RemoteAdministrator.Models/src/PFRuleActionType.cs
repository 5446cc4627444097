/*
 * Rule actions: Allow 1, Block 2, and 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum PFRuleActionType
{
    Undefined = 0,
    Allow = 1,
    Block = 2,
}

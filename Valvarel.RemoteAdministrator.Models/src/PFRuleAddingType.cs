/*
 * Rule origins; ApiAdded has no explicit value and follows Remote, so it is 3.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum PFRuleAddingType
{
    Undefined = 0,
    Local = 1,
    Remote = 2,
    ApiAdded
}

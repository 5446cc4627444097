/*
 * Value kinds for a policy property, numbered 1–4, with 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum PolicyPropertyType
{
    Undefined = 0,
    IntType = 1,
    StringType = 2,
    BoolType = 3,
    ThreatDetectionActionType = 4,
}

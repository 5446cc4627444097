/*
 * Risk grades where the number rises as risk falls: High 1, Medium 2, NoRisk 3.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum RiskLevel
{
    Undefined = 0,
    High = 1,
    Medium = 2,
    NoRisk = 3 
}

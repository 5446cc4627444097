/*
 * Node role: Master 1, Slave 2, and 0 Undefined when unset.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum MasterSlaveStatus
{
    Undefined = 0,
    Master = 1,
    Slave = 2,
}

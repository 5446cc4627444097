/*
 * Kinds of identifier a device can be recognized by; WindowsUpdateUuid takes the implicit value 9.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum DeviceIdentifierType
{
    Undefined = 0,
    HardwareSerialNumber = 1,
    SoftwareSerialNumber = 2,
    ComputerName = 3,
    FullyQualifiedDomainName = 4,
    Workgroup = 5,
    Imei = 6,
    MachineGuid = 7,
    MachineName = 8,
    WindowsUpdateUuid
}

/*
 * Transports: UDP 1, TCP 2, TLS 3, and 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum SyslogTransportType
{
    Undefined = 0,
    UDP = 1,
    TCP = 2,
    TLS = 3,
}

/*
 * Names product kinds as bit flags, so one value can hold several kinds.
 */
using System;

namespace weltaRel.ExceptionHandler.Models
{
    /// <summary>
    /// Each kind is a power of two, so Antivirus | AppLocker is 33.
    /// </summary>
    [Flags] public enum AppType
    {
        Undefined = 0,
        Antivirus = 1,
        InternetSecurity = 2,
        EndpointAntivirus = 4,
        EndpointSecurity = 8,
        MobileSecurity = 16,
        AppLocker = 32,
        BatterySaver = 64,
        ParentalControl = 128,
        RemoteAdministrator = 256,
        FileShredder = 512,
    }
}

/*
 * Flags that select device table columns, one bit each. For example, Name | Ip | Status = 1 + 8 +
 * 128 = 137.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models;

[Flags]
public enum DevicesColumn
{
    Undefined = 0,
    Name = 1 << 0,
    NickName = 1 << 1,
    Group = 1 << 2,
    Ip = 1 << 3,
    Platform = 1 << 4,
    ApplicationVersion = 1 << 5,
    LastSeenTime = 1 << 6,
    Status = 1 << 7,
    RiskStatus = 1 << 8,

}

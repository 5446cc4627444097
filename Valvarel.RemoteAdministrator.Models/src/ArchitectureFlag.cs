/*
 * Flags for X86 and X64; Full = (1 << 2) - 1 = 3 sets both.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models;

[Flags]
public enum ArchitectureFlag
{
    Undefined = 0,
    X86 = 1 << 0,
    X64 = 1 << 1,
    Full = (1 << 2) - 1
}

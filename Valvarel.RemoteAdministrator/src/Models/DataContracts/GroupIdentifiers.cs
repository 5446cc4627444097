/*
 * Fixed GUIDs that identify the root and network groups.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public static class GroupIdentifiers
    {
        /// <summary>
        /// A static readonly field, parsed once when the type initializes and never reassigned
        /// afterwards.
        /// </summary>
        public static readonly Guid Root = Guid.Parse("00000000-0000-0000-0000-000000000000");

        public static readonly Guid Network = Guid.Parse("11111111-1111-1111-1111-111111111111");
    }
}

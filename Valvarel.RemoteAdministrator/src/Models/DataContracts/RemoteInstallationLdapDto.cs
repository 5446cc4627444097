/*
 * Describes a remote installation run through an LDAP server. It holds excluded update server ids,
 * a check flag, a distribution point address, and a list of groups; each group names an update
 * server along with its group and device ids.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    using System;
    using System.Collections.Generic;

    public class RemoteInstallationGroupDto
    {
        public ValvarelServer UpdateServer { get; set; }

        /// <summary>
        /// Both id lists start empty rather than null.
        /// </summary>
        public List<Guid> Groups { get; set; } = new List<Guid>();

        public List<Guid> Devices { get; set; } = new List<Guid>();
    }

    public class RemoteInstallationLdapDto
    {
        public ValvarelServer LdapServer { get; set; }

        public List<Guid> ExcludedUpdateServerIds { get; set; } = new List<Guid>();

        public bool CheckUpdateServer { get; set; }

        public string DistPointAddress { get; set; }

        public List<RemoteInstallationGroupDto> RemoteInstallationGroupDtos = new List<RemoteInstallationGroupDto>();
    }
}

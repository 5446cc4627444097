/*
 * Editable server settings covering connection, database, syslog export and scheduling fields; the
 * string fields carry 2000-character limits, and the AutoMapper profile copies a ValvarelServer
 * into this type while leaving Password unset.
 */
using AutoMapper;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class ValvarelServerDto
    {
        public Guid Id { get; set; }

        [StringLength(2000, ErrorMessage = "LansaRa Server Name must be max 2000 characters.")]
        public string? Name { get; set; }

        [StringLength(2000, ErrorMessage = "LansaRa Server Description must be max 2000 characters.")]
        public string? Description { get; set; }

        public ValvarelServerType Type { get; set; }

        [StringLength(2000, ErrorMessage = "LansaRa Server Host must be max 2000 characters.")]
        public string? Host { get; set; }

        [StringLength(2000, ErrorMessage = "LansaRa Server UserName must be max 2000 characters.")]
        public string? UserName { get; set; }

        /// <summary>
        /// Mapping from the entity ignores this member, so it is null after mapping unless it is
        /// set afterwards.
        /// </summary>
        [StringLength(2000, ErrorMessage = "LansaRa Server Password must be max 2000 characters.")]
        public string? Password { get; set; }

        public bool UseSsl { get; set; }
        public DatabaseAuthenticationType AuthenticationType { get; set; }

        [StringLength(2000, ErrorMessage = "LansaRa Server DatabaseServerName must be max 2000 characters.")]
        public string? DatabaseServerName { get; set; }

        [StringLength(2000, ErrorMessage = "LansaRa Server DatabaseName must be max 2000 characters.")]
        public string? DatabaseName { get; set; }

        /// <summary>
        /// Nullable, so a missing port stays null; nothing here picks a default.
        /// </summary>
        public int? Port { get; set; }
        public SyslogFormatType SyslogFormatType { get; set; }
        public SyslogTransportType SyslogTransportType { get; set; }
        public bool ExportLogsToSyslog { get; set; }
        public SeverityType SeverityType { get; set; }
        public ExportedLogsFormat LogsFormatType { get; set; }

        /// <summary>
        /// Limited to 2000 characters like the other strings, but unlike Password the profile does
        /// not ignore it, so mapping copies it when the entity has a member of that name.
        /// </summary>
        [StringLength(2000, ErrorMessage = "LansaRa Server SyslogAuthenticationToken must be max 2000 characters.")]
        public string? SyslogAuthenticationToken { get; set; }

        public bool IsAutoIntegration { get; set; }
        public bool IsInstallAppsOnNewDevices { get; set; }
        public ServerProcessStatus Status { get; set; }
        public DateTime LastRunTime { get; set; }
        public int HourValue { get; set; }
        public string? UpdateServerId { get; set; }
    }

    public class ValvarelServerDtoProfile : Profile
    {
        public ValvarelServerDtoProfile()
        {
            // Only Password has an explicit rule; every other member relies on AutoMapper's name
            // matching, so renaming a property on either side changes what is copied.
            CreateMap<ValvarelServer, ValvarelServerDto>()
                .ForMember(d => d.Password, o => o.Ignore());
        }
    }
}

/*
 * Trackable entity for an external server configuration: host, port, credentials, SSL and database
 * settings, syslog export options, run status and timing, and linked groups.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Creation time and id are preset on construction, but saving through ValvarelDbContext
    /// restamps CreationTime when the row is added.
    /// </summary>
    public class ValvarelServer : ITrackableEntity
    {
        /// <summary>
        /// The Id is known as soon as the object exists, before any save, so other objects can
        /// refer to it.
        /// </summary>
        public ValvarelServer()
        {
            this.CreationTime = DateTime.UtcNow;
            this.Id = Guid.NewGuid();
        }

        public Guid Id { get; set; }

        public DateTime CreationTime { get; set; }

        /// <summary>
        /// Left null here, it is filled from the current user when the entity is added, unless set
        /// beforehand. ModificationTime and ModifedByUserId are replaced on every save.
        /// </summary>
        public Guid? CreatedByUserId { get; set; }

        public virtual User CreatedByUser { get; set; }

        public DateTime ModificationTime { get; set; }

        public Guid? ModifedByUserId { get; set; }

        public string? Name { get; set; }

        public string? Description { get; set; }

        public ValvarelServerType Type { get; set; }

        public string? Host { get; set; }

        public string? UserName { get; set; }

        public string? Password { get; set; }

        public bool UseSsl { get; set; }

        public DatabaseAuthenticationType AuthenticationType { get; set; }

        public string? DatabaseServerName { get; set; }

        public string? DatabaseName { get; set; }

        /// <summary>
        /// Starts empty, so groups can be added to a new server without a null check.
        /// </summary>
        public ICollection<Group> Groups { get; set; } = new List<Group>();

        public int? Port { get; set; }

        public SyslogFormatType SyslogFormatType { get; set; }

        public SyslogTransportType SyslogTransportType { get; set; }

        public bool ExportLogsToSyslog { get; set; }

        public SeverityType SeverityType { get; set; }

        public ExportedLogsFormat LogsFormatType { get; set; }

        public string? SyslogAuthenticationToken { get; set; }

        public bool IsAutoIntegration { get; set; }

        public ServerProcessStatus Status { get; set; }

        public DateTime LastRunTime { get; set; }

        public int HourValue { get; set; }

        public bool IsInstallAppsOnNewDevices { get; set; }

        public string? UpdateServerId { get; set; }
    }
}

/*
 * Presents an Update with plain enums and a culture string. The constructor converts each
 * flag-typed field to its non-flag enum through GetEnumValue and the Language enum to a string
 * through GetCulture. It copies the other fields as they are.
 */
using System;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class UpdateVersionDto
    {
        /// <summary>
        /// Leaves all properties at their defaults, for code that fills them through the setters.
        /// </summary>
        public UpdateVersionDto()
        {
        }

        public UpdateVersionDto(Update update)
        {
            Id = update.Id;
            Version = update.Version;
            OldVersion = update.OldVersion;
            UpdateType = update.UpdateType;
            AgentType = update.AgentType.GetEnumValue();
            OperatingSystem = update.OperatingSystem.GetEnumValue();
            Architecture = update.Architecture.GetEnumValue();
            Language = update.Language.GetCulture();
            FileName = update.FileName;
            Channel = update.Channel;
            IsDeleted = update.IsDeleted;
            ClearCSNCache = update.ClearCSNCache;
            // No Update field feeds this value, so an object built from an Update always carries
            // null here.
            ValvarelUpdateId = null;

            // RealVersion is copied beside Version and OldVersion. The constructor does not relate
            // the three values.
            RealVersion = update.RealVersion;

            // Attachment stays null when the update has none, so readers must check it before use.
            if (update.Attachment != null)
            {
                Attachment = new AttachmentDto(update.Attachment);
            }
        }

        public Guid Id { get; set; }
        public long Version { get; set; }
        public long OldVersion { get; set; }
        public long RealVersion { get; set; }
        public AttachmentDto Attachment { get; set; }
        public UpdateType UpdateType { get; set; }
        public AgentType AgentType { get; set; }
        public ValvarelOperatingSystem OperatingSystem { get; set; }
        public DeviceArchitecture Architecture { get; set; }
        public string Language { get; set; }
        public string FileName { get; set; }
        public UpdateChannel Channel { get; set; }
        public bool IsDeleted { get; set; }
        public bool ClearCSNCache { get; set; }
        public Guid? ValvarelUpdateId { get; set; }
    }
}

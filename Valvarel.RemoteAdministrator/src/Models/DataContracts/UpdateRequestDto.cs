/*
 * Holds the fields of an update request: version numbers including RealVersion, the target agent
 * type, operating system and architecture, an optional attachment and definition time, and the
 * ClearCSNCache flag.
 */
using System;
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class UpdateRequestDto
    {
        public long Version { get; set; }
        public long OldVersion { get; set; }
        public UpdateType UpdateType { get; set; }
        public AgentType AgentType { get; set; }
        public ValvarelOperatingSystem OperatingSystem { get; set; }
        public DeviceArchitecture Architecture { get; set; }
        /// <summary>
        /// Language is a plain string here, not the Language enum that UpdateDto carries.
        /// </summary>
        public string Language { get; set; }
        public DateTime? DefinitionTime { get; set; }
        public Guid Id { get; set; }
        public AttachmentDto Attachment { get; set; }
        public bool IsAttachmentExist { get; set; }
        public bool ClearCSNCache { get; set; }
        public Guid? ValvarelUpdateId { get; set; }
        public long RealVersion { get; set; }
    }
}

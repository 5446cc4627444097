/*
 * Builds one update package record from either an Update or a ResetDatabase, through the
 * constructors or through the AutoMapper maps in UpdateDtoProfile. Both routes present a
 * ResetDatabase as a full-database update with OldVersion 0, AgentType taken from AppType and
 * Channel from UpdateChannel. The routes differ on missing values. The Update map turns a null
 * DefinitionTime into DateTime.MinValue, and the ResetDatabase map turns a missing attachment name
 * into an empty string. The constructors leave both null.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class UpdateDto
    {
        /// <summary>
        /// Leaves every property at its default so the object can be created empty and filled
        /// through the setters.
        /// </summary>
        public UpdateDto()
        {
        }

        /// <summary>
        /// Copies each field as it is, so a null DefinitionTime stays null here.
        /// </summary>
        public UpdateDto(Update source)
        {
            Id = source.Id;
            CreationTime = source.CreationTime;
            UpdateType = source.UpdateType;
            Version = source.Version;
            OldVersion = source.OldVersion;
            AgentType = source.AgentType;
            OperatingSystem = source.OperatingSystem;
            Architecture = source.Architecture;
            Language = source.Language;
            FileName = source.FileName;
            Channel = source.Channel;
            IsDeleted = source.IsDeleted;
            AttachmentId = source.AttachmentId;
            DefinitionTime = source.DefinitionTime;
        }

        /// <summary>
        /// FileName is null when the reset has no attachment. DefinitionTime is never assigned, so
        /// it stays null.
        /// </summary>
        public UpdateDto(ResetDatabase source)
        {
            Id = source.Id;
            CreationTime = source.CreationTime;
            UpdateType = UpdateType.FullDatabase;
            Version = source.Version;
            OldVersion = 0;
            AgentType = source.AppType;
            OperatingSystem = source.OperatingSystem;
            Architecture = source.Architecture;
            Language = source.Language;
            FileName = source.Attachment?.FileName;
            Channel = source.UpdateChannel;
            IsDeleted = source.IsDeleted;
            AttachmentId = source.AttachmentId;
        }

        public System.Guid Id { get; set; }
        public System.DateTime CreationTime { get; set; }
        public UpdateType UpdateType { get; set; }
        public System.DateTime? DefinitionTime { get; set; }
        public long Version { get; set; }
        public long OldVersion { get; set; }
        public AppTypeFlag AgentType { get; set; }
        public ValvarelOperatingSystemFlag OperatingSystem { get; set; }
        public ArchitectureFlag Architecture { get; set; }
        public Language Language { get; set; }
        public string FileName { get; set; }
        public UpdateChannel Channel { get; set; }
        public bool IsDeleted { get; set; }
        public System.Guid? AttachmentId { get; set; }
        /// <summary>
        /// Neither constructor sets it, so it stays 0 unless assigned later.
        /// </summary>
        public int IsRestore { get; set; }
    }

    public class UpdateDtoProfile : Profile
    {
        public UpdateDtoProfile()
        {
            // Update.DefinitionTime null olabilir; bu durumda DateTime.MinValue'a duser.
            CreateMap<Update, UpdateDto>()
                .ForMember(x => x.DefinitionTime, opt => opt.MapFrom(o => o.DefinitionTime == null ? (System.DateTime?)System.DateTime.MinValue : o.DefinitionTime));
            // Members not configured here, such as Id, Version, Language and AttachmentId, are
            // filled by matching names on ResetDatabase.
            CreateMap<ResetDatabase, UpdateDto>()
                .ForMember(x => x.UpdateType, opt => opt.MapFrom(o => UpdateType.FullDatabase))
                .ForMember(x => x.AgentType, opt => opt.MapFrom(o => o.AppType))
                .ForMember(x => x.Channel, opt => opt.MapFrom(o => o.UpdateChannel))
                .ForMember(x => x.FileName, opt => opt.MapFrom(o => o.Attachment != null ? o.Attachment.FileName : string.Empty))
                .ForMember(x => x.OldVersion, opt => opt.MapFrom(o => 0));
        }
    }
}

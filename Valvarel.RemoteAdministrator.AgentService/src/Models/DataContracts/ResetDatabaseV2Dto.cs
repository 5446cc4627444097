/*
 * Copies reset-database records between the ResetDatabase entity and a second transfer shape,
 * which keeps Language as the enum itself instead of a culture string. The entity constructor
 * reads each version range, flag and id, and wraps the attachment in an AttachmentDto. MapTo
 * writes the same fields back onto an entity supplied by the caller. UpdateCheckResponseDto
 * carries this shape in its ResetDatabase property.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using System;
using System.ComponentModel.DataAnnotations;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class ResetDatabaseV2Dto
    {
        /// <summary>
        /// Leaves every member at its type default, for callers that set properties one at a time.
        /// </summary>
        public ResetDatabaseV2Dto()
        {
        }
        /// <summary>
        /// resetDatabase must not be null; Language is copied as the enum value with no culture
        /// conversion, unlike ResetDatabaseDto.
        /// </summary>
        public ResetDatabaseV2Dto(ResetDatabase resetDatabase)
        {
            Id = resetDatabase.Id;
            CreationTime = resetDatabase.CreationTime;
            Version = resetDatabase.Version;
            IsDeleted = resetDatabase.IsDeleted;
            ApiVersionMax = resetDatabase.ApiVersionMax;
            ApiVersionMin = resetDatabase.ApiVersionMin;
            AppType = resetDatabase.AppType;
            Architecture = resetDatabase.Architecture;
            AttachmentId = resetDatabase.AttachmentId;
            GbsVersionMax = resetDatabase.GbsVersionMax;
            GbsVersionMin = resetDatabase.GbsVersionMin;
            GmsVersionMax = resetDatabase.GmsVersionMax;
            GmsVersionMin = resetDatabase.GmsVersionMin;
            Language = resetDatabase.Language;
            OperatingSystem = resetDatabase.OperatingSystem;
            PesVersionMax = resetDatabase.PesVersionMax;
            PesVersionMin = resetDatabase.PesVersionMin;
            UasVersionMax = resetDatabase.UasVersionMax;
            UasVersionMin = resetDatabase.UasVersionMin;
            UpdateChannel = resetDatabase.UpdateChannel;
            // The attachment is wrapped in a new AttachmentDto, while its id is also copied into
            // AttachmentId.
            Attachment = new AttachmentDto(resetDatabase.Attachment);
            ClearCSNCache = resetDatabase.ClearCSNCache;
        }
        /// <summary>
        /// Updates the given entity in place; Attachment is not written, so changes to the nested
        /// DTO do not reach the entity, while AttachmentId is copied.
        /// </summary>
        public void MapTo(ResetDatabase resetDatabase)
        {
            resetDatabase.Id = Id;
            resetDatabase.ApiVersionMax = ApiVersionMax;
            resetDatabase.ApiVersionMin = ApiVersionMin;
            resetDatabase.AppType = AppType;
            resetDatabase.Architecture = Architecture;
            resetDatabase.AttachmentId = AttachmentId;
            resetDatabase.CreationTime = CreationTime;
            resetDatabase.GbsVersionMax = GbsVersionMax;
            resetDatabase.GbsVersionMin = GbsVersionMin;
            resetDatabase.GmsVersionMax = GmsVersionMax;
            resetDatabase.GmsVersionMin = GmsVersionMin;
            resetDatabase.IsDeleted = IsDeleted;
            resetDatabase.ApiVersionMax = ApiVersionMax;
            resetDatabase.ApiVersionMin = ApiVersionMin;
            resetDatabase.Language = Language;
            resetDatabase.OperatingSystem = OperatingSystem;
            resetDatabase.PesVersionMax = PesVersionMax;
            resetDatabase.PesVersionMin = PesVersionMin;
            resetDatabase.UasVersionMax = UasVersionMax;
            resetDatabase.UasVersionMin = UasVersionMin;
            resetDatabase.UpdateChannel = UpdateChannel;
            resetDatabase.Version = Version;
            resetDatabase.ClearCSNCache = ClearCSNCache;
        }

        public Guid Id { get; set; }
        public DateTime CreationTime { get; set; }
        public long GmsVersionMin { get; set; }
        public long GmsVersionMax { get; set; }
        public long GbsVersionMin { get; set; }
        public long GbsVersionMax { get; set; }
        public long PesVersionMin { get; set; }
        public long PesVersionMax { get; set; }
        public long UasVersionMin { get; set; }
        public long UasVersionMax { get; set; }
        public long ApiVersionMin { get; set; }
        public long ApiVersionMax { get; set; }
        public bool IsDeleted { get; set; }
        public ValvarelOperatingSystemFlag OperatingSystem { get; set; }
        public AppTypeFlag AppType { get; set; }
        public UpdateChannel UpdateChannel { get; set; }
        public ArchitectureFlag Architecture { get; set; }
        public long Version { get; set; }
        /// <summary>
        /// Stays an enum, so MapTo assigns it straight back without a culture lookup.
        /// </summary>
        public Language Language { get; set; }
        public Guid? AttachmentId { get; set; }
        public AttachmentDto Attachment { get; set; }
        public bool ClearCSNCache { get; set; }
    }
}

/*
 * Moves reset-database records between the ResetDatabase entity and a transfer object, in both
 * directions. The entity constructor copies every version range, flag and the attachment. It turns
 * the Language enum into a culture string through GetCulture and also keeps the enum in
 * LanguageEnum. MapTo writes the values back onto an entity the caller already holds, rebuilding
 * Language from the string with GetLanguageFromCulture. The parameterless constructor leaves every
 * member at its default, for callers that fill properties one by one.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using System;
using System.ComponentModel.DataAnnotations;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class ResetDatabaseDto
    {
        /// <summary>
        /// Leaves all members at type defaults: Guid.Empty for Id, zero for versions, and null for
        /// Language and Attachment.
        /// </summary>
        public ResetDatabaseDto()
        {
        }
        /// <summary>
        /// resetDatabase must not be null; its Language is read twice, once to produce the culture
        /// string and once as the enum.
        /// </summary>
        public ResetDatabaseDto(ResetDatabase resetDatabase)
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
            Language = resetDatabase.Language.GetCulture();
            LanguageEnum = resetDatabase.Language;
            OperatingSystem = resetDatabase.OperatingSystem;
            PesVersionMax = resetDatabase.PesVersionMax;
            PesVersionMin = resetDatabase.PesVersionMin;
            UasVersionMax = resetDatabase.UasVersionMax;
            UasVersionMin = resetDatabase.UasVersionMin;
            UpdateChannel = resetDatabase.UpdateChannel;
            // Wraps the entity's Attachment in a new AttachmentDto, while its id is also copied
            // separately into AttachmentId above.
            Attachment = new AttachmentDto(resetDatabase.Attachment);
            ClearCSNCache = resetDatabase.ClearCSNCache;
        }
        /// <summary>
        /// Writes onto the passed entity instead of creating one; Attachment and LanguageEnum are
        /// never read here, so the entity keeps its own Attachment and takes its Language only from
        /// the string.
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
            // For a DTO built from an entity, the string that GetCulture produced in the
            // constructor is passed back through GetLanguageFromCulture here.
            resetDatabase.Language = Language.GetLanguageFromCulture();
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
        /// <summary>
        /// Each component has a Min and Max pair held as long; nothing here checks that Min is at
        /// or below Max.
        /// </summary>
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
        public string Language { get; set; }
        public long Version { get; set; }
        public Language LanguageEnum { get; set; }
        public Guid? AttachmentId { get; set; }
        public AttachmentDto Attachment { get; set; }
        public bool ClearCSNCache { get; set; }
    }
}

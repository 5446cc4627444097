/*
 * Copies a ResetDatabase entity to and from a transfer shape by hand. The constructor reads every
 * entity field out, and MapTo writes the DTO's values onto an existing entity. Language goes out
 * twice, once as a culture string and once as the enum, but only the string is read back. A caller
 * changing the language must therefore set Language, not LanguageEnum. The nested Attachment is
 * copied out, but only AttachmentId goes back.
 */
using AutoMapper;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class ResetDatabaseDto
{
    #region Constructors

    /// <summary>
    /// Lets serializers and model binders create an empty instance and then fill its properties.
    /// </summary>
    public ResetDatabaseDto()
    {
    }

    /// <summary>
    /// Requires a non-null entity, because each field is read from it directly. An AttachmentDto is
    /// always built from resetDatabase.Attachment, so what a missing attachment produces depends on
    /// AttachmentDto.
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
        // Language takes the culture string returned by GetCulture, while LanguageEnum below keeps
        // the enum value itself.
        Language = resetDatabase.Language.GetCulture();
        LanguageEnum = resetDatabase.Language;
        OperatingSystem = resetDatabase.OperatingSystem;
        PesVersionMax = resetDatabase.PesVersionMax;
        PesVersionMin = resetDatabase.PesVersionMin;
        UasVersionMax = resetDatabase.UasVersionMax;
        UasVersionMin = resetDatabase.UasVersionMin;
        UpdateChannel = resetDatabase.UpdateChannel;
        Attachment = new AttachmentDto(resetDatabase.Attachment);
        ClearCSNCache = resetDatabase.ClearCSNCache;
    }

    /// <summary>
    /// Overwrites the given entity in place, including Id and CreationTime, so the entity ends up
    /// keyed and dated as the DTO says. It creates no new object, and the Attachment navigation
    /// keeps whatever value it already had.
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
        // Language falls back to English unless the string parses as a Language enum name or
        // number, or is the Turkish culture string as the constructor writes it.
        resetDatabase.Language = Models.Language.English;
        // Example: "English" or "Turkish" parse by name, and "3" parses to (Language)3 even if no
        // member has that value. A null value, or a culture string that matches neither check,
        // leaves English.
        if (Enum.TryParse<Language>(Language, out Language result))
            resetDatabase.Language = result;
        else if (Language == Models.Language.Turkish.GetCulture())
            resetDatabase.Language = Models.Language.Turkish;
        resetDatabase.OperatingSystem = OperatingSystem;
        resetDatabase.PesVersionMax = PesVersionMax;
        resetDatabase.PesVersionMin = PesVersionMin;
        resetDatabase.UasVersionMax = UasVersionMax;
        resetDatabase.UasVersionMin = UasVersionMin;
        resetDatabase.UpdateChannel = UpdateChannel;
        resetDatabase.Version = Version;
        resetDatabase.ClearCSNCache = ClearCSNCache;
    }

    #endregion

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
    /// <summary>
    /// The culture string form of the language, and the form that MapTo reads.
    /// </summary>
    public string Language { get; set; }
    public long Version { get; set; }
    /// <summary>
    /// Set only by the constructor, and MapTo ignores it.
    /// </summary>
    public Language LanguageEnum { get; set; }

    public Guid? AttachmentId { get; set; }
    /// <summary>
    /// Copied out by the constructor, while MapTo writes back only AttachmentId.
    /// </summary>
    public AttachmentDto Attachment { get; set; }
    public bool ClearCSNCache { get; set; }
}

/*
 * Holds a whitelist entry's id, description, fingerprint and size, and registers an AutoMapper map
 * from FileWhitelistEntry that fills all four by name.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using System;


namespace Valvarel.RemoteAdministrator.Models.DataContracts;
    public class FilelistEntryMiniDto
{
    public Guid Id { get; set; }
    public string Description { get; set; }
    public string Fingerprint { get; set; }
    public long Size { get; set; }
}

public class FilelistEntryMiniProfile : Profile
{
    public FilelistEntryMiniProfile()
    {
        CreateMap<FileWhitelistEntry, FilelistEntryMiniDto>();
    }
}

/*
 * A reduced view of a URL whitelist entry with only Id, Description and Url. The profile fills
 * these by matching member names on UrlWhitelistEntry.
 */
using System;
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class UrllistEntryMiniDto
    {
        public Guid Id { get; set; }
        public string Description { get; set; }
        public string Url { get; set; }
    }

    public class UrllistEntryMiniProfile : Profile
    {
        public UrllistEntryMiniProfile()
        {
            CreateMap<UrlWhitelistEntry, UrllistEntryMiniDto>();
        }
    }
}

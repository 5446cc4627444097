/*
 * A compact IoC view that also has an Id, with no JSON requirement attributes.
 */
using AutoMapper;
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class IoCItemMiniDto
    {
        public Guid Id { get; set; }
        public string Description { get; set; }
        public IoCType IoCType { get; set; }
        public string Fingerprint { get; set; }
        public long Size { get; set; }
        public string Url { get; set; }
        public string FilePath { get; set; }
        public string Process { get; set; }
    }

    public class IoCItemMiniProfile : Profile
    {
        public IoCItemMiniProfile()
        {
            // Filled from IoCListItem by matching member names, in one direction only.
            CreateMap<IoCListItem, IoCItemMiniDto>();
        }
    }
}

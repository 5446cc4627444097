/*
 * Defines the certificate data contract with length-validated text fields, plus an AutoMapper
 * profile that maps between it and the Certificate entity in both directions. The outbound map
 * withholds the password and flattens the creator's name into UserName.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using System;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class CertificateDto
    {
        public Guid Id { get; set; }

        [StringLength(2000, ErrorMessage = "Certificate Description must be max 2000 characters.")]
        public string Description { get; set; }

        [StringLength(2000, ErrorMessage = "Certificate Host must be max 2000 characters.")]
        public string Host { get; set; }

        [StringLength(2000, ErrorMessage = "Certificate Subject must be max 2000 characters.")]
        public string Subject { get; set; }

        [StringLength(2000, ErrorMessage = "Certificate Password must be max 2000 characters.")]
        public string Password { get; set; }

        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
        public bool IsActive { get; set; }
        public Guid? CreatedByUserId { get; set; }

        [StringLength(2000, ErrorMessage = "Certificate UserName must be max 2000 characters.")]
        public string UserName { get; set; }
    }

    public class CertificatesDtoProfile : Profile
    {

        public CertificatesDtoProfile()
        {

            // Password is always mapped to an empty string, so a DTO built from an entity never
            // carries the stored password. UserName falls back to an empty string when
            // CreatedByUser is null, which avoids a null dereference.
            this.CreateMap<Certificate, CertificateDto>()
                .ForMember(x => x.Password, opt => opt.MapFrom(o => string.Empty))
                .ForMember(x => x.UserName, opt => opt.MapFrom(o => o.CreatedByUser != null ? o.CreatedByUser.Name : string.Empty));

            // The reverse map has no custom members, so it relies on AutoMapper's convention of
            // matching members by name.
            this.CreateMap<CertificateDto, Certificate>();
        }
    }
}

/*
 * Holds a media type's Name and ClassId as plain strings; both stay null until assigned, and
 * nothing here checks their format.
 */
using System.Net.NetworkInformation;
using System.Text.Json.Serialization;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Http;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class MediaTypeDto
    {
        public string Name { get; set; }
        public string ClassId { get; set; }
    }
}

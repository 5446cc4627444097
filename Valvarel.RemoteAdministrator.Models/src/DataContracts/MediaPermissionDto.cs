/*
 * Pairs a media id with a USB permission type and a CheckToContinue flag, which defaults to false.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class MediaPermissionDto
    {
        public Guid Id { get; set; }
        public UsbMediaPermissionType PermissionType { get; set; }
        public bool CheckToContinue { get; set; }
    }
}

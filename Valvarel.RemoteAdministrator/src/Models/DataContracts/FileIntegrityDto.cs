/*
 * Records one file's path and hash with a serial number and creation time, with no behaviour.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class FileIntegrityDto
    {
        public Guid Id { get; set; }

        public DateTime CreationTime { get; set; }

        public string FilePath { get; set; }

        public string FileHash { get; set; }

        public string SerialNumber { get; set; }
    }
}

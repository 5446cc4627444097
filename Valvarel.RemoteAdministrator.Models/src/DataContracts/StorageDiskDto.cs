/*
 * Disk id and name with total and free sizes as long; the empty constructor lets callers create it
 * with no arguments.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class StorageDiskDto
    {
        public StorageDiskDto()
        {
            
        }

        public Guid Id { get; set; }

        public string Name { get; set; }

        public long TotalSize { get; set; }

        public long FreeSize { get; set; }

    }
}

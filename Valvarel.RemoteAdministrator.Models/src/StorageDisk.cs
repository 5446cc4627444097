/*
 * One disk of a device with its name and its total and free sizes, built either empty or from a
 * StorageDiskDto paired with its Device.
 */
using Valvarel.RemoteAdministrator.Models.DataContracts;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Valvarel.RemoteAdministrator.Models
{
    public class StorageDisk : IEntity
    {
        public StorageDisk() {
            Id = Guid.NewGuid();
        }
        
        public StorageDisk(StorageDiskDto source, Device device)
        {
            // Keeps the incoming Id unless it is Guid.Empty, in which case a new one is made, so a
            // DTO without an Id still gets a unique key.
            Id = source.Id == Guid.Empty? Guid.NewGuid() : source.Id;
            DeviceId = device.Id;
            Device = device;
            Name = source.Name;
            TotalSize = source.TotalSize;
            FreeSize = source.FreeSize;
        }

        /// <summary>
        /// The database never generates this key; both constructors supply it.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public Guid Id { get; set; }
        public Guid? DeviceId { get; set; }
        public Device Device { get; set; }
        public string Name { get; set; }
        public long TotalSize { get; set; }
        public long FreeSize { get; set; }
    }
}

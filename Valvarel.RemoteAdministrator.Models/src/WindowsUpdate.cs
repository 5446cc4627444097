/*
 * Windows update entry with a name, description and time, optionally linked to a device through
 * DeviceId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace Valvarel.RemoteAdministrator.Models
{
    public class WindowsUpdate
    {
        public WindowsUpdate()
        {
            Id = Guid.NewGuid();
        }

        #region Db Fields

        /// <summary>
        /// DatabaseGeneratedOption.None stops the database from generating the key, so the Guid set
        /// in the constructor is the value that is stored.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public Guid Id { get; set; }

        public DateTime Time { get; set; }
        public string Name { get; set; }

        public string Description { get; set; }
        public Guid? DeviceId { get; set; }

        #endregion

        #region Navigation Properties

        public virtual Device Device { get; set; }

        #endregion
    }
}

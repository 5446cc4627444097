/*
 * Stores a license record as a tracked entity. The constructor gives each new instance a fresh Id
 * and a UTC CreationTime, so neither is ever Guid.Empty or a default date. ModificationTime stays
 * at its default until something sets it.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class License : ITrackableEntity
    {
        public License()
        {
            Id = Guid.NewGuid();
            CreationTime = DateTime.UtcNow;
        }

        public Guid Id { get; set; }

        public DateTime CreationTime { get; set; }

        public Guid? CreatedByUserId { get; set; }

        public virtual User CreatedByUser { get; set; }

        public DateTime ModificationTime { get; set; }

        public Guid? ModifedByUserId { get; set; }

        public string LicenseKey { get; set; }

        public string Name { get; set; }

        public string Comment { get; set; }

        public DateTime? ActivateTime { get; set; }

        public DateTime? ExpireTime { get; set; }

        /// <summary>
        /// The three counts are stored independently; nothing in this class derives one from the
        /// others.
        /// </summary>
        public long UserCount { get; set; }

        public long UsedLicenseCount { get; set; }

        public long AvailableLicenseCount { get; set; }

        public bool OfflineLicense { get; set; }

        public AppTypeFlag AppType { get; set; }

        public long CloudScanFileMB { get; set; }

        public long CloudScanHashMB { get; set; }

        public CloudScanType CloudScanType { get; set; }

        public LicenseStatus Status { get; set; }

        public bool ScanSignedFiles { get; set; }

        public bool IsDisabled { get; set; }

        /// <summary>
        /// Not initialised here, so it is null on a new instance until it is assigned or loaded.
        /// </summary>
        public virtual ICollection<Group> Groups { get; set; }
    }
}

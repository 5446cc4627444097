/*
 * Small model types. ColorAndTitle holds optional title and colour text. Computer describes a
 * machine's name, architecture and system paths, each with a length limit. CsnProperty is a
 * trackable entity with file, status, contact and site fields, stored through the context's
 * CsnProperties set. DatabaseCleanup pairs a number with a cleanup flag. Only CsnProperty has a
 * key.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    using System;
    using System.ComponentModel.DataAnnotations;

    public class ColorAndTitle
    {
        public string? RemoteTitle { get; set; }

        public string? LoginTitle { get; set; }

        public string? Color { get; set; }
    }

    public class Computer
    {
        /// <summary>
        /// The 2000-character limits are enforced only where data-annotation validation runs, such
        /// as model binding. Assigning a longer string directly to the property is not rejected.
        /// </summary>
        [StringLength(2000, ErrorMessage = "Computer Name must be max 2000 characters.")]
        public string? Name { get; set; }

        public DeviceArchitecture Architecture { get; set; }

        [StringLength(2000, ErrorMessage = "Computer ArchitectureStr must be max 2000 characters.")]
        public string? ArchitectureStr { get; set; }

        [StringLength(2000, ErrorMessage = "Computer SystemDrive must be max 2000 characters.")]
        public string? SystemDrive { get; set; }

        [StringLength(2000, ErrorMessage = "Computer SystemDirectory must be max 2000 characters.")]
        public string? SystemDirectory { get; set; }

        [StringLength(2000, ErrorMessage = "Computer WindowsDirectory must be max 2000 characters.")]
        public string? WindowsDirectory { get; set; }
    }

    /// <summary>
    /// Because it is trackable, the context overwrites CreationTime when it is added and replaces
    /// ModificationTime and ModifedByUserId on every save. A CreatedByUserId set beforehand is
    /// kept.
    /// </summary>
    public class CsnProperty : ITrackableEntity
    {
        public Guid Id { get; set; }

        public DateTime CreationTime { get; set; }

        public Guid? CreatedByUserId { get; set; }

        public virtual User CreatedByUser { get; set; }

        public DateTime ModificationTime { get; set; }

        public Guid? ModifedByUserId { get; set; }

        public string FileName { get; set; }

        public FileStatus Status { get; set; }

        public DateTime LastChangeTime { get; set; }

        public string Email { get; set; }

        public string Symptoms { get; set; }

        public string Source { get; set; }

        public string Description { get; set; }

        public string SiteAddress { get; set; }

        public string ApplicationName { get; set; }

        public string ApplicationGoal { get; set; }

        public SuspiciousWebSiteType WebSiteType { get; set; }

        public AnalysisItemType AnalysisType { get; set; }
    }

    public class DatabaseCleanup
    {
        public int Value { get; set; }

        public DatabaseCleanupFlag SelectedDataFlag { get; set; }
    }
}

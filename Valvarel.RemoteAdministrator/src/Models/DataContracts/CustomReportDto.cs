/*
 * Request for a custom report: the report types, the groups, devices and threats to cover, an
 * application filter, the receiver, the export format and column info.
 */
using Valvarel.RemoteAdministrator.Models;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class CustomReportDto
    {
        /// <summary>
        /// [Required] accepts an empty list, because it only rejects null.
        /// </summary>
        [Required]
        public List<ReportType> ReportTypes { get; set; } = new List<ReportType>();

        public List<Guid> SelectedGroups { get; set; } = new List<Guid>();
        /// <summary>
        /// Unlike the other lists this one is nullable, so readers must check for null.
        /// </summary>
        public List<Guid>? DeviceIds { get; set; } = new List<Guid>();

        public List<Guid> SelectedThreats { get; set; } = new List<Guid>();

        [StringLength(2000, ErrorMessage = "CustomReport InstalledApplication must be max 2000 characters.")]
        public string? InstalledApplication { get; set; }
        public ReceiverInformation? ReceiverInformation { get; set; }

        [Required]
        public ReportExportType ReportExportType { get; set; }

        [StringLength(2000, ErrorMessage = "CustomReport ReportColumnsInfo must be max 2000 characters.")]
        public string? ReportColumnsInfo { get; set; }
    }
}

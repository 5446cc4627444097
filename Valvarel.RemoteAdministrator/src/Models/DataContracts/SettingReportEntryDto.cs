/*
 * Describes a report request: template info, the groups, devices and threats chosen by id, the
 * export format, and whether to run it on creation. Only two string fields carry a 2000-character
 * limit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
	public class SettingReportEntryDto
	{
		public ReportTemplateInfo ReportTemplateInfo { get; set; }

		[StringLength(2000, ErrorMessage = "Report Template Info InstalledApplication must be max 2000 characters.")]
		public string InstalledApplication { get; set; }
		/// <summary>
		/// The id lists have no initializer and stay null when a client omits them.
		/// </summary>
		public List<Guid> SelectedGroups { get; set; }
		public List<Guid> SelectedDevices { get; set; }
		public List<Guid> SelectedThreats { get; set; }
		public bool RunAtCreation { get; set; }
		public ReportExportType? ReportExportType { get; set; }
		public Guid? ReportItemId { get; set; }

		[StringLength(2000, ErrorMessage = "Report Template Info ReportColumnsInfo must be max 2000 characters.")]
		public string ReportColumnsInfo { get; set; }
	}
}

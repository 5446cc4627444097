namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    using System.Collections.Generic;

    /// <summary>
    ///     Represents ReportColumnsInfo structure. Holds report type and columns name
    /// </summary>
    public class ReportColumnsInfo
    {
        /// <summary>
        ///     Gets or sets the report type
        ///     Holds ReportTypeFlag enum values as a flag.
        /// </summary>
        public ReportTypeFlag ReportType { get; set; }

        /// <summary>
        ///     Gets or sets the list of columns names that user can see in the report
        ///     Holds ReportColumnName enum values as a flag.
        /// </summary>
        public List<ReportColumnName> Columns { get; set; }
    }
}

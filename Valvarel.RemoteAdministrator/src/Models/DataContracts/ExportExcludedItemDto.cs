/*
 * Carries the selected values and the excluded-item type to export; SelectedValues has no default
 * and may be null.
 */
using Valvarel.RemoteAdministrator.Models;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class ExportExcludedItemDto
    {
        public List<string> SelectedValues { get; set; }
        public ExcludedItemType ExportType { get; set; }
    }
}

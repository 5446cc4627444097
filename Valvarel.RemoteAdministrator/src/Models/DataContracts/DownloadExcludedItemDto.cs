/*
 * Names an excluded-item type and a file name for a download request.
 */
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;
    public class DownloadExcludedItemDto
{
    public ExcludedItemType ExcludedItemType { get; set; }
    
    public string FileName { get; set; }
}

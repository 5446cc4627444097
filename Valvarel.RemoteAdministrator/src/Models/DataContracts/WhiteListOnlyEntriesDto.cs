/*
 * Wraps a list of whitelist entry DTOs; the list starts null.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class WhiteListOnlyEntriesDto
    {
        public List<WhiteListDatumDto> Entries { get; set; }
    }
}

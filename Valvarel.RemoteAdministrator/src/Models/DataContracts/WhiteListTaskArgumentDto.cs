/*
 * Carries int whitelist entry ids; the list starts null until set.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class WhiteListTaskArgumentDto
    {
        public List<int> Ids { get; set; }
    }
}

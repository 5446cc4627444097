/*
 * Holds one named series with parallel Labels and Data lists; both lists start null.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class LicenseWidgetItem
    {
        public LicenseWidgetItem()
        {
        }

        public string Name { get; set; }

        public List<string> Labels { get; set; }

        public List<long> Data { get; set; }
    }
}

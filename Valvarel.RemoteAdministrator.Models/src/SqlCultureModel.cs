/*
 * A culture's alias, LCID and specific culture name, all held as strings.
 */
namespace Valvarel.RemoteAdministrator.Models {
    public class SqlCultureModel {
        public string Alias { get; set; }
        public string LCID { get; set; }
        public string SpecificCulture { get; set; }
    }
}

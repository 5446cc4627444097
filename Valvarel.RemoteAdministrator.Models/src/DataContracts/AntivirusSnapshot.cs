/*
 * Holds an antivirus engine version, its database version strings and a flag saying whether an
 * update is needed.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class AntivirusSnapshot
    {
        public string EngineVersion { get; set; }
        public string DatabaseVersion { get; set; }
        public string GbsDatabaseVersion { get; set; }
        public string PesDatabaseVersion { get; set; }
        public string UasDatabaseVersion { get; set; }
        public bool NeedUpdate { get; set; }
    }
}

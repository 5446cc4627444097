namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// One infection alert of the network-system chart: the name of the threat detected.
    /// </summary>
    public class AlertType
    {
        public string Name { get; set; }
        public DateTime DetectedAt { get; set; }
    }
}

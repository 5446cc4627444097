namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// Platform details reported by a device.
    /// </summary>
    public class DevicePlatformSnapshot
    {
        public DevicePlatform Type { get; set; }
        public DevicePlatformProductType ProductType { get; set; }
        public DevicePlatformSuiteMask SuiteMask { get; set; }
        public string Version { get; set; }
        public string ServicePack { get; set; }
    }

    public class TimezoneSnapshot
    {
        public string Name { get; set; }
        /// <summary>
        /// Offset is kept as sent; the unit is not checked here.
        /// </summary>
        public int Offset { get; set; }
    }
}

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class Memory
    {
        public long? MemoryLoad { get; set; }
        public long? TotalPhysical { get; set; }
        public long? AvailablePhysical { get; set; }
        public long? TotalPageFile { get; set; }
        public long? AvailablePageFile { get; set; }
        public long? TotalVirtual { get; set; }
        public long? AvailableVirtual { get; set; }
    }
}

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// One count bucket; Type says which bucket the Count belongs to.
    /// </summary>
    public class ComputersNotConnectedMoreThan10DaysDto
    {
        public long Count { get; set; }
        public ComputersNotConnectedMoreThan10DaysType Type { get; set; }
    }
}

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// The buckets of devices not connected for more than ten days.
    /// </summary>
    public enum ComputersNotConnectedMoreThan10DaysType
    {
        MoreThanTenDays = 0,
        MoreThanThirtyDays = 1
    }
}

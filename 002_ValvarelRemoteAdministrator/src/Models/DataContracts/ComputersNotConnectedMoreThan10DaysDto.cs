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

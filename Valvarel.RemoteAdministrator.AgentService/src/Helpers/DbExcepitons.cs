/*
 * Names the SQL Server error numbers for duplicate keys on unique indexes and unique constraints.
 */
namespace Valvarel.RemoteAdministrator.AgentService.Helpers
{
    public class DbExcepitons
    {
        public const int ViolationInUniqueIndex = 2601;
        public const int ViolationInUniqueConstraint = 2627;
    }
}

/*
 * Groups two public integer constants under one class for shared use.
 */
namespace Valvarel.RemoteAdministrator.Helpers
{
    public class DbExcepitons
    {
        public const int ViolationInUniqueIndex = 2601;
        public const int ViolationInUniqueConstraint = 2627;
    }
}

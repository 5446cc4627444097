/*
 * Holds a name, a policy's id and name, a list of setting names, and an IsAdmin flag for one
 * conflict.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class ConflictedPolicySettings
    {
        public string? Name { get; set; }
        public Guid PolicyId { get; set; }
        public string? PolicyName { get; set; }
        public List<string>? Settings { get; set; }
        public bool IsAdmin { get; set; }
    }
}

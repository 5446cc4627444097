/*
 * A threat's hash, name and long version, combining the request and DTO fields.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class ThreatsForRedisResponse
    {
        public string Hash { get; set; }
        public string Name { get; set; }
        public long Version { get; set; }
    }
}

/*
 * A threat name with a long version number.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class ThreatsForRedisDto
    {
        public string Name { get; set; }
        public long Version { get; set; }
    }
}

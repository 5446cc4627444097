/*
 * A threat name paired with a hash string.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class ThreatsForRedisRequest
    {
        public string Name { get; set; }
        public string Hash { get; set; }
    }
}

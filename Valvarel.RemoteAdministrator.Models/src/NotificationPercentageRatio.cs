/*
 * Holds one percentage threshold, which defaults to 70.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class NotificationPercentageRatio
    {
        public int PercentageRatio { get; set; } = 70;
    }
}

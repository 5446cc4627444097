/*
 * Records one application's upload and download amounts on a device, with audit fields; the
 * amounts are doubles, and this class sets no unit for them.
 */
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models;

public class InternetActivityLog : ITrackableEntity
{
    public Guid Id { get; set; }
    public Guid DeviceId { get; set; }
    public string AppName { get; set; }
    public double Upload { get; set; }
    public double Download { get; set; }
    #region Common Fields

    public DateTime CreationTime { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime ModificationTime { get; set; }
    public Guid? ModifedByUserId { get; set; }

    #endregion
}

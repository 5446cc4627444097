/*
 * Records a file path and hash for a device, with a serial number, a numeric task id and audit
 * fields.
 */
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models;

public class FileIntegrity : ITrackableEntity
{
    public Guid Id { get; set; }
    public Guid DeviceId { get; set; }
    public string FilePath { get; set; }
    /// <summary>
    /// The hash is kept as a string; this class does not fix its algorithm or format.
    /// </summary>
    public string FileHash { get; set; }
    public string SerialNumber { get; set; }
    /// <summary>
    /// A long, unlike the Guid keys used elsewhere in this class.
    /// </summary>
    public long TaskId { get; set; }

    #region Common Fields

    public DateTime CreationTime { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime ModificationTime { get; set; }
    public Guid? ModifedByUserId { get; set; }

    #endregion


    #region Entity Relations

    public virtual Device Device { get; set; }

    #endregion

}

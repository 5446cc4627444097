/*
 * Assigns a policy to a group with audit fields; Ordinal is an integer order value for the
 * assignment, and Group holds these through GroupPolicies.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class GroupPolicy : ITrackableEntity
{
    public Guid Id { get; set; }

    #region Common Fields

    public DateTime CreationTime { get; set; }

    public Guid? CreatedByUserId { get; set; }

    public DateTime ModificationTime { get; set; }

    public Guid? ModifedByUserId { get; set; }

    #endregion

    #region Entity Relations

    public Guid GroupId { get; set; }

    public virtual Group Group { get; set; }

    public Guid PolicyId { get; set; }

    public virtual Policy Policy { get; set; }

    public int Ordinal { get; set; }


    #endregion
}

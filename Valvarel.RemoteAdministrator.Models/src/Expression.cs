/*
 * Stores a named expression with a description and its raw Data string, plus audit fields; Group
 * refers to it through ExpressionId.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class Expression : ITrackableEntity
{
    public Guid Id { get; set; }

    #region Common Fields

    public DateTime CreationTime { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime ModificationTime { get; set; }
    public Guid? ModifedByUserId { get; set; }

    #endregion

    #region Entity Fields

    public string Name { get; set; }
    public string Description { get; set; }
    public string Data { get; set; }

    #endregion
}

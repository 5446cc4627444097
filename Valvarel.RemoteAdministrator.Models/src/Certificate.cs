/*
 * Stores a certificate's subject, host, password, validity dates and active flag, along with
 * tracking fields.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models;

public class Certificate : ITrackableEntity
{
    /// <summary>
    /// Only Id is set here; CreationTime stays at its default until assigned. IsActive is not
    /// derived from ValidFrom or ValidTo.
    /// </summary>
    public Certificate()
    {
        this.Id = Guid.NewGuid();
    }

    public Guid Id { get; set; }

    public string Description { get; set; }

    public string Subject { get; set; }

    public string Host { get; set; }

    public string Password { get; set; }

    public DateTime ValidFrom { get; set; }

    public DateTime ValidTo { get; set; }

    public bool IsActive { get; set; }

    public DateTime CreationTime { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public virtual User CreatedByUser { get; set; }
    public DateTime ModificationTime { get; set; }
    public Guid? ModifedByUserId { get; set; }
}

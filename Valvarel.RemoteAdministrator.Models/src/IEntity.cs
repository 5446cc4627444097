/*
 * Contract for types keyed by a settable Guid Id.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models;

public interface IEntity
{
    Guid Id { get; set; }
}

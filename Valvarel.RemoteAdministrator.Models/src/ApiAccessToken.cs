/*
 * Stores a named API token string with its expiration time and tracking fields. It sets no
 * defaults, so Id and CreationTime keep their type defaults until assigned.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models;

public class ApiAccessToken : ITrackableEntity
{
    public string Token { get; set; }
    public DateTime ExpirationTime { get; set; }
    public string Name { get; set; }
    public DateTime CreationTime { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime ModificationTime { get; set; }
    public Guid? ModifedByUserId { get; set; }
    public Guid Id { get; set; }
}

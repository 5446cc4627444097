/*
 * Holds one user account recorded on a device, with the owning device id and last-seen time.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using Newtonsoft.Json;
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;
    public class DeviceUserDto
{
    public Guid Id { get; set; }

    public Guid DeviceId { get; set; }

    public string Username { get; set; }

    public DateTime LastSeenTime { get; set; }
}

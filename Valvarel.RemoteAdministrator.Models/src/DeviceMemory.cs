/*
 * Gathers one device's hardware state: memory, storage volumes, the old and new CPU pair and
 * network adapters, plus a flag for CPU change set by whoever fills it.
 */
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models;

public class DeviceMemory
{
    public Guid DeviceId { get; set; }

    public string DeviceName { get; set; }

    public MemoryData Memory { get; set; }

    public List<MemoryData> Storages { get; set; }

    public DeviceCpu DeviceCpu { get; set; }

    public List<NetworkAdapterData> NetworkAdapters { get; set; }

    public bool isCpuChange { get; set; }
}

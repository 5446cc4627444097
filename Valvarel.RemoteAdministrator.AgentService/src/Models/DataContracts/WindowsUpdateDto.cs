/*
 * One installed Windows update with its time, name and description. The constructor sets nothing,
 * so all values start at their defaults.
 */
using System;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;

public class WindowsUpdateDto
{
    public WindowsUpdateDto()
    {

    }

    public Guid Id { get; set; }

    public DateTime Time { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }
}

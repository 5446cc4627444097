/*
 * Pairs a creation time with a Parameter string for a mobile link.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class MobileLinkDto
{
    public DateTime CreationTime { get; set; }

    public string Parameter { get; set; }
}

/*
 * Holds the settings for installing an agent on a remote host by IP address: credentials, target
 * operating system, architecture, edition, language, the group to join and the related task id.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class IpInstallationProperty
{
	/// <summary>
	/// The address is a free string of up to 2000 characters, and no IP format check is made here.
	/// </summary>
	[StringLength(maximumLength: 2000, ErrorMessage = "Ip Installation Property RemoteIpAddress must be max 2000 characters.")]
	public string RemoteIpAddress { get; set; }

	[StringLength(maximumLength: 2000, ErrorMessage = "Ip Installation Property UserName must be max 2000 characters.")]
	public string UserName { get; set; }

	[StringLength(maximumLength: 2000, ErrorMessage = "Ip Installation Property Password must be max 2000 characters.")]
	public string Password { get; set; }

	public ValvarelOperatingSystem OperatingSystem { get; set; }

	public ArchitectureFlag Architecture { get; set; }

	public AgentType Edition { get; set; }

	public Language Language { get; set; }

	public Guid GroupId { get; set; }

	public Guid TaskIdOfProperty { get; set; }
}

/*
 * Carries one media permission decision: the entry id, a status, an admin message of up to 2000
 * characters and an AuthorizationPeriod integer.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class MediaPermissionEntryDto
{
	public Guid Id { get; set; }
	public MediaStatusType Status { get; set; }

	[StringLength(maximumLength: 2000, ErrorMessage = "AdminMessage must be max 2000 characters.")]
	public string AdminMessage { get; set; }

	public int AuthorizationPeriod { get; set; }
}

/*
 * Carries a media type entry whose class id and name are strings capped at 2000 characters. Unlike
 * MediaTypesDto, ClassId is a string here, and null values pass the length check.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class MediaTypeEntryDto
{
	public Guid Id { get; set; }

	[StringLength(maximumLength: 2000, ErrorMessage = "ClassId must be max 2000 characters.")]
	public string ClassId { get; set; }

	[StringLength(maximumLength: 2000, ErrorMessage = "MediaName must be max 2000 characters.")]
	public string MediaName { get; set; }
}

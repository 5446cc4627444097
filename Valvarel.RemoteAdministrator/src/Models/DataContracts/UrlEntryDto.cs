/*
 * Carries a URL entry for editing, with length limits on Description and Url, and the ids of the
 * devices and groups it applies to.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class UrlEntryDto
    {
        public Guid Id { get; set; }

        [StringLength(2000, ErrorMessage = "Description must be max 2000 characters.")]
        public string Description { get; set; }

        [StringLength(2000, ErrorMessage = "Url must be max 2000 characters.")]
        public string Url { get; set; }

        /// <summary>
        /// Both lists start empty rather than null, so ids can be added without creating a list
        /// first.
        /// </summary>
        public List<Guid> SelectedDevices { get; set; } = new List<Guid>();
        public List<Guid> SelectedGroups { get; set; } = new List<Guid>();
    }
}

/*
 * Carries an imported text file together with the devices and groups chosen for it and an
 * ExcludedItemType that classifies the items.
 */
using Valvarel.RemoteAdministrator.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class ImportTextDto
    {
        [StringLength(2000, ErrorMessage = "Import Text FileName must be max 2000 characters.")]
        public string FileName { get; set; }

        [StringLength(2000, ErrorMessage = "Import Text FileText must be max 2000 characters.")]
        public string FileText { get; set; }
        /// <summary>
        /// Both selection lists start empty rather than null, so code can enumerate them without
        /// null checks unless null is assigned later.
        /// </summary>
        public List<Guid> SelectedDevices { get; set; } = new List<Guid>();
        public List<Guid> SelectedGroups { get; set; } = new List<Guid>();
        public ExcludedItemType ItemType { get; set; }
    }
}

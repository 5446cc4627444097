/*
 * Key/value entry with an old value, each limited to 2000 characters by StringLength. The limits
 * apply only where data-annotation validation runs, and a null string passes StringLength.
 */
using System;
using System.ComponentModel.DataAnnotations;


namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class ExcludedItemEntryDto
    {
        public Guid Id { get; set; }

        [StringLength(2000,ErrorMessage ="Excluded Item Entry Key must be max 2000 characters.")]
        public string Key { get; set; }
        [StringLength(2000,ErrorMessage ="Excluded Item Entry Value must be max 2000 characters.")]
        public string Value { get; set; }
        [StringLength(2000, ErrorMessage = "Excluded Item Entry OldValue must be max 2000 characters.")]
        public string OldValue { get; set; }
    }
}

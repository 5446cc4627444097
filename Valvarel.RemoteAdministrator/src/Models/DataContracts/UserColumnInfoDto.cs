/*
 * Holds a DevicesColumn string of at most 2000 characters under an Id.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class UserColumnInfoDto
    {
        public Guid Id { get; set; }
        /// <summary>
        /// A null DevicesColumn passes this length check.
        /// </summary>
        [StringLength(2000, ErrorMessage = "DevicesColumn must be max 2000 characters.")]
        public string DevicesColumn { get; set; }
    }
}

/*
 * Identifies by id the user for whom a reset link is generated.
 */
using System.ComponentModel.DataAnnotations;
using System;


namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class GenerateResetLinkRequest
    {
        public Guid UserId { get; set; }
    }
}

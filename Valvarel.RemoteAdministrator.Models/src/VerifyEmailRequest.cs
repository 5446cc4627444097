/*
 * Holds an Id, an email and a code; the attributes cap the email at 254 characters and the code at
 * 6.
 */
using System;
using System.ComponentModel.DataAnnotations;





public class VerifyEmailRequest

{
    public Guid Id { get; set; }


    [StringLength(254, ErrorMessage = "Email must be between max 254 characters.")]

    public string Email { get; set; }
    
    
    [StringLength(6, ErrorMessage = "Code must be between max 6 characters.")]

    public string Code { get; set; }

}

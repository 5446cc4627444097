/*
 * Holds an email and a culture code; the attributes cap their lengths but set no minimum.
 */
using System.ComponentModel.DataAnnotations;





public class EmailRequest

{

    [StringLength(254, ErrorMessage = "Email must be between max 254 characters.")]
    public string Email { get; set; }


    [StringLength(2, ErrorMessage = "Email Culture must be max 2 characters.")]
    public string Culture { get; set; }

}

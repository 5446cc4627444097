namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;

    public class RegisterForTheFirstTimeDto
    {
        /// <summary>
        /// Roles is initialised here so that callers can add to it without a null check.
        /// </summary>
        public RegisterForTheFirstTimeDto()
        {
            this.Roles = new List<Guid>();
        }

        /// <summary>
        /// Gets or sets the id of the user.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the user name
        /// </summary>
        [StringLength(100, ErrorMessage = "Username must be between 3 and 100 characters.")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the Full name
        /// </summary>
        [StringLength(2000, ErrorMessage = "Fullname must be max 2000 characters.")]
        public string FullName { get; set; }

        /// <summary>
        /// Gets or sets the user name
        /// </summary>
        [StringLength(2000, ErrorMessage = "Description must be max 2000 characters.")]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the email for the user.
        /// </summary>
        [StringLength(254, ErrorMessage = "Email must be between 5 and 254 characters.")]
        public string Email { get; set; }

        /// <summary>
        /// Gets or sets the password for the user.
        /// </summary>
        [StringLength(10240, ErrorMessage = "Password must be max 10240 characters.")]
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the time zone offset for the user.
        /// </summary>
        public int TimezoneOffset { get; set; }

        /// <summary>
        /// Gets or sets the user's culture.
        /// </summary>
        [StringLength(2, MinimumLength = 2, ErrorMessage = "Culture must be 2 characters.")]
        public string Culture { get; set; }

        /// <summary>
        /// Gets or sets the user's token audience.
        /// </summary>
        [StringLength(2000, ErrorMessage = "Audience must be max 2000 characters.")]
        public string Audience { get; set; }

        /// <summary>
        /// Gets or sets the user's Agent url
        /// </summary>
        [StringLength(2000, ErrorMessage = "AgentUrl must be max 2000 characters.")]
        public string AgentUrl { get; set; }

        /// <summary>
        /// Gets or sets the user's Urls
        /// </summary>
        [StringLength(2000, ErrorMessage = "Urls must be max 2000 characters.")]
        public string Urls { get; set; }

        /// <summary>
        /// Gets or sets the user's phone number
        /// </summary>
        [StringLength(15, ErrorMessage = "PhoneNumber must be between 8 and 15 characters.")]
        public string PhoneNumber { get; set; }

        /// <summary>
        /// Holds role ids as Guids.
        /// </summary>
        public ICollection<Guid> Roles { get; set; }
    }
}

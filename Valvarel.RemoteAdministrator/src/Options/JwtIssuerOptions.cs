namespace Valvarel.RemoteAdministrator.Options
{
    /// <summary>
    /// Settings for issuing JWTs. Time-based claims are computed on each read, not stored.
    /// </summary>
    public class JwtIssuerOptions
    {
        /// <summary>
        /// "Issuer" claim value - used for verifying the client JWT receiver.
        /// </summary>
        public string Issuer { get; set; }

        /// <summary>
        /// "Subject" claim value - this indentifies the auth token creator.
        /// </summary>
        public string Subject { get; set; }

        /// <summary>
        /// "Audience" claim value - used for verifying the client JWT recipient.
        /// </summary>
        public string Audience { get; set; }

        /// <summary>
        /// Unique, dynamically generated token ID - check 'Jti' in RFC 7519, optional.
        /// </summary>
        public Func<Task<string>>? JtiGenerator
        {
            // Each read returns a new delegate, and each call of it yields a fresh GUID string, so
            // no two tokens share a Jti.
            get
            {
                return () => Task.FromResult(Guid.NewGuid().ToString());
            }
        }
        
        /// <summary>
        /// Dynamically generated "Not Before" claim value.
        /// </summary>
        public DateTime NotBefore => DateTime.UtcNow;

        /// <summary>
        /// Dynamically generated "Issued At" claim value.
        /// </summary>
        public DateTime IssuedAt => DateTime.UtcNow;

        /// <summary>
        /// Dynamically generated "Expiration" claim value - calculated from
        /// the 'IssuedAt' value - when set via the ValidFor property.
        /// </summary>
        public DateTime Expiration => IssuedAt.Add(ValidFor);

        /// <summary>
        /// Lifetime of an issued token; Expiration is IssuedAt plus this, 30 minutes unless
        /// configured.
        /// </summary>
        public TimeSpan ValidFor { get; set; } = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Used to make the authentication tokens.
        /// </summary>
        public Microsoft.IdentityModel.Tokens.SigningCredentials? SigningCredentials { get; set; }
    }
}

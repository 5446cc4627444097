using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// An issued access token (the encoded JWT) and how long it is valid.
    /// </summary>
    public class AuthenticationToken
    {
        public AuthenticationToken(string accessToken, TimeSpan expiresIn)
        {
            AccessToken = accessToken;
            ExpiresIn = (int)expiresIn.TotalSeconds;
        }

        public string AccessToken { get; }

        /// <summary>
        /// Seconds.
        /// </summary>
        public int ExpiresIn { get; }
    }
}

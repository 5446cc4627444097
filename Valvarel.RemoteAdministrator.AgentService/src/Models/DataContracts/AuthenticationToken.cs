/*
 * Holds a bearer access token and its lifetime for JSON exchange, with snake_case property names
 * set through Newtonsoft attributes.
 */
namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    using System;
    using Newtonsoft.Json;

    public class AuthenticationToken
    {
        private const string DefaultTokenType = "Bearer";

        public AuthenticationToken()
        {
            // Both constructors set TokenType to Bearer, so it only differs when a caller changes
            // it.
            TokenType = DefaultTokenType;
        }

        public AuthenticationToken(string accessToken, TimeSpan expiresIn)
        {
            TokenType = DefaultTokenType;
            AccessToken = accessToken;
            // Stores whole seconds and drops any fraction: a 90.7-second span gives 90.
            ExpiresIn = (int)expiresIn.TotalSeconds;
        }

        [JsonProperty(PropertyName = "token_type")]
        public string TokenType { get; set; }

        [JsonProperty(PropertyName = "access_token")]
        public string AccessToken { get; set; }

        [JsonProperty(PropertyName = "expires_in")]
        public int ExpiresIn { get; set; }
    }
}

using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// A public-API key as the console lists, creates and edits it. Token is the key itself, shown
    /// in the list so that it can be given to an API client; create and edit never read it.
    /// </summary>
    public class ApiAccessTokenDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public DateTime ExpirationTime { get; set; }
        public string Token { get; set; }
    }
}

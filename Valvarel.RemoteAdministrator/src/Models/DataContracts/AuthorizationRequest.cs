namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// The console's login body: the user name and the password, local or for the LDAP bind.
    /// </summary>
    public class AuthorizationRequest
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}

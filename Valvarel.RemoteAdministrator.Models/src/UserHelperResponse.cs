/*
 * Result object recording whether a user is an admin, whether an action is permitted, and a
 * message, and the constructor sets all three.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class UserHelperResponse
    {
        public UserHelperResponse(bool isAdmin, string message, bool isPermitted)
        {
            IsAdmin = isAdmin;
            Message = message;
            IsPermitted = isPermitted;
        }

        public bool IsAdmin { get; set; }
        public string Message { get; set; }
        public bool IsPermitted { get; set; }
    }
}

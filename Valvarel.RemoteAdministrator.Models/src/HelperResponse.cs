/*
 * Returns a success flag with a message; the only constructor takes both.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class HelperResponse
{
    public HelperResponse(bool result, string message)
    {
        Result = result;
        Message = message;
    }

    public bool Result { get; set; }
    public string Message { get; set; }
}

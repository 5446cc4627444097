namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// The result codes inside the verification answers: the HTTP status each stands for.
    /// </summary>
    public enum ApiResultCode
    {
        HttpReqResult200 = 200,
        ApiBadRequest = 400,
        HttpReqResult401 = 401,
        ApiForbidden = 403,
        ApiNotFound = 404,
        HttpReqResult410 = 410,
        HttpReqResult429 = 429,
        ApiTooManyRequests = 429,
        ApiInternalServerError = 500
    }
}

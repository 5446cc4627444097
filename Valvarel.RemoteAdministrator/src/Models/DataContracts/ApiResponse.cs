namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// The envelope { "data": ... } of the public API's single answers (a result or an error message) and of the
    /// verification and session answers (the sign-in answers carry their encrypted body in it).
    /// </summary>
    public class ApiResponse<T>
    {
        public T Data { get; set; }

        public ApiResponse(T data)
        {
            Data = data;
        }
    }
}

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// The envelope of the public API's single answers (a result or an error message), { "data": ... }.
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

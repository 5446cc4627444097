namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// The envelope of the verification and session answers, { "data": ... }, as the sign-in answers
    /// carry their encrypted body.
    /// </summary>
    public class Response<T>
    {
        public T Data { get; set; }

        public Response(T data)
        {
            Data = data;
        }
    }
}

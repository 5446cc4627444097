/*
 * Pairs a status code with a message, and ToString returns both serialized as a JSON object by
 * Json.NET.
 */
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Models
{
    public class ErrorDetails
    {
        public int StatusCode { get; set; }
        public string Message { get; set; }
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}

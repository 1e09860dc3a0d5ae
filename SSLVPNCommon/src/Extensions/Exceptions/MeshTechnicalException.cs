using System.Net;
using System.Text.Json.Serialization;

namespace SSLVPNCommon.Extensions.Exceptions
{
    /// <summary>
    /// An error of the service with its code and the HTTP status it is answered with. The service
    /// sends it as a JSON body { Error, Message, StatusCode }.
    /// </summary>
    public class MeshTechnicalException : Exception
    {
        public Error Error { get; }

        public HttpStatusCode StatusCode { get; }

        [JsonConstructor]
        public MeshTechnicalException(Error error, string message, HttpStatusCode statusCode) : base(message)
        {
            Error = error;
            StatusCode = statusCode;
        }
    }
}

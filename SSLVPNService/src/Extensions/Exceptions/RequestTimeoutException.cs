using SSLVPNCommon.Extensions.Exceptions;
using System.Net;

namespace SSLVPNService.Extensions.Exceptions
{
    /// <summary>
    /// Exception class for requests that were cancelled or took too long.
    /// </summary>
    public sealed class RequestTimeoutException : MeshTechnicalException
    {
        public RequestTimeoutException(Error error, string message) :
            base(error, message, HttpStatusCode.RequestTimeout)
        {
        }
    }
}

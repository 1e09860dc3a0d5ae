using SSLVPNCommon.Extensions.Exceptions;
using System.Net;

namespace SSLVPNService.Extensions.Exceptions
{
    /// <summary>
    /// Exception class for errors inside the service.
    /// </summary>
    public sealed class InternalException : MeshTechnicalException
    {
        public InternalException(Error error, string message) :
            base(error, message, HttpStatusCode.InternalServerError)
        {
        }
    }
}

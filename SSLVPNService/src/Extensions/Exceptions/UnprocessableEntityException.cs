using SSLVPNCommon.Extensions.Exceptions;
using System.Net;

namespace SSLVPNService.Extensions.Exceptions
{
    /// <summary>
    /// Exception class for requests that cannot be processed as they are, such as an untrusted certificate.
    /// </summary>
    public sealed class UnprocessableEntityException : MeshTechnicalException
    {
        public UnprocessableEntityException(Error error, string message) :
            base(error, message, HttpStatusCode.UnprocessableEntity)
        {
        }
    }
}

using SSLVPNCommon.Extensions.Exceptions;
using System.Net;

namespace SSLVPNService.Extensions.Exceptions
{
    /// <summary>
    /// Exception class for requests that conflict with what is stored.
    /// </summary>
    public sealed class ConflictException : MeshTechnicalException
    {
        public ConflictException(Error error, string message) :
            base(error, message, HttpStatusCode.Conflict)
        {
        }
    }
}

using SSLVPNCommon.Extensions.Exceptions;
using System.Net;

namespace SSLVPNService.Extensions.Exceptions
{
    /// <summary>
    /// Exception class for refused access, such as a wrong password.
    /// </summary>
    public sealed class ForbiddenException : MeshTechnicalException
    {
        public ForbiddenException(Error error, string message) :
            base(error, message, HttpStatusCode.Forbidden)
        {
        }
    }
}

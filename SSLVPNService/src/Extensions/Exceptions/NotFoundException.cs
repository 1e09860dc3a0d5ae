/*
 * Signals a missing resource; ResultExtensions answers it with status 404 and a body carrying its
 * Error and message.
 */
using SSLVPNCommon.Extensions.Exceptions;
using System.Net;

namespace SSLVPNService.Extensions.Exceptions
{
    /// <summary>
    /// Exception class for missing resources.
    /// </summary>
    public sealed class NotFoundException : MeshTechnicalException
    {
        public NotFoundException(Error error, string message) :
            base(error, message, HttpStatusCode.NotFound)
        {
        }
    }
}

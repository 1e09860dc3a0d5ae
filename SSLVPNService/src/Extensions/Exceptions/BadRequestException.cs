using SSLVPNCommon.Extensions.Exceptions;
using System.Net;

namespace SSLVPNService.Extensions.Exceptions
{
    /// <summary>
    /// Exception class for bad client calls.
    /// </summary>
    public sealed class BadRequestException : MeshTechnicalException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BadRequestException"/> class.
        /// </summary>
        /// <param name="error">The error.</param>
        /// <param name="message">The message.</param>
        public BadRequestException(Error error, string message) :
            base(error, message, HttpStatusCode.BadRequest)
        {
        }
    }
}

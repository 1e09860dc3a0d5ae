/*
 * Exception that the JSON client wrapper throws when a response status is not a success; it can
 * also wrap an inner exception.
 */
using System;

namespace SharedWebTransport
{
    public sealed class HttpClientException :  Exception
    {
        public HttpClientException(string message) : base(message)
        {
            
        }

        public HttpClientException(string message, Exception innerException) : base(message, innerException)
        {

        }

    }
}

/*
 * Contract of the verb-based API client. Get, Delete<TOut> and Put return the deserialised
 * response body; Post sends a serialised body; the non-generic Delete returns nothing. Put takes
 * no request body. Disposing releases the implementation's transport.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SharedWebTransport
{
    public interface IApiClient : IDisposable
    {
        public Task<T> Get<T>(string url, CancellationToken? cancellationToken = default);

        public Task Post<TIn>(string url, TIn parameter, CancellationToken? cancellationToken = default) where TIn : class;

        public Task Delete(string url, CancellationToken? cancellationToken = default);
        public Task<TOut> Delete<TOut>(string url, CancellationToken? cancellationToken = default);
        public Task<TOut> Put<TOut>(string url, CancellationToken? cancellationToken = default);
    }
}

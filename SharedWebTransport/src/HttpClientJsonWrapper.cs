/*
 * Turns an HttpClient into the JSON API client. Each verb method sends one request and throws
 * HttpClientException with the status code on a non-success response. Otherwise, where a result is
 * expected, it deserialises the body through one shared helper. A null cancellation token falls
 * back to CancellationToken.None. The wrapper sets the client's Accept header to JSON and disposes
 * the client when it is itself disposed.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SharedTools;

namespace SharedWebTransport
{
    public sealed class HttpClientJsonWrapper : DisposableBase, IApiClient
    {
        private readonly HttpClient _client;
        private const string JsonMimeType = "application/json";

        public HttpClientJsonWrapper(HttpClient client)
        {
            _client = client;
            // Clearing Accept first leaves JSON as the only accepted media type on every request
            // from this client.
            _client.DefaultRequestHeaders.Accept.Clear();
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMimeType));
        }

        protected override void DisposeManagedResources()
        {
            // The wrapped client is disposed here, so the caller must not keep using it after this
            // wrapper is disposed.
            _client.Dispose();
        }

        public async Task Delete(string url, CancellationToken? cancellationToken = default)
        {
            using var response = await _client.DeleteAsync(url, cancellationToken ?? CancellationToken.None).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpClientException($"Response does not indicate success error code: {response.StatusCode}");
            }
        }

        public async Task<TOut> Delete<TOut>(string url, CancellationToken? cancellationToken = default)
        {
            using var response = await _client.DeleteAsync(url, cancellationToken ?? CancellationToken.None).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                // The body is read before the using declaration disposes the response, so this
                // await must finish inside the method.
                return await ReadModelFromResponseStream<TOut>(response, cancellationToken).ConfigureAwait(false);
            }
            throw new HttpClientException($"Response does not indicate success error code: {response.StatusCode}");
        }

        public async Task<TOut> Put<TOut>(string url, CancellationToken? cancellationToken = default)
        {
            // The PUT carries no body; only the response is deserialised.
            using var response = await _client.PutAsync(url, content: null, cancellationToken ?? CancellationToken.None).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await ReadModelFromResponseStream<TOut>(response, cancellationToken).ConfigureAwait(false);
            }
            throw new HttpClientException($"Response does not indicate success error code: {response.StatusCode}");
        }


        public async Task<T> Get<T>(string url, CancellationToken? cancellationToken = default)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed during
            // deserialisation instead of being buffered first.
            using var response = await _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken ?? CancellationToken.None).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await ReadModelFromResponseStream<T>(response, cancellationToken).ConfigureAwait(false);
            }
            throw new HttpClientException($"Response does not indicate success error code: {response.StatusCode}");
        }

        public async Task Post<TIn>(string url, TIn parameter, CancellationToken? cancellationToken = default) where TIn : class
        {
            // The body is serialised with the default JsonSerializer options and sent as UTF-8
            // JSON.
            using var content = new StringContent(JsonSerializer.Serialize(parameter), Encoding.UTF8, JsonMimeType);
            using var response = await _client.PostAsync(url, content, cancellationToken ?? CancellationToken.None).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpClientException($"Response does not indicate success error code: {response.StatusCode}");
            }
        }

        private static Task<T> ReadModelFromResponseStream<T>(HttpResponseMessage response, CancellationToken? cancellationToken)
        {
            // ReadFromJsonAsync deserialises with the web defaults (camelCase, case-insensitive),
            // which differ from the defaults used by Post's serialiser.
            return response.Content.ReadFromJsonAsync<T>(cancellationToken ?? CancellationToken.None);
        }
    }
}

/*
 * Declares the HTTP calls the API services make. Each call takes a route relative to the service
 * and returns the raw HttpResponseMessage, which the caller must check and dispose. The generic
 * overloads send a class-typed body, including a DELETE variant that carries one. The delegate
 * reports a change in the VPN service's availability along with an Exception argument.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SSLVPNCommon.ApiServices.HttpClientHelper
{
    public delegate void VpnServiceAvailableChangedEventHandler(bool isAvailable, Exception exception);

    public interface IHttpClientHelper
    {
        Task<HttpResponseMessage> Get(string subUrl, CancellationToken token = default);
        Task<HttpResponseMessage> Post<T>(string subUrl, T content, CancellationToken token = default) where T : class;
        Task<HttpResponseMessage> PostWithoutContent(string subUrl, CancellationToken token = default);
        Task<HttpResponseMessage> Put<T>(string subUrl, T content, CancellationToken token = default) where T : class;
        Task<HttpResponseMessage> Delete(string subUrl, CancellationToken token = default);
        Task<HttpResponseMessage> DeleteWithContent<T>(string subUrl, T content, CancellationToken token = default) where T : class;
    }
}

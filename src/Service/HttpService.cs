/*
 * Caches one HttpClient per base Uri so requests to the same address reuse a client and its
 * connections. GetClient builds a client the first time a Uri is asked for, with the given proxy
 * and timeout. SetClient drops the cached client so that new settings take effect.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Selveza.Service
{
    internal class HttpService
    {
        static ConcurrentDictionary<Uri, HttpClient> Clients = new ConcurrentDictionary<Uri, HttpClient>();

        public static HttpClient GetClient(Uri uri, bool proxy, int timeout)
        {
            // Proxy and timeout apply only when the client is created; a later call with different
            // values gets the cached client unchanged.
            if (!Clients.TryGetValue(uri, out HttpClient httpClient))
            {
                var handler = new HttpClientHandler
                {
                    ClientCertificateOptions = ClientCertificateOption.Automatic,
                    UseProxy = proxy,
                    AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip,
                };

                httpClient = new HttpClient(handler);
                httpClient.BaseAddress = uri;
                httpClient.Timeout = TimeSpan.FromSeconds(timeout);
                httpClient.DefaultRequestHeaders.Connection.Add("Keep-Alive");
                httpClient.DefaultRequestHeaders.Add("User-Agent", "Selveza Client");

                Clients.TryAdd(uri, httpClient);
            }

            // Clients are shared, so a Range header left by an earlier caller is cleared before
            // the client is handed out.
            httpClient.DefaultRequestHeaders.Range = null;
            return httpClient;
        }

        public static HttpClient SetClient(Uri uri, bool proxy, int timeout)
        {
            Clients.TryRemove(uri, out _);
            return GetClient(uri, proxy, timeout);
        }
    }
}

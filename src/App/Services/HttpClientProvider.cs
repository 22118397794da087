/*
 * Static accessors that hand out HttpClient instances held by HttpCache; GetShared makes the same
 * HttpCache.ApiClient() call as GetPrimaryClient, so both return whatever that call yields.
 */
using System.Net.Http;
using tabletka.Services;

namespace App.Services
{
    public static class HttpClientProvider
    {
        /// <summary>
        /// Primary maps to HttpCache.ApiClient, secondary to HttpCache.PingClient.
        /// </summary>
        public static HttpClient GetPrimaryClient()
        {
            return HttpCache.ApiClient();
        }

        public static HttpClient GetSecondaryClient()
        {
            return HttpCache.PingClient;
        }

        public static HttpClient GetShared()
        {
            return HttpCache.ApiClient();
        }
    }
}

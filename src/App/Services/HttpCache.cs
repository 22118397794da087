using System;
using System.Net.Http;

namespace App.Services
{
    /// <summary>
    /// One set of shared HttpClient instances, one per timeout class, created on first use and
    /// kept for the life of the process.
    /// </summary>
    public static class HttpCache
    {
        private static readonly Lazy<HttpClient> _api = new(() => Create(TimeSpan.FromSeconds(30)));
        private static readonly Lazy<HttpClient> _ping = new(() => Create(TimeSpan.FromSeconds(5)));
        private static readonly Lazy<HttpClient> _fast = new(() => Create(TimeSpan.FromSeconds(10)));
        private static readonly Lazy<HttpClient> _slow = new(() => Create(TimeSpan.FromSeconds(60)));
        private static readonly Lazy<HttpClient> _long = new(() => Create(System.Threading.Timeout.InfiniteTimeSpan));

        /// <summary>General API requests (JSON endpoints, relay pairing, news feeds).</summary>
        public static HttpClient ApiClient() => _api.Value;

        /// <summary>Short probes where a slow answer counts as no answer.</summary>
        public static HttpClient PingClient => _ping.Value;

        public static HttpClient FastClient() => _fast.Value;

        public static HttpClient SlowClient() => _slow.Value;

        /// <summary>Large downloads read as a stream; the caller's token bounds them.</summary>
        public static HttpClient LongClient() => _long.Value;

        private static HttpClient Create(TimeSpan timeout)
        {
            return new HttpClient(new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                AutomaticDecompression = System.Net.DecompressionMethods.All,
            })
            {
                Timeout = timeout,
            };
        }
    }
}

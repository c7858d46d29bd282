using System.Net.Http;
using System.Net.Http.Headers;

namespace Flex.Services
{
    /// <summary>
    /// A sync-server client together with the base URL it is configured for,
    /// so a request can be built against the base URL it was created with
    /// rather than whatever <see cref="SyncEndpoint.BaseUrl"/> holds later.
    /// </summary>
    public sealed class SyncApiClientHandle : IDisposable
    {
        public SyncApiClientHandle(HttpClient client, string baseUrl)
        {
            Client = client;
            BaseUrl = baseUrl;
        }

        public HttpClient Client { get; }

        public string BaseUrl { get; }

        /// <summary>
        /// Disposing the handle disposes the client, so the caller owns the handle and should
        /// dispose it once the request is done.
        /// </summary>
        public void Dispose() => Client.Dispose();
    }

    /// <summary>
    /// Central factory for sync-server <see cref="HttpClient"/> instances.
    /// It owns the CreateClient / registration / Bearer-token / timeout / base-URL
    /// sequence so each call site shrinks to its actual request.
    /// </summary>
    public sealed class SyncApiClientAccessor : ISyncApiClientAccessor
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IDeviceRegistrationService _deviceRegistrationService;

        public SyncApiClientAccessor(
            IHttpClientFactory httpClientFactory,
            IDeviceRegistrationService deviceRegistrationService)
        {
            _httpClientFactory = httpClientFactory;
            _deviceRegistrationService = deviceRegistrationService;
        }

        /// <summary>
        /// Returns a configured client for <see cref="SyncEndpoint.BaseUrl"/>, or
        /// null when the device is unregistered or no sync endpoint is configured.
        /// <paramref name="timeout"/> is applied only when supplied; the factory's
        /// default timeout otherwise holds.
        /// </summary>
        public SyncApiClientHandle TryCreate(TimeSpan? timeout = null)
        {
            var registration = _deviceRegistrationService.GetRegistrationInfo();
            // A missing registration or token returns null before the base URL is read; callers
            // treat null as "cannot sync now".
            if (registration == null || string.IsNullOrEmpty(registration.ApiToken))
                return null;

            var baseUrl = SyncEndpoint.BaseUrl;
            if (string.IsNullOrEmpty(baseUrl))
                return null;

            // Each CreateClient call returns a new HttpClient, so the bearer header and timeout
            // set below apply only to this handle.
            var client = _httpClientFactory.CreateClient("SyncApi");
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", registration.ApiToken);
            if (timeout.HasValue)
                client.Timeout = timeout.Value;

            // Trailing slashes are trimmed so callers can append "/api/..." without producing a
            // double slash. The handle keeps this value even if a later SyncEndpoint.Apply changes
            // the effective server.
            return new SyncApiClientHandle(client, baseUrl.TrimEnd('/'));
        }
    }
}

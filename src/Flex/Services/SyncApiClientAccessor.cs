using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    /// <summary>
    /// A per-request HTTP client plus the base URL it should be called against.
    /// <para>
    /// Holds the *authenticated* client every sync HTTP caller needs. Dispose the handle — it owns a
    /// factory-created client.
    /// </para>
    /// </summary>
    public sealed class SyncApiClientHandle : IDisposable
    {
        public SyncApiClientHandle(HttpClient client, string baseUrl)
        {
            Client = client;
            BaseUrl = baseUrl;
        }

        public HttpClient Client { get; }

        /// <summary>The sync server base URL, without a trailing slash.</summary>
        public string BaseUrl { get; }

        public void Dispose() => Client.Dispose();
    }

    /// <summary>
    /// Creates sync HTTP clients that always carry the device's bearer token, using the factory's
    /// "SyncApi" client.
    /// <para>
    /// Resolves the TARGET SERVER at call time rather than holding one base URL, so a move of
    /// <see cref="SyncEndpoint"/> is seen by every later request.
    /// </para>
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
        /// Returns an authenticated handle, or <c>null</c> when the device is not registered or the
        /// sync server is not configured. An anonymous client is never returned.
        /// </summary>
        public SyncApiClientHandle TryCreate(TimeSpan? timeout = null)
        {
            var info = _deviceRegistrationService.GetRegistrationInfo();
            if (info == null || string.IsNullOrEmpty(info.ApiToken)) return null;

            // The server is read on every call, so a move made through SyncEndpoint.Apply reaches
            // every handle created afterwards. A handle that already exists keeps the URL it was
            // built with.
            var baseUrl = SyncEndpoint.BaseUrl;
            if (string.IsNullOrEmpty(baseUrl)) return null;

            var client = _httpClientFactory.CreateClient("SyncApi");
            // The token is set on this client instance only. Other clients from the "SyncApi"
            // configuration do not carry it.
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", info.ApiToken);
            // With no timeout given, the timeout from the "SyncApi" client configuration stays in
            // effect.
            if (timeout.HasValue) client.Timeout = timeout.Value;

            return new SyncApiClientHandle(client, baseUrl.TrimEnd('/'));
        }
    }

}

using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    /// <summary>
    /// Finds which server an email address lives on, so a user is synced against the right
    /// server without typing anything.
    /// <para>
    /// Asks the built-in default host and, if one is assigned, the current override host. A host
    /// that has no pointer endpoint (404) is taken as the sync server itself; otherwise the served
    /// <c>serverUrl</c> (or the asked host) is applied to <see cref="SyncEndpoint"/>.
    /// </para>
    /// </summary>
    public class SyncServerResolver : ISyncServerResolver
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<SyncServerResolver> _logger;

        public SyncServerResolver(IHttpClientFactory httpClientFactory, ILogger<SyncServerResolver> logger)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        public async Task<string> ResolveForEmailAsync(string email, CancellationToken cancellationToken = default)
        {
            // A blank email triggers no lookup; the current server is returned.
            if (string.IsNullOrWhiteSpace(email)) return SyncEndpoint.BaseUrl;

            // The default host is asked first. Any success or 404 from it ends the search, so the
            // override host is asked only after a failure.
            var directories = new List<string> { SyncEndpoint.DefaultBaseUrl };
            if (SyncEndpoint.OverrideBaseUrl != null) directories.Add(SyncEndpoint.OverrideBaseUrl);

            foreach (var directory in directories)
            {
                try
                {
                    // This is the unnamed client, so the lookup carries no token and no "SyncApi"
                    // settings. The 6-second limit applies to each host.
                    var client = _httpClientFactory.CreateClient();
                    client.Timeout = TimeSpan.FromSeconds(6);
                    using var response = await client.GetAsync(
                        directory + "/api/sync/server-for?email=" + Uri.EscapeDataString(email.Trim()), cancellationToken);

                    // A 404 returns even when Apply refuses the host, for example a retired host
                    // or an http downgrade. The current server then stands.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        if (SyncEndpoint.Apply(directory))
                            _logger.LogInformation("Sync server set to {Url} (legacy server, no pointer endpoint)", directory);
                        return SyncEndpoint.BaseUrl;
                    }
                    // Any other failure status moves on to the next host.
                    if (!response.IsSuccessStatusCode) continue;

                    using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
                    string serverUrl = null;
                    if (doc.RootElement.TryGetProperty("serverUrl", out var url) && url.ValueKind == JsonValueKind.String)
                        serverUrl = url.GetString();

                    // When serverUrl is missing or not a string, the host that was asked is
                    // applied.
                    if (SyncEndpoint.Apply(serverUrl ?? directory))
                        _logger.LogInformation("Sync server for this device is now {Url}", SyncEndpoint.BaseUrl);
                    return SyncEndpoint.BaseUrl;
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException)
                {
                    _logger.LogDebug(ex, "Sync server lookup against {Directory} failed", directory);
                }
            }

            // When every host fails, the server is left unchanged.
            return SyncEndpoint.BaseUrl;
        }
    }
}

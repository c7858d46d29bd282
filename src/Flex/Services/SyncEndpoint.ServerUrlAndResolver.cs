namespace Flex.Services;

using System.Text.Json;
using Microsoft.Extensions.Logging;

/// <summary>
/// Holds the active sync-server base URL for this process, with a runtime override that a
/// device persists across restarts. The built-in default comes from configuration
/// (<c>Sync:ApiBaseUrl</c>); an override — supplied by the directory lookup
/// (<see cref="ISyncServerResolver"/>) or an operator edit to <c>sync_server.json</c> —
/// wins over it.
///
/// Stored in a tiny <c>sync_server.json</c> in the content root. The JSON key is
/// <c>serverUrl</c>.
///
/// Why a static (not a setting row in the per-organization LocalSetting table): the sync
/// server is a property of the device/installation, not of an organization. A single
/// device syncs against one server no matter how many organizations it hosts.
/// </summary>
public static class SyncEndpoint
{
    public const string FileName = "sync_server.json";

    // Built-in default, replaced by Sync:ApiBaseUrl when that is configured.
    private static string _defaultBaseUrl = "https://sync.example";

    // Hosts no device may be pointed at: a persisted override naming one is dropped, and a
    // configured Sync:ApiBaseUrl naming one is ignored in favour of the built-in default.
    // This guard is load-time only — a runtime Apply is not filtered.
    private static readonly string[] RetiredHosts = ["api.retired-one.example", "retired-two.example"];

    /// <summary>
    /// This is a substring match, so any URL containing a listed host (for example, a subdomain)
    /// counts as retired.
    /// </summary>
    private static bool IsRetiredHost(string? url)
        => url != null && RetiredHosts.Any(h => url.Contains(h, StringComparison.OrdinalIgnoreCase));
    private static string? _overrideBaseUrl;
    private static string? _filePath;
    private static string? _lastSyncedServer;
    private static bool _fullRepushRequired;
    private static readonly object Gate = new();

    /// <summary>The built-in default (Sync:ApiBaseUrl, else the built-in endpoint).</summary>
    public static string DefaultBaseUrl => _defaultBaseUrl;

    /// <summary>The persisted server override, or null when none is active.</summary>
    public static string? OverrideBaseUrl { get { lock (Gate) return _overrideBaseUrl; } }

    /// <summary>The effective sync base URL: the override when one is active, else the default.</summary>
    public static string BaseUrl
    {
        get { lock (Gate) return _overrideBaseUrl ?? _defaultBaseUrl; }
    }

    /// <summary>
    /// Read the one-time boot setting (<c>Sync:ApiBaseUrl</c>) and load any persisted
    /// server override. Called once at startup after configuration is built.
    /// </summary>
    public static void Initialize(Microsoft.Extensions.Configuration.IConfiguration configuration, string contentRootPath)
    {
        var configured = configuration["Sync:ApiBaseUrl"];
        if (!string.IsNullOrWhiteSpace(configured) && !IsRetiredHost(configured))
            _defaultBaseUrl = configured!.TrimEnd('/');

        _filePath = Path.Combine(contentRootPath, FileName);
        try
        {
            if (File.Exists(_filePath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(_filePath));
                var root = doc.RootElement;
                lock (Gate)
                {
                    if (root.TryGetProperty("serverUrl", out var url)
                        && url.ValueKind == JsonValueKind.String
                        && !IsRetiredHost(url.GetString()))
                        _overrideBaseUrl = Normalize(url.GetString());
                    if (root.TryGetProperty("lastSyncedServer", out var synced)
                        && synced.ValueKind == JsonValueKind.String)
                        _lastSyncedServer = Normalize(synced.GetString());
                    if (root.TryGetProperty("fullRepushRequired", out var repush)
                        && repush.ValueKind == JsonValueKind.True)
                        _fullRepushRequired = true;
                }
            }
        }
        catch
        {
            // A missing or unreadable override file just means "use the default" —
            // startup must not fail over a cache/override file.
        }
    }

    /// <summary>
    /// Runtime switch: store a supplied base URL as the persisted override.
    /// Pass null to clear the override and revert to the default. A trimmed value equal
    /// to the default is treated as "no override" so the default still resolves. Returns
    /// true when the effective URL actually changed.
    /// </summary>
    public static bool Apply(string? serverUrl)
    {
        var normalized = Normalize(serverUrl);
        // A value equal to the default is no override.
        if (normalized != null
            && string.Equals(normalized, _defaultBaseUrl, StringComparison.OrdinalIgnoreCase))
            normalized = null;

        bool changed;
        lock (Gate)
        {
            var previous = _overrideBaseUrl ?? _defaultBaseUrl;
            _overrideBaseUrl = normalized;
            var next = _overrideBaseUrl ?? _defaultBaseUrl;
            changed = !string.Equals(previous, next, StringComparison.OrdinalIgnoreCase);

            // A changed destination (including a switch back to a previously-synced server)
            // must reset the watermarks on the new target so the first sync there backfills
            // everything. Arm whenever the effective URL changed and it differs from the last
            // server actually synced.
            if (changed && _lastSyncedServer != null
                && !string.Equals(next, _lastSyncedServer, StringComparison.OrdinalIgnoreCase))
            {
                _fullRepushRequired = true;
            }
        }
        // Persist runs outside the lock and takes its own snapshot under Gate.
        Persist();
        return changed;
    }

    /// <summary>
    /// Record that a sync just completed cleanly against the current effective server, so a
    /// later destination change can be detected by comparison. Call only from a sync loop that
    /// did not early-return with an error, right before reporting full success.
    /// </summary>
    public static void RecordSuccessfulSync()
    {
        lock (Gate)
        {
            // This records the effective URL, whether it is the override or the default.
            _lastSyncedServer = _overrideBaseUrl ?? _defaultBaseUrl;
        }
        Persist();
    }

    /// <summary>
    /// Returns true once (then clears) if the execution server changed since the last clean sync,
    /// so the next sync should reset watermarks and re-push everything to the new server's empty
    /// tables.
    /// </summary>
    public static bool ConsumeFullRepushFlag()
    {
        bool was;
        lock (Gate)
        {
            // Reading and clearing under one lock means only one caller ever sees true for each
            // arming.
            was = _fullRepushRequired;
            _fullRepushRequired = false;
        }
        // The file is rewritten only when the flag was set, so the cleared state survives a
        // restart.
        if (was) Persist();
        return was;
    }

    /// <summary>
    /// Normalize a supplied URL: trim whitespace and trailing slashes, and reject anything
    /// that is not an absolute http/https URI. Returns null to mean "no usable value".
    /// </summary>
    private static string? Normalize(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        url = url.Trim().TrimEnd('/');
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return null;
        return url;
    }

    private static void Persist()
    {
        // Before Initialize sets the path, changes stay in memory only.
        if (_filePath == null) return;
        try
        {
            string? current;
            string? synced;
            bool repush;
            lock (Gate) { current = _overrideBaseUrl; synced = _lastSyncedServer; repush = _fullRepushRequired; }
            // When there is no override, no synced server and no pending repush, the file is
            // deleted, so its absence means defaults.
            if (current == null && synced == null && !repush)
            {
                if (File.Exists(_filePath)) File.Delete(_filePath);
            }
            else
            {
                var json = JsonSerializer.Serialize(new
                {
                    serverUrl = current,
                    lastSyncedServer = synced,
                    fullRepushRequired = repush,
                    updatedAt = DateTime.UtcNow
                });
                File.WriteAllText(_filePath, json);
            }
        }
        catch
        {
            // Best-effort persistence; a failure only loses the override/state across restart.
        }
    }
}

/// <summary>
/// Resolves this device's sync server by looking the signed-in operator's email up in the
/// central login directory. See <see cref="ISyncServerResolver"/> for the rationale and fallback
/// chain.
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
        // A blank email returns the current URL without a lookup and leaves the override
        // unchanged.
        if (string.IsNullOrWhiteSpace(email))
            return SyncEndpoint.BaseUrl;

        // Ask the default directory first, then the current override, each with a short
        // timeout, so an unreachable host falls through to the next one.
        var directories = new List<string> { SyncEndpoint.DefaultBaseUrl };
        // The default is always asked first; the override is tried only when one is active.
        if (SyncEndpoint.OverrideBaseUrl != null)
            directories.Add(SyncEndpoint.OverrideBaseUrl);

        foreach (var baseUrl in directories)
        {
            try
            {
                // This is an unnamed client, not the "SyncApi" one, so no bearer token is sent.
                var client = _httpClientFactory.CreateClient();
                client.Timeout = TimeSpan.FromSeconds(6);

                using var response = await client.GetAsync(
                    $"{baseUrl}/api/sync/server-for?email={Uri.EscapeDataString(email.Trim())}",
                    cancellationToken);

                // A directory equal to the default clears any override here, because Apply treats
                // the default as "no override".
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // The directory is reachable but predates the lookup endpoint — use it as
                    // the sync server itself.
                    if (SyncEndpoint.Apply(baseUrl))
                        _logger.LogInformation("Sync server set to {Url} (legacy server, no pointer endpoint)", baseUrl);
                    return SyncEndpoint.BaseUrl;
                }

                if (!response.IsSuccessStatusCode)
                    continue; // this directory answered badly — try the next one

                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
                string? resolved = null;
                if (doc.RootElement.TryGetProperty("serverUrl", out var server) && server.ValueKind == JsonValueKind.String)
                    resolved = server.GetString();

                // If serverUrl is missing, the directory itself becomes the server. A serverUrl
                // that fails Normalize clears the override, so the default applies.
                if (SyncEndpoint.Apply(resolved ?? baseUrl))
                    _logger.LogInformation("Sync server for this device is now {Url}", SyncEndpoint.BaseUrl);
                return SyncEndpoint.BaseUrl;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                _logger.LogDebug(ex, "Sync server lookup against {Directory} failed", baseUrl);
            }
        }

        return SyncEndpoint.BaseUrl;
    }
}

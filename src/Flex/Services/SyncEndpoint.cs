using System.Text.Json;

namespace Flex.Services
{
    /// <summary>
    /// This is process-wide static state. Gate guards the override, the last synced server and the
    /// re-push flag. _defaultBaseUrl is written only in Initialize.
    /// </summary>
    public static class SyncEndpoint
    {
        public const string FileName = "sync_server.json";

        private static readonly object Gate = new object();
        private static string _defaultBaseUrl = "https://sync.fieldsync.example";
        private static string _overrideBaseUrl;
        private static string _lastSyncedServer;
        private static bool _fullRepushRequired;
        private static string _filePath;

        /// <summary>
        /// Server hosts that must never be adopted as a sync target, neither from configuration
        /// nor from a saved <c>sync_server.json</c>.
        /// </summary>
        private static readonly string[] RetiredHosts = { "api.retired-sync.example", "legacy-sync.example" };

        /// <summary>
        /// This is a substring match, so a retired host anywhere in the URL, including its path or
        /// query, rejects it.
        /// </summary>
        private static bool IsRetiredHost(string url) =>
            url != null && RetiredHosts.Any(h => url.Contains(h, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Only an https default blocks http. With an http default, http overrides are accepted.
        /// </summary>
        private static bool IsSchemeDowngrade(string url) =>
            url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && _defaultBaseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        /// <summary>The built-in sync endpoint — changes only with an app release.</summary>
        public static string DefaultBaseUrl => _defaultBaseUrl;

        /// <summary>
        /// The host this install was ASSIGNED by the server pointer, if any. Null when the install
        /// uses the built-in default.
        /// </summary>
        public static string OverrideBaseUrl { get { lock (Gate) return _overrideBaseUrl; } }

        /// <summary>
        /// The host sync is pointed at right now. A pointer response can MOVE this mid-session,
        /// so it is resolved per request — never after it was captured into a client.
        /// </summary>
        public static string BaseUrl { get { lock (Gate) return _overrideBaseUrl ?? _defaultBaseUrl; } }

        /// <summary>
        /// Call once at startup. Reads <c>Sync:ApiBaseUrl</c> and restores any saved
        /// server override from <see cref="FileName"/> in <paramref name="contentRootPath"/>.
        /// </summary>
        public static void Initialize(Microsoft.Extensions.Configuration.IConfiguration configuration, string contentRootPath)
        {
            var configured = configuration["Sync:ApiBaseUrl"];
            // A configured RETIRED host yields to the built-in endpoint.
            if (!string.IsNullOrWhiteSpace(configured) && !IsRetiredHost(configured)) _defaultBaseUrl = configured.TrimEnd('/');

            // The path is set before parsing, so a later Persist overwrites an unreadable file.
            _filePath = Path.Combine(contentRootPath, FileName);
            try
            {
                if (File.Exists(_filePath))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(_filePath));
                    var root = doc.RootElement;
                    lock (Gate)
                    {
                        // A RETIRED host in this file is stale state — discard it.
                        if (root.TryGetProperty("serverUrl", out var url) && url.ValueKind == JsonValueKind.String
                            && !IsRetiredHost(url.GetString()))
                        {
                            // A URL that fails to normalise leaves the override null, and the
                            // default is used.
                            _overrideBaseUrl = Normalize(url.GetString());
                        }
                        if (root.TryGetProperty("lastSyncedServer", out var last) && last.ValueKind == JsonValueKind.String)
                            _lastSyncedServer = Normalize(last.GetString());
                        // Only a JSON true sets the flag. A false or missing value leaves it
                        // unchanged.
                        if (root.TryGetProperty("fullRepushRequired", out var repush) && repush.ValueKind == JsonValueKind.True)
                            _fullRepushRequired = true;
                    }
                }
            }
            catch { /* fall back to the configured default */ }
        }

        /// <summary>
        /// Replace the active override. Null/empty reverts to <see cref="DefaultBaseUrl"/>.
        /// Returns true when the effective server actually changed — callers should
        /// reset their client caches in that case.
        /// </summary>
        public static bool Apply(string serverUrl)
        {
            // A RETIRED host is never adopted, and an https default is never traded for plain http.
            if (IsRetiredHost(serverUrl)) return false;
            // Null, blank or non-http(s) input normalises to null, which reverts to the default.
            var normalized = Normalize(serverUrl);
            if (normalized != null && IsSchemeDowngrade(normalized)) return false;
            // When the server returns its own default, store nothing (echo-revert respected).
            if (normalized != null && string.Equals(normalized, _defaultBaseUrl, StringComparison.OrdinalIgnoreCase))
                normalized = null;

            bool changed;
            lock (Gate)
            {
                var previous = _overrideBaseUrl ?? _defaultBaseUrl;
                _overrideBaseUrl = normalized;
                var effective = normalized ?? _defaultBaseUrl;
                changed = !string.Equals(previous, effective, StringComparison.OrdinalIgnoreCase);
                // A move away from the last server that was synced with requires a full re-push.
                if (changed && _lastSyncedServer != null
                    && !string.Equals(effective, _lastSyncedServer, StringComparison.OrdinalIgnoreCase))
                {
                    _fullRepushRequired = true;
                }
            }
            Persist();
            return changed;
        }

        /// <summary>Called after a successful sync; records the server it ran against.</summary>
        public static void RecordSuccessfulSync()
        {
            lock (Gate) _lastSyncedServer = _overrideBaseUrl ?? _defaultBaseUrl;
            Persist();
        }

        /// <summary>Returns and clears the pending full re-push request.</summary>
        public static bool ConsumeFullRepushFlag()
        {
            bool due;
            // Reading and clearing happen in one locked step, so concurrent callers cannot both
            // receive true.
            lock (Gate) { due = _fullRepushRequired; _fullRepushRequired = false; }
            if (due) Persist();
            return due;
        }

        private static string Normalize(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            url = url.Trim().TrimEnd('/');
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || (uri.Scheme != "https" && uri.Scheme != "http"))
                return null;
            return url;
        }

        private static void Persist()
        {
            // Before Initialize runs, changes stay in memory only.
            if (_filePath == null) return;
            try
            {
                string url, lastSynced;
                bool repush;
                lock (Gate) { url = _overrideBaseUrl; lastSynced = _lastSyncedServer; repush = _fullRepushRequired; }
                // When everything is at its default, the file is deleted rather than written.
                if (url == null && lastSynced == null && !repush)
                {
                    if (File.Exists(_filePath)) File.Delete(_filePath);
                    return;
                }
                File.WriteAllText(
                    _filePath,
                    JsonSerializer.Serialize(new { serverUrl = url, lastSyncedServer = lastSynced, fullRepushRequired = repush, updatedUtc = DateTime.UtcNow }));
            }
            catch { /* non-fatal — route then lives for the session */ }
        }
    }
}

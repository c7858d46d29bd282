using System.Net.Http.Json;

namespace Flex.Services;

/// <summary>
/// Server-to-server client for the Flex API's admin endpoints.
///
/// Invisible to every client — MAUI and any future client keep the same five routes,
/// the same API key handshake, the same JWT, and the same error envelope. The
/// `.result-error` box still appears because every caller renders `Message`,
/// whichever side produced it. The daily 8.30 sweep over the full org list is where
/// the per-invocation cost of the old shapes adds up.
///
/// Two deliberate limits:
/// - `connectionId` is **not** in scope, because direct DB connections are a separate
///   seam and already bypass the API today.
/// - `rotate-all-keys` asks for the **body** of the response (the keys issued) in the next
///   two calls — `SendAsync` returns it when the body is JSON, for exactly this.
/// </summary>
public interface IOrgAdminApiClient
{
    /// <summary>
    /// Send one admin call as `adminEmail` and return its result.
    ///
    /// `body` is any object the server can serialize; `UpdateDatabase` passes `null`,
    /// which serializes to JSON `null` and matches the route's optional
    /// `UpdateDatabaseRequest?` exactly.
    /// </summary>
    Task<OrgAdminApiResponse> SendAsync(HttpMethod method, string path, string adminEmail, object? body = null, CancellationToken ct = default);
}

namespace Flex.Services;

// Self-hosted export download links. Each export packages its artifacts into one zip,
// stores it here under an unguessable token, and the recipient gets a link.
public interface IExportDownloadLinkService
{
    // Persists a packaged export zip under a fresh token; returns the token and
    // its UTC expiry.
    Task<(string Token, DateTime ExpiresUtc)> StoreAsync(
        int organizationId, Stream zip, string fileName, DateTime nowUtc,
        CancellationToken ct = default);

    // Link resolution for the public download action. Unknown tokens and expired
    // links resolve to null.
    Task<ExportDownloadFile?> ResolveAsync(string token, DateTime nowUtc, CancellationToken ct = default);

    // Removes expired link files; returns the count.
    Task<int> PruneExpiredAsync(DateTime nowUtc, CancellationToken ct = default);

    // Revokes every export link of an organization; returns the count.
    Task<int> RevokeForOrganizationAsync(int organizationId, CancellationToken ct = default);

    // Revokes a single link.
    Task<bool> RevokeAsync(string token, CancellationToken ct = default);
}

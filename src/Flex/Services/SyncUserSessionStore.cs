using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Persists each sync user's API session token on their own
/// <c>AspNetUserTokens</c> row: the encrypted token string lives in the row's
/// <c>Value</c> column, while the key itself is the (user, provider, name)
/// triple.
/// </summary>
public sealed class SyncUserSessionStore : ISyncUserSessionStore
{
    /// <summary>
    /// Login provider under which the session token rows are stored.
    /// </summary>
    public const string LoginProvider = "[FlexSyncSession]";

    /// <summary>Token name of the stored session token row.</summary>
    public const string TokenName = "UserToken";

    /// <summary>Server endpoint that revokes a user-session token at sign-out.</summary>
    public const string RevokePath = "/api/auth/user-session/revoke";

    /// <summary>Bound on the best-effort revoke so a down server cannot hang sign-out.</summary>
    private static readonly TimeSpan RevokeTimeout = TimeSpan.FromSeconds(3);

    private readonly ApplicationDbContext _db;

    private readonly ICredentialEncryptionService _protector;

    // Used for the sign-out revocation call to the sync server.
    private readonly ISyncApiClientAccessor? _clients;

    private readonly ILogger<SyncUserSessionStore>? _logger;

    /// <summary>
    /// The client accessor and logger are optional: without a client accessor
    /// no server-side revoke is attempted.
    /// </summary>
    public SyncUserSessionStore(
        ApplicationDbContext db,
        ICredentialEncryptionService protector,
        ISyncApiClientAccessor? clients = null,
        ILogger<SyncUserSessionStore>? logger = null)
    {
        _db = db;
        _protector = protector;
        _clients = clients;
        _logger = logger;
    }

    public async Task<string?> GetAsync(string email, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;
        // Compared with NormalizedEmail, so surrounding spaces and letter case in the input do not
        // change the match.
        var normalized = email.Trim().ToUpperInvariant();

        // Stored protected; legacy plaintext rows are not handed back.
        var stored = await (from u in _db.Users
                            join t in _db.UserTokens on u.Id equals t.UserId
                            where u.NormalizedEmail == normalized
                                  && t.LoginProvider == LoginProvider
                                  && t.Name == TokenName
                            select t.Value)
            .FirstOrDefaultAsync(ct);

        // A row that cannot be decrypted also comes back as null, so callers see it the same as no
        // row.
        return Unprotect(stored);
    }

    /// <summary>
    /// User just signed out: ask the server to revoke the session token
    /// (best effort - the server may be down or older; the local copy is
    /// cleared regardless).
    /// </summary>
    public async Task ForgetAsync(string userId, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(userId)) return;

        string? token = null;
        try
        {
            // The token must be read before SaveAsync deletes the row, because it is still needed
            // for the server revoke below.
            var stored = await _db.UserTokens.AsNoTracking()
                .Where(t => t.UserId == userId
                            && t.LoginProvider == LoginProvider
                            && t.Name == TokenName)
                .Select(t => t.Value)
                .FirstOrDefaultAsync(ct);

            // A legacy plaintext value is sent for revocation as stored, even though GetAsync
            // never returns it.
            token = IsLegacyPlain(stored) ? stored : Unprotect(stored);
            await SaveAsync(userId, null, ct);
        }
        catch (Exception ex)
        {
            // Any failure here, cancellation included, is logged and swallowed so sign-out goes
            // on. A token read before the failure is still revoked.
            _logger?.LogWarning(ex,
                "Could not clear the org-admin session token of user {UserId} at sign-out", userId);
        }

        // Revocation runs after the local clear and outside its try block, so a slow or failing
        // server cannot keep the row alive.
        if (token is not null)
        {
            await RevokeOnServerAsync(token, ct);
        }
    }

    /// <summary>
    /// Best-effort server-side revoke; skipped when no sync client is
    /// available. Failures are logged and swallowed: a down server must never
    /// block sign-out.
    /// </summary>
    private async Task RevokeOnServerAsync(string token, CancellationToken ct)
    {
        try
        {
            // Skipped when there is no accessor or TryCreate yields null. The timeout bounds the
            // whole request.
            using var handle = _clients?.TryCreate(RevokeTimeout);
            if (handle is null) return;

            using var request = new HttpRequestMessage(HttpMethod.Post,
                handle.BaseUrl + RevokePath);
            // The token travels in a request header, not in the body.
            request.Headers.Add("X-User-Token", token);
            using var response = await handle.Client.SendAsync(request, ct);
            // A refusal is only logged, because the local copy is already gone.
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogInformation(
                    "Sync server did not revoke the user session token at sign-out: {Status}",
                    (int)response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogInformation(ex,
                "User session token revocation skipped at sign-out (server unreachable): {Message}",
                ex.Message);
        }
    }

    /// <summary>
    /// Resolve a stored value: empty values and legacy plaintext <c>fut1.</c>
    /// values yield null; anything else is ciphertext to decrypt (null if it
    /// cannot be decrypted under the current key set).
    /// </summary>
    private string? Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored) || IsLegacyPlain(stored)) return null;
        // A decryption failure becomes null instead of an exception.
        try { return _protector.Decrypt(stored); }
        catch (Exception) { return null; }
    }

    private static bool IsLegacyPlain(string? stored) =>
        stored is not null && stored.StartsWith("fut1.", StringComparison.Ordinal);

    public async Task SaveAsync(string userId, string? token, CancellationToken ct = default)
    {
        // null/empty = logged out → remove the row; non-null = set/replace
        // (stored encrypted, never in plaintext).
        var protectedToken = string.IsNullOrEmpty(token)
            ? null
            : _protector.Encrypt(token);

        // The retry + detach below make the check-then-insert tolerant of a
        // concurrent caller racing on the same row.
        for (var attempt = 0; ; attempt++)
        {
            // This is a tracked query, so Remove or a Value change is picked up by
            // SaveChangesAsync.
            var existing = await _db.UserTokens.FirstOrDefaultAsync(
                t => t.UserId == userId
                     && t.LoginProvider == LoginProvider
                     && t.Name == TokenName, ct);

            if (protectedToken is null)
            {
                // Clearing a row that does not exist is a no-op with no database write.
                if (existing is null) return;
                _db.UserTokens.Remove(existing);
            }
            else if (existing is null)
            {
                _db.UserTokens.Add(new IdentityUserToken<string>
                {
                    UserId = userId,
                    LoginProvider = LoginProvider,
                    Name = TokenName,
                    Value = protectedToken
                });
            }
            else
            {
                existing.Value = protectedToken;
            }

            try
            {
                // A concurrent caller inserting or removing the same (user, provider, name) row
                // makes this throw DbUpdateException.
                await _db.SaveChangesAsync(ct);
                return;
            }
            catch (DbUpdateException)
            {
                // Detaching the failed entries makes the next pass re-read the row from the
                // database instead of using the stale tracked copy.
                foreach (var entry in _db.ChangeTracker.Entries<IdentityUserToken<string>>().ToList())
                {
                    if (entry.Entity.UserId == userId
                        && entry.Entity.LoginProvider == LoginProvider
                        && entry.Entity.Name == TokenName)
                        entry.State = EntityState.Detached;
                }

                // There are at most two attempts, and a second failure is rethrown to the caller.
                if (attempt > 0) throw;
            }
        }
    }
}

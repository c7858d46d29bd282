using System.Security.Cryptography;
using System.Text;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Organization API keys (<see cref="ApiKey"/>): creation within the creator's own permissions,
/// validation of a presented key, revocation and listing. Only the SHA-256 of a key is stored
/// (<see cref="ApiKeyHasher"/>); the raw key exists once, in the creation result.
/// </summary>
public sealed class ApiKeyService : IApiKeyService
{
    /// <summary>62 characters; each of the 32 random characters is picked uniformly.</summary>
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    private readonly ApplicationDbContext _context;
    private readonly ApiKeyCache _cache;
    private readonly ILogger<ApiKeyService> _logger;
    private readonly TimeProvider _time;

    public ApiKeyService(
        ApplicationDbContext context,
        ApiKeyCache cache,
        ILogger<ApiKeyService> logger,
        TimeProvider? timeProvider = null)
    {
        _context = context;
        _cache = cache;
        _logger = logger;
        // With no clock given, the system clock is used; a caller can pass a fixed one instead.
        _time = timeProvider ?? TimeProvider.System;
    }

    private DateTime UtcNow => _time.GetUtcNow().UtcDateTime;

    public async Task<ApiKeyCreateResult> CreateAsync(
        int organizationId,
        string name,
        IEnumerable<string> permissions,
        IReadOnlyCollection<string> creatorPermissions,
        string createdByUserId,
        int? rateLimitPerMinute = null,
        CancellationToken ct = default)
    {
        // A null name counts as empty. After trimming, it must be 1 to 100 characters.
        name = (name ?? string.Empty).Trim();
        if (name.Length == 0 || name.Length > 100)
            return new ApiKeyCreateResult(false, null, null, "Name is required (max 100 characters).");

        // A null rate limit is allowed and stored as null; zero or a negative number is refused.
        if (rateLimitPerMinute is <= 0)
            return new ApiKeyCreateResult(false, null, null, "The rate limit must be a positive number of requests per minute.");

        // Permissions are trimmed, blanks are dropped, and exact duplicates are merged: [" a",
        // "a", ""] becomes ["a"].
        var requested = (permissions ?? Enumerable.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (requested.Count == 0)
            return new ApiKeyCreateResult(false, null, null, "Select at least one permission for the key.");

        // No escalation: a key carries only permissions its creator holds.
        var overreach = requested.Where(p => !creatorPermissions.Contains(p)).ToList();
        // Contains uses creatorPermissions' own comparison; this step does not trim or fold case.
        if (overreach.Count > 0)
            return new ApiKeyCreateResult(false, null, null,
                $"You cannot grant permissions you do not hold yourself: {string.Join(", ", overreach)}.");

        // The prefix is the first PrefixLength characters of the plaintext and is stored in clear,
        // so lookups and listings can find and show the key. Only the hash of the full key is
        // stored.
        var plaintext = GeneratePlaintext();
        var key = new ApiKey
        {
            OrganizationId = organizationId,
            Name = name,
            Prefix = plaintext[..ApiKey.PrefixLength],
            KeyHash = ApiKeyHasher.Hash(plaintext),
            Permissions = requested,
            CreatedByUserId = createdByUserId,
            CreatedUtc = UtcNow,
            RateLimitPerMinute = rateLimitPerMinute,
        };
        _context.ApiKeys.Add(key);
        await _context.SaveChangesAsync(ct);

        // This result is the only place the plaintext is returned.
        return new ApiKeyCreateResult(true, key, plaintext, null);
    }

    public async Task<ApiKeyPrincipalInfo?> ValidateAsync(string plaintext, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(plaintext))
            return null;

        plaintext = plaintext.Trim();
        // A string without the marker, or of the wrong length, can't be a key, so it is refused
        // before any hashing or query.
        if (!plaintext.StartsWith(ApiKey.KeyMarker, StringComparison.Ordinal)
            || plaintext.Length != ApiKey.KeyMarker.Length + ApiKey.RandomLength)
            return null;

        // The hash, not the plaintext, is the cache key.
        var hash = ApiKeyHasher.Hash(plaintext);
        if (_cache.TryGet(hash, out var cached))
        {
            // A cache hit still records use, subject to the same once-a-minute limit.
            await StampLastUsedAsync(cached!.Id, ct);
            return cached;
        }

        // A key authenticates before any organization is known, so the lookup spans every tenant.
        var prefix = plaintext[..ApiKey.PrefixLength];
        // Revoked keys are left out. Several keys may share a prefix, so the prefix only narrows
        // the candidates and Verify picks the match.
        var candidates = await _context.ApiKeys
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(k => k.Prefix == prefix && k.RevokedUtc == null)
            .ToListAsync(ct);

        // One `now` serves both the expiry check and the cache entry.
        var now = UtcNow;
        var key = candidates.FirstOrDefault(k => ApiKeyHasher.Verify(plaintext, k.KeyHash));
        // An expired key is refused just as an unknown one is.
        if (key is null || key.IsExpiredAt(now))
            return null;

        var info = new ApiKeyPrincipalInfo(
            key.Id,
            key.OrganizationId,
            key.Name,
            key.Prefix,
            key.Permissions,
            key.RateLimitPerMinute,
            key.CreatedByUserId);
        // The key's ExpiresUtc goes in with the cache entry.
        _cache.Set(hash, info, now, key.ExpiresUtc);
        await StampLastUsedAsync(key.Id, ct);
        return info;
    }

    public async Task<bool> RevokeAsync(int organizationId, int apiKeyId, CancellationToken ct = default)
    {
        // Filtering on the organization as well as the Id keeps one organization from revoking
        // another's key.
        var key = await _context.ApiKeys
            .FirstOrDefaultAsync(k => k.Id == apiKeyId && k.OrganizationId == organizationId, ct);
        // A missing key, another organization's key or one already revoked yields false.
        if (key is null || key.RevokedUtc is not null)
            return false;

        // The revocation is saved before the cache entry is removed. If the save throws, the cache
        // still agrees with the database.
        key.RevokedUtc = UtcNow;
        await _context.SaveChangesAsync(ct);
        _cache.Remove(key.KeyHash);
        _logger.LogInformation("API key {Prefix} ({Name}) revoked for organization {OrganizationId}",
            key.Prefix, key.Name, organizationId);
        return true;
    }

    public async Task<IReadOnlyList<ApiKey>> ListAsync(int organizationId, CancellationToken ct = default) =>
        await _context.ApiKeys
            .AsNoTracking()
            .Where(k => k.OrganizationId == organizationId)
            .OrderByDescending(k => k.CreatedUtc)
            .ToListAsync(ct);

    /// <summary>
    /// The result is the marker followed by RandomLength characters from Alphabet. The builder's
    /// capacity is exactly that length.
    /// </summary>
    public static string GeneratePlaintext()
    {
        var sb = new StringBuilder(ApiKey.KeyMarker, ApiKey.KeyMarker.Length + ApiKey.RandomLength);
        // GetInt32(62) draws from the cryptographic generator without modulo bias.
        for (var i = 0; i < ApiKey.RandomLength; i++)
            sb.Append(Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]);
        return sb.ToString();
    }

    /// <summary>
    /// Writes the key's last use straight to its row, at most once a minute per key, without the
    /// change tracker (so the key is not marked for sync).
    /// </summary>
    private async Task StampLastUsedAsync(int apiKeyId, CancellationToken ct)
    {
        // The cache decides whether this key is due for a stamp.
        if (!_cache.ShouldStampLastUsed(apiKeyId))
            return;
        var now = UtcNow;
        // ExecuteUpdateAsync sends one UPDATE at once and bypasses the change tracker.
        // IgnoreQueryFilters is needed because no organization is known at this point.
        await _context.ApiKeys
            .IgnoreQueryFilters()
            .Where(k => k.Id == apiKeyId)
            .ExecuteUpdateAsync(s => s.SetProperty(k => k.LastUsedUtc, now), ct);
    }
}

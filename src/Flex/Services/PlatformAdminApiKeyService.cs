/*
 * Issues and checks platform-admin API keys of the form "flx_admin_" plus 32 random characters,
 * storing only a hash of each key and its first 18 characters. CreateAsync validates the name,
 * expiry and IP list, generates the plaintext, saves the row and returns the plaintext in its
 * result. AuthenticateAsync uses the stored prefix to narrow the rows and the hash to confirm a
 * match, then applies expiry and IP rules in that order. Every time comparison uses the injected
 * clock in UTC, and a successful authentication writes the key's last-used time at most once a
 * minute.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// CRUD + authentication for platform-admin API keys
/// (<see cref="PlatformAdminApiKey"/>): generation, hash verification,
/// IP allow-list, last-used stamping.
/// </summary>
public sealed partial class PlatformAdminApiKeyService : IPlatformAdminApiKeyService
{
    /// <summary>
    /// With 62 characters, each of the 32 draws adds about 5.95 bits, so a generated key carries
    /// about 190 bits of randomness.
    /// </summary>
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
    private static readonly TimeSpan LastUsedStampInterval = TimeSpan.FromMinutes(1);

    private readonly ApplicationDbContext _context;
    private readonly ILogger<PlatformAdminApiKeyService> _logger;
    private readonly TimeProvider _time;

    public PlatformAdminApiKeyService(
        ApplicationDbContext context,
        ILogger<PlatformAdminApiKeyService> logger,
        TimeProvider? timeProvider = null)
    {
        _context = context;
        _logger = logger;
        // A supplied TimeProvider replaces the system clock for every expiry and last-used
        // comparison in this class.
        _time = timeProvider ?? TimeProvider.System;
    }

    private DateTime UtcNow => _time.GetUtcNow().UtcDateTime;

    public async Task<PlatformAdminKeyCreateResult> CreateAsync(
        string name,
        string? createdByUserId,
        DateTime? expiresUtc = null,
        string? allowedIpRanges = null,
        CancellationToken ct = default)
    {
        name = (name ?? string.Empty).Trim();
        if (name.Length == 0 || name.Length > 100)
            return new PlatformAdminKeyCreateResult(false, null, null, "Name is required (max 100 characters).");

        if (expiresUtc.HasValue)
        {
            // An Unspecified kind is taken as already UTC and a Local one is converted, so 12:00
            // Local at UTC+2 is stored as 10:00 UTC.
            expiresUtc = expiresUtc.Value.Kind switch
            {
                DateTimeKind.Utc => expiresUtc.Value,
                DateTimeKind.Local => expiresUtc.Value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(expiresUtc.Value, DateTimeKind.Utc),
            };
            // An expiry equal to the current instant counts as past and is rejected.
            if (expiresUtc.Value <= UtcNow)
                return new PlatformAdminKeyCreateResult(false, null, null, "The expiry must be in the future.");
        }

        // On failure the offending entry is returned as the error message; on success the
        // normalized text is stored.
        if (!ApiKeyIpAllowList.TryNormalize(allowedIpRanges, out var normalized, out var badEntry))
            return new PlatformAdminKeyCreateResult(false, null, null, badEntry);

        // The 18-character prefix is "flx_admin_" plus the first 8 random characters, kept in
        // clear so authentication can find candidate rows.
        var plaintext = GeneratePlaintext();
        var key = new PlatformAdminApiKey
        {
            Name = name,
            Prefix = plaintext[..18],
            KeyHash = ApiKeyHasher.Hash(plaintext),
            CreatedByUserId = createdByUserId,
            CreatedUtc = UtcNow,
            ExpiresUtc = expiresUtc,
            AllowedIpRanges = normalized,
        };
        _context.PlatformAdminApiKeys.Add(key);
        await _context.SaveChangesAsync(ct);

        _logger.LogWarning("Platform-admin API key {Prefix} ({Name}) created by {UserId}",
            key.Prefix, key.Name, createdByUserId ?? "(unknown)");

        // Only this result carries the plaintext; the saved row holds just its hash.
        return new PlatformAdminKeyCreateResult(true, key, plaintext, null);
    }

    public async Task<PlatformAdminKeyAuthResult> AuthenticateAsync(
        string? plaintext,
        IPAddress? remoteIp,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(plaintext))
            return PlatformAdminKeyAuthResult.Invalid;

        plaintext = plaintext.Trim();

        // Cheap top-level gate — platform-admin keys are always flx_admin_.
        if (!plaintext.StartsWith("flx_admin_", StringComparison.Ordinal)
            || plaintext.Length < 19
            || plaintext.Length > 200)
            return PlatformAdminKeyAuthResult.Invalid;

        var prefix = plaintext[..18];

        // Narrow to the candidate rows for the prefix, then verify.
        var candidates = await _context.PlatformAdminApiKeys
            .AsNoTracking()
            .Where(k => k.Prefix == prefix && k.RevokedUtc == null)
            .ToListAsync(ct);

        foreach (var key in candidates)
        {
            if (!ApiKeyHasher.Verify(plaintext, key.KeyHash))
                continue;

            // The stored expiry is relabelled as UTC so the comparison with UtcNow does not depend
            // on the DateTimeKind it was read back with.
            var info = new PlatformAdminKeyInfo(
                key.Id,
                key.Name,
                key.Prefix,
                key.ExpiresUtc is { } exp ? DateTime.SpecifyKind(exp, DateTimeKind.Utc) : null,
                ApiKeyIpAllowList.Parse(key.AllowedIpRanges));

            // Expiry and IP rules run only after the hash matches, so Expired and IpNotAllowed are
            // reported only to a caller holding the real key.
            if (info.ExpiresUtc is { } expiry && expiry <= UtcNow)
                return new PlatformAdminKeyAuthResult(PlatformAdminKeyStatus.Expired, info);

            if (!ApiKeyIpAllowList.IsAllowed(info.AllowedIpRanges ?? Array.Empty<ApiKeyIpRange>(), remoteIp))
                return new PlatformAdminKeyAuthResult(PlatformAdminKeyStatus.IpNotAllowed, info);

            // The rows were read without tracking, so the last-used time is written by a separate
            // direct update.
            await StampLastUsedAsync(key.Id, key.LastUsedUtc, ct);

            return new PlatformAdminKeyAuthResult(PlatformAdminKeyStatus.Valid, info);
        }

        return PlatformAdminKeyAuthResult.Invalid;
    }

    public async Task<bool> RevokeAsync(int id, CancellationToken ct = default)
    {
        var key = await _context.PlatformAdminApiKeys.FirstOrDefaultAsync(k => k.Id == id, ct);
        // A missing or already-revoked key returns false and keeps its first revocation time.
        if (key is null || key.RevokedUtc is not null) return false;
        key.RevokedUtc = UtcNow;
        await _context.SaveChangesAsync(ct);
        _logger.LogWarning("Platform-admin API key {Prefix} ({Name}) revoked", key.Prefix, key.Name);
        return true;
    }

    /// <summary>
    /// Includes revoked and expired keys, newest first, without tracking.
    /// </summary>
    public async Task<IReadOnlyList<PlatformAdminApiKey>> ListAsync(CancellationToken ct = default) =>
        await _context.PlatformAdminApiKeys
            .AsNoTracking()
            .OrderByDescending(k => k.CreatedUtc)
            .ToListAsync(ct);

    /// <summary>
    /// Writes the key's last use straight to its row, at most once per <see cref="LastUsedStampInterval"/>,
    /// without the change tracker.
    /// </summary>
    private async Task StampLastUsedAsync(int id, DateTime? lastUsedUtc, CancellationToken ct)
    {
        var now = UtcNow;
        // Example: last stamped 10:00:30 and now 10:01:10 gives a 40-second gap, under a minute,
        // so nothing is written; at 10:01:31 it writes.
        if (lastUsedUtc is { } last && now - last < LastUsedStampInterval)
            return;
        // ExecuteUpdateAsync sends one UPDATE at once, without SaveChangesAsync or the change
        // tracker.
        await _context.PlatformAdminApiKeys
            .Where(k => k.Id == id)
            .ExecuteUpdateAsync(s => s.SetProperty(k => k.LastUsedUtc, now), ct);
    }

    public static string GeneratePlaintext()
    {
        // The capacity is exactly 42 characters: the 10-character marker plus 32 random ones.
        var sb = new StringBuilder("flx_admin_", "flx_admin_".Length + 32);
        for (var i = 0; i < 32; i++)
            sb.Append(Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]);
        return sb.ToString();
    }
}

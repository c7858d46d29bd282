using System.Security.Cryptography;
using System.Text;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// Stores a scheduled-export zip behind an unguessable, expiring link and
/// resolves it back to a file. See
/// <see cref="IExportDownloadLinkService"/> for why the token is the only
/// credential.
/// </summary>
public sealed class ExportDownloadLinkService : IExportDownloadLinkService
{
    // 256 bits from the CSPRNG -> a 43-char base64url token.
    private const int TokenBytes = 32;

    private readonly ApplicationDbContext _db;
    private readonly string _root;

    public ExportDownloadLinkService(ApplicationDbContext db,
        ExportStorageOptions options)
    {
        _db = db;
        // Resolved to an absolute path once, so a relative configured path is fixed when the
        // service is built and is not re-read against a later working directory.
        _root = System.IO.Path.GetFullPath(options.RootPath);
    }

    public async Task<(string Token, DateTime ExpiresUtc)> StoreAsync(
        int organizationId, Stream zip, string fileName, DateTime nowUtc,
        CancellationToken ct = default)
    {
        System.ArgumentNullException.ThrowIfNull(zip);

        System.IO.Directory.CreateDirectory(_root);
        // The stored name is a fresh GUID and never the caller's file name, so nothing a user
        // supplies ever reaches the disk path.
        var stored = $"{System.Guid.NewGuid():N}.zip";
        var path = System.IO.Path.Combine(_root, stored);

        long size;
        // CreateNew throws if the name already exists instead of overwriting another export's
        // file.
        await using (var file = new System.IO.FileStream(
            path, System.IO.FileMode.CreateNew,
            System.IO.FileAccess.Write, System.IO.FileShare.None,
            bufferSize: 81920, options: System.IO.FileOptions.Asynchronous))
        {
            await zip.CopyToAsync(file, ct);
            // Read while the stream is still open. This is the size recorded on the row and
            // reported to downloaders.
            size = file.Length;
        }

        // Only the SHA-256 of the token is stored. The plain token exists only in this return
        // value, so a lost link cannot be recovered from the row.
        var token = Base64Url(RandomNumberGenerator.GetBytes(TokenBytes));
        var expires = nowUtc + ExportScheduleRules.DownloadLinkLifetime;

        try
        {
            // Display names over 200 characters keep their first 200. The stored GUID name is
            // unaffected.
            _db.OrganizationExportDownloads.Add(new OrganizationExportDownload
            {
                OrganizationId = organizationId,
                TokenHash = Hash(token),
                FileName = fileName.Length <= 200
                    ? fileName
                    : fileName[..200],
                StoredFileName = stored,
                SizeBytes = size,
                CreatedUtc = nowUtc,
                ExpiresUtc = expires
            });
            await _db.SaveChangesAsync(ct);
        }
        catch
        {
            // A failed insert would otherwise leave a file no row points at. The delete is best
            // effort, and the exception still reaches the caller.
            TryDelete(path);
            throw;
        }

        return (token, expires);
    }

    public async Task<ExportDownloadFile?> ResolveAsync(string token,
        DateTime nowUtc, CancellationToken ct = default)
    {
        // A base64url token of 32 bytes is always 43 characters from this alphabet, so anything
        // else is rejected here without hashing or a query.
        if (string.IsNullOrEmpty(token) ||
            token.Length != 43 ||
            token.Any(c => !(char.IsAsciiLetterOrDigit(c) ||
                             c == '-' || c == '_')))
        {
            return null;
        }

        var hash = Hash(token);
        // Global query filters are bypassed, so the lookup depends only on the token and not on
        // whatever request context the filters use.
        var row = await _db.OrganizationExportDownloads
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(d => d.TokenHash == hash, ct);

        // A link is already dead at exactly ExpiresUtc, the same boundary PruneExpiredAsync uses.
        if (row is null || row.ExpiresUtc <= nowUtc) return null;

        var path = PathFor(row.StoredFileName);
        // A missing file is reported the same way as an unknown or expired token.
        if (path is null || !System.IO.File.Exists(path)) return null;

        // LastDownloadedUtc/Count are the only signal an admin gets that
        // a finance team actually collected the file.
        row.DownloadCount += 1;
        row.LastDownloadedUtc = nowUtc;
        await _db.SaveChangesAsync(ct);

        return new ExportDownloadFile(path, row.FileName, row.SizeBytes);
    }

    public async Task<int> PruneExpiredAsync(DateTime nowUtc,
        CancellationToken ct = default)
    {
        // Expiry is enforced by ResolveAsync at request time, so this is
        // housekeeping: it only needs to keep up eventually. File first,
        // then row -- a crash between the two leaves an expired row whose
        // file is gone, which ResolveAsync already treats as not found and
        // the next prune removes.
        var expired = await _db.OrganizationExportDownloads
            .IgnoreQueryFilters()
            .Where(d => d.ExpiresUtc <= nowUtc)
            .ToListAsync(ct);

        foreach (var d in expired)
        {
            var path = PathFor(d.StoredFileName);
            if (path is not null) TryDelete(path);
        }

        if (expired.Count > 0)
        {
            _db.OrganizationExportDownloads.RemoveRange(expired);
            await _db.SaveChangesAsync(ct);
        }

        // Sweep blobs no longer referenced by any row. A failed write, or
        // a crash between blob and row, leaves one behind with nothing
        // pointing at it -- ordinary-looking and never cleaned up.
        if (System.IO.Directory.Exists(_root))
        {
            // This is loaded after the expired rows are removed, so an expired file whose delete
            // failed now counts as a stray. The comparison ignores case to suit case-insensitive
            // file systems.
            var referenced = (await _db.OrganizationExportDownloads
                .IgnoreQueryFilters()
                .Select(d => d.StoredFileName)
                .ToListAsync(ct)).ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var file in System.IO.Directory
                .EnumerateFiles(_root, "*.zip"))
            {
                var name = System.IO.Path.GetFileName(file);
                if (referenced.Contains(name)) continue;

                // Only reap strays that are genuinely old. A blob with
                // no row may be a download still being written: StoreAsync
                // copies the zip BEFORE it inserts the row, and a large
                // export over a slow link can outlast that gap. Deleting
                // it then hands someone a link that resolves to nothing --
                // silently, since `ResolveAsync` already reports exactly
                // that as "not found", indistinguishable from a wrong
                // token. Reap only what has been unreferenced well past
                // any plausible write.
                if (System.IO.File.GetLastWriteTimeUtc(file) >=
                    nowUtc - StrayFileGrace)
                {
                    continue;
                }

                TryDelete(file);
            }
        }

        // Only expired rows are counted. Swept stray files are not included.
        return expired.Count;
    }

    public async Task<int> RevokeForOrganizationAsync(int organizationId,
        CancellationToken ct = default)
    {
        var rows = await _db.OrganizationExportDownloads
            .IgnoreQueryFilters()
            .Where(d => d.OrganizationId == organizationId)
            .ToListAsync(ct);

        if (rows.Count == 0) return 0;

        foreach (var d in rows)
        {
            var path = PathFor(d.StoredFileName);
            if (path is not null) TryDelete(path);
        }
        _db.OrganizationExportDownloads.RemoveRange(rows);
        await _db.SaveChangesAsync(ct);
        return rows.Count;
    }

    public async Task<bool> RevokeAsync(string token,
        CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(token)) return false;

        var hash = Hash(token);
        var row = await _db.OrganizationExportDownloads
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(d => d.TokenHash == hash, ct);
        if (row is null) return false;

        var path = PathFor(row.StoredFileName);
        // The file goes before the row, in the same order as the prune. If the delete fails, the
        // file is left unreferenced for the stray sweep.
        if (path is not null) TryDelete(path);

        _db.OrganizationExportDownloads.Remove(row);
        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Resolves a row's stored name to a path inside the storage root.
    /// The stored name is ours, never user input, and still refuse
    /// anything that is not a bare file name: the cheap defence against
    /// ever serving a file outside the directory.
    /// </summary>
    private string? PathFor(string storedFileName)
    {
        // Any name containing a directory separator, such as "../x.zip", differs from its own file
        // name and is refused.
        if (string.IsNullOrEmpty(storedFileName) ||
            System.IO.Path.GetFileName(storedFileName) != storedFileName)
        {
            return null;
        }
        return System.IO.Path.Combine(_root, storedFileName);
    }

    /// <summary>
    /// SHA-256 of the token, lowercase hex. Fast + deterministic on
    /// purpose: the token has 256 bits of entropy, so a slow password
    /// hash would buy nothing and would cost every download a KDF round.
    /// </summary>
    internal static string Hash(string token) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();

    /// <summary>
    /// 32 bytes is 44 base64 characters ending in one '='. After trimming it that leaves 43, all
    /// from the alphabet ResolveAsync accepts.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=')
            .Replace('+', '-').Replace('/', '_');

    private static void TryDelete(string path)
    {
        // Failures are swallowed, so callers go on to remove the row. An undeletable file is later
        // caught by the stray sweep.
        try { System.IO.File.Delete(path); }
        catch (System.IO.IOException) { }
        catch (System.UnauthorizedAccessException) { }
    }

    /// <summary>
    /// How long a blob with no download row must be idle before the
    /// prune sweep treats it as a stray. This value is what guards against
    /// the race described at the sweep site, so it is deliberately a few
    /// orders of magnitude beyond the longest plausible write: days, not
    /// minutes. The cost of being too short is a download link that 404s
    /// for no visible reason; the cost of being too long is a few MB of
    /// disk held for a day, which is nothing.
    /// </summary>
    private static readonly TimeSpan StrayFileGrace = TimeSpan.FromDays(1);
}

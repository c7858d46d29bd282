using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// "Is this username/email already taken by a different user?" — table-wide.
///
/// Every query here ignores the query filters, so it sees the whole users
/// table, including rows that belong to other accounts and that the
/// <c>DbSet</c>'s own filtered view would hide.
///
///   • <see cref="FindBySyncIdAsync"/>  — the owner of a cloud identity, if any.
///   • <see cref="DeleteStaleRowAsync"/> — deletes a stale row so its identity
///                                        can be claimed.
///   • <see cref="IsAnotherAccountsStaleRowAsync"/> — whether a row found by
///                                        its email was left behind for a
///                                        different account.
/// </summary>
public static class UserAddressOwnership
{
    /// <summary>
    /// Is this username/email address already held by a user other than
    /// <paramref name="exceptUserId"/>?  The address is compared, trimmed and
    /// upper-cased, against both the normalized email and the normalized
    /// username, since the user sometimes arrives as an email and sometimes
    /// as a username.
    /// </summary>
    public static Task<bool> IsTakenAsync(
        ApplicationDbContext db, string exceptUserId, string address,
        CancellationToken ct = default)
    {
        var normalized = address.Trim().ToUpperInvariant();
        // Passing the caller's own id keeps their own row from counting as taken.
        return db.Users.IgnoreQueryFilters()
            .AnyAsync(u => u.Id != exceptUserId
                && (u.NormalizedEmail == normalized || u.NormalizedUserName == normalized), ct);
    }

    /// <summary>
    /// Is this row, found by its email, a row that belongs to ANOTHER account?
    ///
    /// Not when it is the remote account's own row, by id or by cloud id.
    /// Yes when a different row already holds the remote account's id or
    /// cloud id.  Otherwise only when a cloud id is known and the row has a
    /// cloud id of its own and has been synced before.
    /// </summary>
    public static async Task<bool> IsAnotherAccountsStaleRowAsync(
        ApplicationDbContext db, ApplicationUser byEmail, string? remoteUserId,
        Guid? remoteUserSyncId, CancellationToken ct = default)
    {
        // The own-row checks run first, so the table scan below can only ever find some other row.
        if (byEmail.Id == remoteUserId) return false;
        var remoteSyncId = remoteUserSyncId is { } g && g != Guid.Empty ? (Guid?)g : null;
        if (remoteSyncId is { } rid && rid == byEmail.SyncId) return false;

        // The Id and SyncId of every other row are loaded into memory and matched there. The cost
        // grows with the size of the table.
        var ids = await db.Users.IgnoreQueryFilters().AsNoTracking()
            .Where(u => u.Id != byEmail.Id)
            .Select(u => new { u.Id, u.SyncId }).ToListAsync(ct);
        if (ids.Any(u => u.Id == remoteUserId || (remoteSyncId is not null && u.SyncId == remoteSyncId)))
            return true; // a claimed row: a DIFFERENT account's (ours bailed above)

        // With no claimed row found, the row counts as another account's only if it has its own
        // cloud id and a recorded sync.
        return remoteSyncId is not null
            && byEmail.SyncId != Guid.Empty
            && byEmail.LastSyncedUtc is not null;
    }

    /// <summary>
    /// The user that owns this cloud identity, seeing the WHOLE table.
    /// </summary>
    public static async Task<ApplicationUser?> FindBySyncIdAsync(
        ApplicationDbContext db, Guid syncId, CancellationToken ct = default)
    {
        // The whole table's ids are loaded and matched in memory, and the first match wins. The
        // second query has no AsNoTracking, so the returned user is tracked by db.
        var ids = await db.Users.IgnoreQueryFilters().AsNoTracking()
            .Select(u => new { u.Id, u.SyncId })
            .ToListAsync(ct);
        var id = ids.FirstOrDefault(u => u.SyncId == syncId)?.Id;
        return id is null ? null : await db.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Id == id, ct);
    }

    /// <summary>
    /// The sync server no longer knows this address: end the synced sessions of the local user
    /// who holds it, so the next sign-in goes to the server under the account's current address.
    /// The user's stored sync session token and offline sign-in tokens are removed, and the
    /// security stamp is rotated so sign-in cookies issued before fail their next validation.
    /// Returns the number of user rows signed out.
    /// </summary>
    public static async Task<int> EndSyncedSessionsAsync(
        ApplicationDbContext db, string email, CancellationToken ct = default)
    {
        var normalized = email.Trim().ToUpperInvariant();
        var userIds = await db.Users.IgnoreQueryFilters()
            .Where(u => u.NormalizedEmail == normalized)
            .Select(u => u.Id)
            .ToListAsync(ct);
        if (userIds.Count == 0) return 0;

        await db.UserTokens
            .Where(t => userIds.Contains(t.UserId) && t.LoginProvider == SyncUserSessionStore.LoginProvider)
            .ExecuteDeleteAsync(ct);
        await db.LocalAuthTokens
            .Where(t => t.UserEmail.ToUpper() == normalized)
            .ExecuteDeleteAsync(ct);

        var stamp = Guid.NewGuid().ToString();
        return await db.Users.IgnoreQueryFilters()
            .Where(u => userIds.Contains(u.Id))
            .ExecuteUpdateAsync(s => s.SetProperty(u => u.SecurityStamp, stamp), ct);
    }

    /// <summary>
    /// Delete a stale row so a new account can take its identity.
    /// </summary>
    public static Task DeleteStaleRowAsync(ApplicationDbContext db, ApplicationUser row, CancellationToken ct = default)
        => db.Database.ExecuteSqlInterpolatedAsync(
            $"DELETE FROM users WHERE id = {row.Id}", ct);
}

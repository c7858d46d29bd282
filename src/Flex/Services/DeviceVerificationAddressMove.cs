using System;
using System.Threading;
using System.Threading.Tasks;
using Flex.Data;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    /// <summary>
    /// Renames a user's email address inside <c>DeviceUserVerifications</c>.
    ///
    /// A user verified on N devices has N rows, one per (UserEmail, device).
    /// A single <c>UPDATE ... SET "UserEmail" = @new WHERE "UserEmail" = @old</c>
    /// fails on a unique (UserEmail, device) index as soon as one device already
    /// holds a row under the new address.
    ///
    /// DESIGN: the UPDATE itself becomes non-conflicting. Inside ONE transaction,
    ///   1. DELETE rows where UserEmail = @newEmail (case-insensitive), so no
    ///      stale new-email row can collide with step 2.
    ///   2. UPDATE UserEmail = @newEmail WHERE UserEmail = @oldEmail
    ///      (case-insensitive).
    /// When both addresses are the same (ignoring case and surrounding
    /// whitespace) nothing is changed.
    ///
    /// POSTGRES-ONLY: on any other provider <c>null</c> is returned and the
    /// caller uses its plain UPDATE.
    /// </summary>
    public static class DeviceVerificationAddressMove
    {
        /// <summary>Step 1 — drop stale new-email rows about to collide with step 2.</summary>
        internal const string DropStaleSql =
            "DELETE FROM \"DeviceUserVerifications\" WHERE LOWER(\"UserEmail\") = LOWER({0})";

        /// <summary>Step 2 — the rename itself.</summary>
        internal const string MoveSql =
            "UPDATE \"DeviceUserVerifications\" SET \"UserEmail\" = {0} WHERE LOWER(\"UserEmail\") = LOWER({1})";

        /// <summary>
        /// Renames <paramref name="oldEmail"/> to <paramref name="newEmail"/>;
        /// returns the number of rows carrying the new address, <c>0</c> when the
        /// addresses are the same, or <c>null</c> when the provider is not
        /// Postgres (caller falls back to its plain UPDATE).
        ///
        /// THROWS on a Postgres failure; the caller decides how to handle it.
        /// </summary>
        public static async Task<int?> MoveAsync(
            ApplicationDbContext db,
            string oldEmail,
            string newEmail,
            CancellationToken ct = default)
        {
            // Matched by substring, e.g. "Npgsql.EntityFrameworkCore.PostgreSQL". A null
            // ProviderName compares as not true and returns null.
            if (db.Database.ProviderName?.Contains("Npgsql", StringComparison.OrdinalIgnoreCase) != true)
                return null;

            // Same address: step 1 would delete the very rows step 2 should keep.
            if (string.Equals(oldEmail.Trim(), newEmail.Trim(), StringComparison.OrdinalIgnoreCase))
                return 0;

            // The two statements run on the SAME connection, so the transaction is
            // real and the pair is atomic: a failure between them rolls back rather
            // than leaving the user half-renamed.
            await using var tx = await db.Database.BeginTransactionAsync(ct);

            // The {0}/{1} placeholders are sent as DbParameters, not spliced into the SQL. This
            // drops the new address on every device, including devices where the old address has
            // no row.
            await db.Database.ExecuteSqlRawAsync(DropStaleSql, new object[] { newEmail }, ct);
            // newEmail is stored exactly as passed, without trimming or lower-casing. moved counts
            // only the renamed rows, e.g. 3 old-address rows give 3.
            int moved = await db.Database.ExecuteSqlRawAsync(MoveSql, new object[] { newEmail, oldEmail }, ct);

            // If this line is not reached, disposing tx rolls the delete back and the exception
            // propagates to the caller.
            await tx.CommitAsync(ct);
            return moved;
        }
    }
}

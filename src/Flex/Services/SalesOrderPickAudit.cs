using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    /// <summary>
    /// Coalesced audit note for manual picking saves. Saves that land in the
    /// same window extend the previous note instead of adding one row per
    /// quantity step.
    /// </summary>
    public static class SalesOrderPickAudit
    {
        /// <summary>
        /// Coalescing recognizes earlier notes by this prefix. Changing it stops merging into
        /// existing notes.
        /// </summary>
        public const string DescriptionPrefix = "Picking progress";
        /// <summary>
        /// The window runs from the last note's CreatedDate, which each merge moves forward. Saves
        /// at 0, 10 and 20 minutes all merge.
        /// </summary>
        public static readonly TimeSpan CoalesceWindow = TimeSpan.FromMinutes(15);

        /// <summary>
        /// Marks the order as updated and records a coalesced audit note built from
        /// the order's current lines. Does not save — the caller saves the
        /// pick and this change together.
        /// </summary>
        public static async Task RecordAsync(ApplicationDbContext db, int salesOrderId,
            ApplicationUser actor, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(actor);
            var salesOrder = await db.SalesOrders
                .FirstOrDefaultAsync(so => so.Id == salesOrderId, ct);
            if (salesOrder is null)
                return;

            var now = DateTime.UtcNow;
            salesOrder.UpdatedDate = now;
            salesOrder.UpdatedById = actor.Id;
            salesOrder.IsPendingSync = true;

            // Tracked items come back as the same instances, so the caller's unsaved
            // QuantityPicked counts in the sum.
            var items = await db.SalesOrderItems
                .Where(i => i.SalesOrderId == salesOrderId && !i.IsDeleted)
                .ToListAsync(ct);
            // Picked 2.5 and 3 of 10 gives "Picking progress — 5.5 of 10 unit(s) picked".
            string description = $"{DescriptionPrefix} — {items.Sum(l => l.QuantityPicked):0.##} of {items.Sum(l => l.QuantityOrdered):0.##} unit(s) picked";

            // CreatedBy is matched against this same fallback, so it must stay consistent.
            var email = actor.Email ?? actor.UserName ?? actor.Id;
            // Unsaved notes come first, because the database query cannot see notes added in this
            // unit of work.
            var lastUpdate = db.ChangeTracker.Entries<SalesOrderUpdate>()
                .Where(e => e.State == EntityState.Added && e.Entity.SalesOrderId == salesOrderId)
                .Select(e => e.Entity)
                .OrderByDescending(u => u.CreatedDate).FirstOrDefault()
                ?? await db.SalesOrderUpdates
                    .Where(u => u.SalesOrderId == salesOrderId)
                    .OrderByDescending(u => u.CreatedDate).ThenByDescending(u => u.Id)
                    .FirstOrDefaultAsync(ct);

            if (lastUpdate is not null
                && lastUpdate.UpdateType == SalesOrderUpdateType.FulfillmentUpdate
                && lastUpdate.Description != null
                && lastUpdate.Description.StartsWith(DescriptionPrefix, StringComparison.Ordinal)
                && lastUpdate.CreatedBy == email
                && lastUpdate.CreatedDate >= now - CoalesceWindow)
            {
                lastUpdate.Description = description;
                lastUpdate.CreatedDate = now;
                lastUpdate.IsPendingSync = true;
                return;
            }

            db.SalesOrderUpdates.Add(new SalesOrderUpdate
            {
                SalesOrderId = salesOrderId,
                UpdateType = SalesOrderUpdateType.FulfillmentUpdate,
                Description = description,
                CreatedDate = now,
                CreatedBy = email,
                CreatedByName = $"{actor.FirstName} {actor.LastName}".Trim()
            });
        }
    }
}

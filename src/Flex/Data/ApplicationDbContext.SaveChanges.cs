using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Flex.Models;
using Flex.Services;

namespace Flex.Data
{
    public partial class ApplicationDbContext : IdentityDbContext<ApplicationUser>
    {
        // Auto-update timestamps for added and modified entities
        private void UpdateTimestamps()
        {
            // One instant for the whole save, so every row stamped in it gets identical times.
            var now = DateTime.UtcNow;

            var entries = ChangeTracker
                .Entries()
                .Where(e => e.State == EntityState.Added ||
                           e.State == EntityState.Modified);

            foreach (var entry in entries)
            {
                var entityType = entry.Entity.GetType();

                // For new entities, set both CreatedAt and UpdatedAt
                // Only set if the value is currently the min value (0001-01-01) or null
                if (entry.State == EntityState.Added)
                {
                    // Set CreatedAt if available - handle all variations
                    var createdAtProp = entityType.GetProperty("CreatedAt");
                    // Matched by name and by type DateTime or DateTime? only; a same-named
                    // property of any other type is ignored.
                    if (createdAtProp != null &&
                        (createdAtProp.PropertyType == typeof(DateTime) ||
                         createdAtProp.PropertyType == typeof(DateTime?)))
                    {
                        var currentValue = createdAtProp.GetValue(entry.Entity);
                        // Only null or DateTime.MinValue counts as unset; any value the caller
                        // supplied is kept.
                        if (currentValue == null || (currentValue is DateTime dt && dt == default))
                        {
                            createdAtProp.SetValue(entry.Entity, now);
                        }
                    }

                    // Some entities may use CreatedDate instead of CreatedAt - handle all variations
                    var createdDateProp = entityType.GetProperty("CreatedDate");
                    if (createdDateProp != null &&
                        (createdDateProp.PropertyType == typeof(DateTime) ||
                         createdDateProp.PropertyType == typeof(DateTime?)))
                    {
                        var currentValue = createdDateProp.GetValue(entry.Entity);
                        if (currentValue == null || (currentValue is DateTime dt && dt == default))
                        {
                            createdDateProp.SetValue(entry.Entity, now);
                        }
                    }
                }

                // For both new and modified entities, update UpdatedAt
                if (entry.State == EntityState.Added || entry.State == EntityState.Modified)
                {
                    // Set UpdatedAt if available - handle all variations
                    var updatedAtProp = entityType.GetProperty("UpdatedAt");
                    if (updatedAtProp != null &&
                        (updatedAtProp.PropertyType == typeof(DateTime) ||
                         updatedAtProp.PropertyType == typeof(DateTime?)))
                    {
                        // Modified rows always get now, overwriting a value the caller set in the
                        // same save; added rows keep a preset value.
                        if (entry.State == EntityState.Modified)
                        {
                            // Always update for modifications
                            updatedAtProp.SetValue(entry.Entity, now);
                        }
                        else if (entry.State == EntityState.Added)
                        {
                            // For new entities, only set if it's default or not already set
                            var currentValue = updatedAtProp.GetValue(entry.Entity);
                            if (currentValue == null || (currentValue is DateTime dt && dt == default))
                            {
                                updatedAtProp.SetValue(entry.Entity, now);
                            }
                        }
                    }

                    // Some entities may use ModifiedDate instead of UpdatedAt - handle all variations
                    var modifiedDateProp = entityType.GetProperty("ModifiedDate");
                    if (modifiedDateProp != null &&
                        (modifiedDateProp.PropertyType == typeof(DateTime) ||
                         modifiedDateProp.PropertyType == typeof(DateTime?)))
                    {
                        if (entry.State == EntityState.Modified)
                        {
                            // Always update for modifications
                            modifiedDateProp.SetValue(entry.Entity, now);
                        }
                        else if (entry.State == EntityState.Added)
                        {
                            // For new entities, only set if it's default or not already set
                            var currentValue = modifiedDateProp.GetValue(entry.Entity);
                            if (currentValue == null || (currentValue is DateTime dt && dt == default))
                            {
                                modifiedDateProp.SetValue(entry.Entity, now);
                            }
                        }
                    }
                }
            }
        }

        // Hard-deleted junction tables whose deletions are logged for sync,
        // keyed by entity type with their table names.
        private static readonly Dictionary<Type, string> JunctionTableNames = new()
        {
            { typeof(ItemCategoryAssignment), "ItemCategoryAssignments" },
            { typeof(ItemTemplateCategoryAssignment), "ItemTemplateCategoryAssignments" },
            { typeof(TemplateBuilderGlobalCategory), "TemplateBuilderGlobalCategories" },
            { typeof(TemplateBuilderPropertyOptionCategory), "TemplateBuilderPropertyOptionCategories" },
            { typeof(TaskTemplateLaborRate), "TaskTemplateLaborRates" },
            { typeof(TaskTemplateItem), "TaskTemplateItems" },
            { typeof(VendorBundleTemplate), "VendorBundleTemplates" },
            { typeof(SalesOrderSourceLocation), "SalesOrderSourceLocations" },
            { typeof(NotificationDismissal), "NotificationDismissals" },
            { typeof(CategoryProperty), "CategoryProperties" },
            { typeof(CalculationPropertyReference), "CalculationPropertyReferences" },
            { typeof(CalculationDependency), "CalculationDependencies" },
            { typeof(TransferWaypoint), "TransferWaypoints" },
            { typeof(TransferTemplateWaypoint), "TransferTemplateWaypoints" },
            { typeof(BundleTemplateItem), "BundleTemplateItems" },
            { typeof(KitItem), "KitItems" },
            { typeof(Invoice), "Invoices" },
            { typeof(InvoiceLineItem), "InvoiceLineItems" },
            { typeof(InvoicePayment), "InvoicePayments" },
            { typeof(InvoiceNote), "InvoiceNotes" },
            { typeof(JobEstimatePreInspection), "JobEstimatePreInspections" },
            { typeof(JobEstimatePreInspectionItem), "JobEstimatePreInspectionItems" },
            { typeof(JobEstimatePreInspectionSnapshot), "JobEstimatePreInspectionSnapshots" },
            { typeof(ItemTemplateProperty), "ItemTemplateProperties" },
            { typeof(ItemProperty), "ItemProperties" },
            { typeof(PropertyCalculation), "PropertyCalculations" },
            { typeof(ItemStockThreshold), "ItemStockThresholds" },
            { typeof(Kit), "Kits" },
            { typeof(TransferTemplate), "TransferTemplates" },
            { typeof(JobUpdate), "JobUpdates" },
            { typeof(CustomerTag), "CustomerTags" },
            { typeof(JobTag), "JobTags" }
        };

        /// <summary>
        /// One table name per logged type, read straight from JunctionTableNames.
        /// </summary>
        internal static IReadOnlyCollection<string> TombstonedTableNames
            => JunctionTableNames.Values;

        /// <summary>
        /// When true, the sync-tracking SaveChanges logic (UpdateSyncFields)
        /// is skipped, together with the deletion logging and the customer
        /// address stamping. UpdateTimestamps still runs.
        /// </summary>
        public bool SuppressSyncFieldUpdates { get; set; }

        /// <summary>
        /// Exact-type match; a derived type is not treated as tombstoned.
        /// </summary>
        internal static bool IsHardDeleteTombstoned(Type entityClrType)
            => JunctionTableNames.ContainsKey(entityClrType);

        // Record deleted junction rows so sync push can apply the delete on
        // every device. Attached via additional tracked rows committed in the
        // same transaction as the delete itself.
        private void LogJunctionDeletions()
        {
            // Either flag turns logging off; SuppressSyncFieldUpdates alone is enough.
            if (SuppressDeletionLogging || SuppressSyncFieldUpdates) return;

            // Materialized first because the loop adds new tracked rows to SyncDeletionLogs while
            // iterating.
            var deleted = ChangeTracker.Entries<ISyncable>()
                .Where(e => e.State == EntityState.Deleted)
                .ToList();

            foreach (var entry in deleted)
            {
                var clrType = entry.Entity.GetType();
                // Lookup is by exact runtime type, so a type derived from a listed one is not
                // logged.
                if (!JunctionTableNames.TryGetValue(clrType, out var tableName)) continue;

                var deletedSyncId = entry.Entity.SyncId;
                // A row without a sync id has nothing other devices could match, so no log is
                // written.
                if (deletedSyncId == Guid.Empty) continue;

                SyncDeletionLogs.Add(new SyncDeletionLog
                {
                    TableName = tableName,
                    DeletedEntitySyncId = deletedSyncId,
                    DeletedAt = DateTime.UtcNow,
                    SyncId = Guid.NewGuid(),
                    IsPendingSync = true,
                    SyncVersion = 1
                });
            }
        }

        /// <summary>
        /// When true, the deletion log is not populated during SaveChanges.
        /// Set this before calling ExecuteDeleteAsync/ExecuteUpdateAsync which bypass EF tracking.
        /// The caller is responsible for logging deletions manually in that case.
        /// </summary>
        public bool SuppressDeletionLogging { get; set; }

        // Automatic sync-tracking: any entity that is created or edited is
        // flagged as pending sync (and bumps its SyncVersion) inside the same
        // save. SuppressSyncFieldUpdates bypasses this deliberately.
        private void UpdateSyncFields()
        {
            // Sync stamping is skipped entirely, so added rows keep whatever SyncId and version
            // they already carry.
            if (SuppressSyncFieldUpdates) return;

            var entries = ChangeTracker.Entries<ISyncable>()
                .Where(e => e.State == EntityState.Added ||
                            e.State == EntityState.Modified)
                .ToList();

            // Direct-writer mode: anything saved through this context is
            // stamped as synced instead of pending.
            var direct = DirectWriterMode;
            var now = DateTime.UtcNow;

            foreach (var entry in entries)
            {
                var entity = entry.Entity;
                // Added rows always restart at SyncVersion 1, overwriting any preset value; only a
                // non-empty SyncId is preserved.
                if (entry.State == EntityState.Added)
                {
                    // A brand-new entity gets a stable identity.
                    // Already-assigned IDs are preserved, not replaced.
                    if (entity.SyncId == Guid.Empty)
                        entity.SyncId = Guid.NewGuid();
                    // In direct mode the row is marked synced at this save's time instead of
                    // pending.
                    entity.IsPendingSync = !direct;
                    entity.SyncVersion = 1;
                    if (direct) entity.LastSyncedUtc = now;
                }
                else if (entry.State == EntityState.Modified)
                {
                    entity.IsPendingSync = !direct;
                    // Bumped once per save of a modified entity, however many properties changed:
                    // version 4 becomes 5.
                    entity.SyncVersion++;
                    if (direct) entity.LastSyncedUtc = now;
                }
            }
        }

        public override int SaveChanges()
        {
            // Preparation runs before the mode check, so both paths save entities that are already
            // stamped.
            PrepareSaveChanges();

            // Direct-writer mode routes the save through DirectWriteSyncStamper,
            // matching the async path.
            if (DirectWriterMode && !SuppressSyncFieldUpdates)
                return DirectWriteSyncStamper.SaveChangesAsync(
                    this, _ => Task.FromResult(base.SaveChanges()), false)
                    .GetAwaiter().GetResult();

            return base.SaveChanges();
        }

        public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            PrepareSaveChanges();

            // Same as the synchronous path, but the stamper gets true and the caller's
            // cancellation token.
            if (DirectWriterMode && !SuppressSyncFieldUpdates)
                return DirectWriteSyncStamper.SaveChangesAsync(
                    this, ct => base.SaveChangesAsync(ct), true, cancellationToken);

            return base.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// The flag is taken before the passes below, so deletion log rows added by
        /// LogJunctionDeletions don't count toward it. Deleted syncable rows do count.
        /// </summary>
        private void PrepareSaveChanges()
        {
            // Remember whether this save carries sync-tracked changes.
            _hasPendingSyncChanges = ChangeTracker.Entries<ISyncable>().Any(e =>
                e.State == EntityState.Added ||
                e.State == EntityState.Modified ||
                e.State == EntityState.Deleted);

            // Junction rows are hard-deleted and never soft-deleted, so there is
            // no other way for sync push to learn the row is gone. Build the logs
            // here and let them commit in the same transaction as the delete.
            LogJunctionDeletions();
            // These run after the deletion logs are added, so the passes see those new rows as
            // added entries. Address stamping comes last.
            UpdateTimestamps();
            UpdateSyncFields();
            StampCustomerAddressCustomerSyncIds();
        }

        // CustomerAddress.CustomerSyncId links an address to its customer by
        // sync id. Stamp it from the loaded navigation where available, else
        // from a tracked customer with the same CustomerId, else from one
        // batched query over all customer rows (including soft-deleted ones).
        private void StampCustomerAddressCustomerSyncIds()
        {
            if (SuppressSyncFieldUpdates) return;

            // Created lazily; null means every address was settled locally and the query below is
            // skipped.
            List<EntityEntry<CustomerAddress>>? unresolved = null;
            foreach (var entry in ChangeTracker.Entries<CustomerAddress>())
            {
                if (entry.State != EntityState.Added &&
                    entry.State != EntityState.Modified)
                    continue;
                var address = entry.Entity;
                // The FK is being MOVED via the scalar property while the
                // guid is not: the stamped guid is stale, so re-resolve it
                // from the new target.
                var customerMoved = entry.State == EntityState.Modified &&
                    entry.Property(a => a.CustomerId).IsModified &&
                    !entry.Property(a => a.CustomerSyncId).IsModified;
                // Left alone when a non-empty guid is already stamped and the customer did not
                // move. If CustomerSyncId was modified together with CustomerId, the caller's guid
                // stands.
                if (!customerMoved &&
                    address.CustomerSyncId is Guid stamped &&
                    stamped != Guid.Empty) continue;

                // Prefer the navigation only when it carries a sync id and
                // matches the (possibly just-changed) CustomerId; else a
                // tracked customer with that CustomerId.
                Guid? source = null;
                // The navigation is used only where it can't contradict the foreign key:
                // CustomerId still 0, the ids equal, or the customer has no saved key yet (Id 0 or
                // below). An address with CustomerId 12 whose navigation holds customer 7 falls
                // through to the tracked lookup for 12.
                if (address.Customer is { } nav && nav.SyncId != Guid.Empty &&
                    (address.CustomerId == 0 || nav.Id == address.CustomerId ||
                     nav.Id <= 0))
                    source = nav.SyncId;
                else
                {
                    // Searches tracked customers in any state, skipping ones without a sync id;
                    // the first match wins.
                    var customerEntry = ChangeTracker.Entries<Customer>()
                        .FirstOrDefault(c => c.Entity.Id == address.CustomerId &&
                                             c.Entity.SyncId != default);
                    if (customerEntry != null) source = customerEntry.Entity.SyncId;
                }
                // Customers saved earlier are not tracked here: collect the
                // unresolved addresses for ONE batched AsNoTracking query,
                // with IgnoreQueryFilters in case the target was soft-deleted.
                if (source == null && address.CustomerId > 0)
                    (unresolved ??= new()).Add(entry);
                else if (source is Guid resolved && resolved != default)
                    address.CustomerSyncId = resolved;
            }

            if (unresolved == null) return;
            // Duplicates are removed so each customer is queried once: addresses for customers 3,
            // 3 and 8 query [3, 8].
            var ids = unresolved.Select(e => e.Entity.CustomerId).Distinct().ToList();
            // This database round trip happens before the base save, and only when some address
            // stayed unresolved. AsNoTracking keeps the loaded customers out of the change tracker
            // mid-save.
            var resolved2 = Customers.IgnoreQueryFilters().AsNoTracking()
                                     .Where(c => ids.Contains(c.Id))
                                     .Select(c => new { c.Id, c.SyncId })
                                     .ToDictionary(c => c.Id, c => c.SyncId);
            foreach (var entry in unresolved)
            {
                // A customer that isn't found, or has an empty SyncId, leaves the address's
                // CustomerSyncId unchanged.
                if (resolved2.TryGetValue(entry.Entity.CustomerId, out var g) &&
                    g != default)
                    entry.Entity.CustomerSyncId = g;
            }
        }
    }
}

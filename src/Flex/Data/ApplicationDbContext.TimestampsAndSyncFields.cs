using Flex.Models;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Flex.Data;

public partial class ApplicationDbContext : IdentityDbContext<ApplicationUser>
{
    /// <summary>
    /// Auto-sets CreatedAt/CreatedDate and UpdatedAt/ModifiedDate on tracked entities before saving.
    /// Only applies to entities that have these properties via reflection.
    /// </summary>
    private void UpdateTimestamps()
    {
        // One timestamp shared by every entry, so all rows written in a save carry the same
        // instant.
        var now = DateTime.UtcNow;

        // Deleted and unchanged entries are skipped, so a delete never touches these properties.
        foreach (var entry in ChangeTracker.Entries().Where(e => e.State == EntityState.Added || e.State == EntityState.Modified))
        {
            var entityType = entry.Entity.GetType();

            // Handle CreatedAt/CreatedDate on new entities
            if (entry.State == EntityState.Added)
            {
                // Looked up by name via reflection; a property with this name but another type,
                // such as DateTimeOffset, is left alone.
                var createdAtProp = entityType.GetProperty("CreatedAt");
                if (createdAtProp != null && (createdAtProp.PropertyType == typeof(DateTime) || createdAtProp.PropertyType == typeof(DateTime?)))
                {
                    var currentVal = createdAtProp.GetValue(entry.Entity);
                    // Only an unset value (null or default(DateTime)) is filled, so a creation
                    // time the caller set explicitly survives.
                    if (currentVal == null || (currentVal is DateTime dtVal && dtVal == default))
                        createdAtProp.SetValue(entry.Entity, now);
                }

                var createdDateProp = entityType.GetProperty("CreatedDate");
                if (createdDateProp != null && (createdDateProp.PropertyType == typeof(DateTime) || createdDateProp.PropertyType == typeof(DateTime?)))
                {
                    var currentVal = createdDateProp.GetValue(entry.Entity);
                    if (currentVal == null || (currentVal is DateTime dtVal && dtVal == default))
                        createdDateProp.SetValue(entry.Entity, now);
                }
            }

            // Handle UpdatedAt/ModifiedDate on all saved entities
            if (entry.State == EntityState.Added || entry.State == EntityState.Modified)
            {
                var updatedAtProp = entityType.GetProperty("UpdatedAt");
                if (updatedAtProp != null && (updatedAtProp.PropertyType == typeof(DateTime) || updatedAtProp.PropertyType == typeof(DateTime?)))
                {
                    // On update the change time is always overwritten, even if the caller set it.
                    if (entry.State == EntityState.Modified)
                    {
                        updatedAtProp.SetValue(entry.Entity, now);
                    }
                    else
                    {
                        // On insert a caller-supplied value is kept; otherwise it starts equal to
                        // the creation time.
                        var currentVal = updatedAtProp.GetValue(entry.Entity);
                        if (currentVal == null || (currentVal is DateTime dtVal && dtVal == default))
                            updatedAtProp.SetValue(entry.Entity, now);
                    }
                }

                var modifiedDateProp = entityType.GetProperty("ModifiedDate");
                if (modifiedDateProp != null && (modifiedDateProp.PropertyType == typeof(DateTime) || modifiedDateProp.PropertyType == typeof(DateTime?)))
                {
                    if (entry.State == EntityState.Modified)
                    {
                        modifiedDateProp.SetValue(entry.Entity, now);
                    }
                    else
                    {
                        var currentVal = modifiedDateProp.GetValue(entry.Entity);
                        if (currentVal == null || (currentVal is DateTime dtVal && dtVal == default))
                            modifiedDateProp.SetValue(entry.Entity, now);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Junction tables whose hard-deleted rows are replicated through SyncDeletionLog
    /// tombstones. Keyed by CLR type.
    /// </summary>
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
        { typeof(JobEstimatePreInspectionSnapshot), "JobEstimatePreInspectionSnapshots" }
    };

    /// <summary>
    /// True when deletions of this entity type are replicated via SyncDeletionLog tombstones.
    /// </summary>
    internal static bool IsHardDeleteTombstoned(Type entityClrType) =>
        JunctionTableNames.ContainsKey(entityClrType);

    /// <summary>
    /// When true, deleted junction entities are not written to SyncDeletionLog.
    /// </summary>
    public bool SuppressDeletionLogging { get; set; }

    /// <summary>
    /// Adds a SyncDeletionLog row for each deleted ISyncable whose exact type is listed, so the
    /// hard delete can replicate.
    /// </summary>
    private void LogJunctionDeletions()
    {
        // Also skipped when sync fields are suppressed, so a suppressed save writes neither sync
        // stamps nor deletion records.
        if (SuppressDeletionLogging || SuppressSyncFieldUpdates)
            return;

        // Materialized with ToList because the loop adds SyncDeletionLogs, which changes the
        // tracker while it is read.
        var deleted = ChangeTracker.Entries<ISyncable>()
            .Where(e => e.State == EntityState.Deleted)
            .ToList();

        foreach (var entry in deleted)
        {
            // Matches the exact runtime type, so a derived or proxy type is not found in the table
            // map.
            if (!JunctionTableNames.TryGetValue(entry.Entity.GetType(), out var tableName))
                continue;

            // A row that never got a SyncId has nothing to refer to on other replicas, so no
            // record is written.
            var syncId = entry.Entity.SyncId;
            if (syncId == Guid.Empty)
                continue;

            SyncDeletionLogs.Add(new SyncDeletionLog
            {
                TableName = tableName,
                DeletedEntitySyncId = syncId,
                DeletedAt = DateTime.UtcNow,
                SyncId = Guid.NewGuid(),
                IsPendingSync = true,
                SyncVersion = 1
            });
        }
    }
    /// <summary>
    /// When true, skip sync field updates (SyncId, IsPendingSync, SyncVersion).
    /// </summary>
    public bool SuppressSyncFieldUpdates { get; set; }

    /// <summary>
    /// Auto-sets sync fields on tracked entities implementing ISyncable before saving.
    /// New entities get a SyncId when missing and start at SyncVersion 1; modified
    /// entities bump their SyncVersion. Entities are queued for sync (IsPendingSync)
    /// unless the context runs in Direct Writer mode, where LastSyncedUtc is stamped instead.
    /// </summary>
    private void UpdateSyncFields()
    {
        if (SuppressSyncFieldUpdates)
            return;

        var now = DateTime.UtcNow;

        var entries = ChangeTracker.Entries<ISyncable>()
            .Where(e => e.State == EntityState.Added || e.State == EntityState.Modified);

        // Read once so every entry in this save follows the same mode.
        var stampDirectWriter = DirectWriterMode;

        foreach (var entry in entries)
        {
            if (entry.State == EntityState.Added)
            {
                if (entry.Entity.SyncId == Guid.Empty)
                    entry.Entity.SyncId = Guid.NewGuid();

                // In Direct Writer mode rows are not queued for sync; LastSyncedUtc is stamped
                // below instead.
                entry.Entity.IsPendingSync = !stampDirectWriter;
                entry.Entity.SyncVersion = 1;
            }
            else if (entry.State == EntityState.Modified)
            {
                entry.Entity.IsPendingSync = !stampDirectWriter;
                // Counts every modified save, so other replicas can tell which copy is newer.
                entry.Entity.SyncVersion++;
            }

            if (stampDirectWriter)
                entry.Entity.LastSyncedUtc = now;
        }
    }

    /// <summary>
    /// Pre-save pipeline shared by SaveChanges and SaveChangesAsync. Records whether
    /// any ISyncable is added, modified or deleted, then logs junction deletions,
    /// timestamps and sync fields.
    /// </summary>
    private void PrepareSaveChanges()
    {
        // Taken before the steps below run, so it reflects only what the caller changed, not the
        // deletion records added next.
        _hasPendingSyncChanges = ChangeTracker.Entries<ISyncable>().Any(e =>
            e.State == EntityState.Added || e.State == EntityState.Modified || e.State == EntityState.Deleted);

        // Must run before UpdateSyncFields, so the SyncDeletionLog rows it adds also get their
        // sync fields.
        LogJunctionDeletions();
        UpdateTimestamps();
        UpdateSyncFields();
    }

    // In Direct Writer mode both overrides save through DirectWriteSyncStamper;
    // otherwise, or when sync field updates are suppressed, they use the plain save.
    public override int SaveChanges()
    {
        PrepareSaveChanges();

        // Same condition as in SaveChangesAsync, so both paths choose the same save route.
        if (!DirectWriterMode || SuppressSyncFieldUpdates)
            return base.SaveChanges();

        // Runs the stamper synchronously by blocking on its task; async: false tells it the
        // delegate completes at once.
        return Services.DirectWriteSyncStamper
            .SaveChangesAsync(
                this,
                _ => Task.FromResult(base.SaveChanges()),
                async: false,
                CancellationToken.None)
            .GetAwaiter()
            .GetResult();
    }

    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        PrepareSaveChanges();

        if (!DirectWriterMode || SuppressSyncFieldUpdates)
            return base.SaveChangesAsync(cancellationToken);

        return Services.DirectWriteSyncStamper.SaveChangesAsync(
            this,
            ct => base.SaveChangesAsync(ct),
            async: true,
            cancellationToken);
    }
}

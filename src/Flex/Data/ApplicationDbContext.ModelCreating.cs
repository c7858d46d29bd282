/*
 * Builds the Entity Framework model for the application database on top of the Identity schema,
 * with several choices driven by whether the active provider is Postgres or SQLite. That flag
 * picks the SQL that fills RowVersion columns, how boolean index filters are written, whether
 * Guids are stored as text, and whether DateTime values are forced to UTC. The body runs in a
 * fixed order: Guid converters, soft-delete filters, relationships, tokens and precisions, then
 * loops that scan the finished model to add sync indexes, DateTime converters and tenant filters.
 * New explicit configuration belongs above those loops.
 */
using Flex.Models;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace Flex.Data;

public partial class ApplicationDbContext : IdentityDbContext<ApplicationUser>
{
    /// <summary>
    /// EF runs this once when it first builds the model for this context type and then reuses the
    /// cached model. Values read here, such as the provider check and TenantScopingEnabled, are
    /// therefore fixed for every later instance that shares that model.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The Identity base class configures the user, role, claim and token tables first. The
        // ApplicationUser relationship declared further down then adds to that configuration
        // instead of being replaced by it.
        base.OnModelCreating(modelBuilder);

        // Determine database provider
        var isPostgres = Database.IsNpgsql();

        // Helper function to get the appropriate random bytes function
        string RandomBytesFunction() => isPostgres ? "gen_random_bytes(8)" : "randomblob(8)";

        // On SQLite, Guid properties are stored as text through GuidToStringConverter.
        // The converter is installed here (rather than via attributes) so domain classes
        // need no EF dependency.
        System.Collections.Generic.Dictionary<string, Type>? sqliteTableClrTypes = null;
        // Runs before any explicit configuration, so it reaches only the Guid properties the model
        // holds at this moment. With the converter, Guid values are written as text and query
        // parameters are converted the same way, so comparisons match stored values.
        if (!isPostgres)
        {
            // Walks every entity type currently in the model, including the Identity types added
            // by the base call.
            foreach (var entity in modelBuilder.Model.GetEntityTypes())
            {
                // GetProperties returns mapped scalar properties, keys and foreign keys included,
                // but not navigations.
                foreach (var property in entity.GetProperties())
                {
                    // Both the plain and the nullable form are matched. EF never passes null to a
                    // value converter, so a null Guid stays null in the column.
                    if (property.ClrType == typeof(Guid) || property.ClrType == typeof(Guid?))
                    {
                        // A new converter is set on each matching property. It converts in both
                        // directions, so reads hand back a Guid again.
                        property.SetValueConverter(new Microsoft.EntityFrameworkCore.Storage.ValueConversion.GuidToStringConverter());
                    }
                }
            }
        }

        // Configure soft-deleted query filters so queries automatically exclude IsDeleted=true
        modelBuilder.Entity<Item>().HasQueryFilter(i => !i.IsDeleted);
        // Like the Item filter above, each of these adds an automatic !IsDeleted predicate to
        // every query that starts at or includes the entity. A soft-deleted row therefore drops
        // out of lists, lookups and Include results unless the query calls IgnoreQueryFilters. The
        // delete behaviors configured later act only on real deletes, not on the flag.
        modelBuilder.Entity<OrganizationModule>().HasQueryFilter(om => !om.IsDeleted);
        modelBuilder.Entity<OutboundTextMessage>().HasQueryFilter(t => !t.IsDeleted);
        modelBuilder.Entity<WebhookSubscription>().HasQueryFilter(s => !s.IsDeleted);
        modelBuilder.Entity<ImportJob>().HasQueryFilter(i => !i.IsDeleted);
        modelBuilder.Entity<ItemTemplate>().HasQueryFilter(it => !it.IsDeleted);

        // JobItem and LaborItem query filters
        modelBuilder.Entity<JobItem>().HasQueryFilter(ji => !ji.IsDeleted);
        // Because these line-item filters also apply inside Include, a Job loaded with its Items
        // or LaborItems navigation carries only rows whose IsDeleted is false.
        modelBuilder.Entity<LaborItem>().HasQueryFilter(li => !li.IsDeleted);
        modelBuilder.Entity<CustomCharge>().HasQueryFilter(cc => !cc.IsDeleted);
        modelBuilder.Entity<ItemTemplateBarcode>().HasQueryFilter(b => !b.IsDeleted);

        // ItemBarcode query filter
        modelBuilder.Entity<ItemBarcode>().HasQueryFilter(b => !b.IsDeleted);

        // SalesOrderItem query filter
        modelBuilder.Entity<SalesOrderItem>().HasQueryFilter(soi => !soi.IsDeleted);

        // Location query filter
        modelBuilder.Entity<Location>()
            .HasQueryFilter(l => !l.IsDeleted);

        // ItemCategory query filter
        modelBuilder.Entity<ItemCategory>()
            .HasQueryFilter(c => !c.IsDeleted);

        // CategoryProperty query filter
        modelBuilder.Entity<CategoryProperty>()
            .HasQueryFilter(cp => !cp.IsDeleted);

        // ItemCategoryAssignment query filter
        modelBuilder.Entity<ItemCategoryAssignment>()
            .HasQueryFilter(ica => !ica.IsDeleted);

        // Scheduling: ScheduleGroup query filter
        modelBuilder.Entity<ScheduleGroup>()
            .HasQueryFilter(g => !g.IsDeleted);

        // Scheduling: ScheduleGroupMember query filter
        modelBuilder.Entity<ScheduleGroupMember>()
            .HasQueryFilter(m => !m.IsDeleted);

        // Scheduling: JobAssignment query filter
        modelBuilder.Entity<JobAssignment>()
            .HasQueryFilter(a => !a.IsDeleted);

        // ItemTemplateCategoryAssignment query filter
        modelBuilder.Entity<ItemTemplateCategoryAssignment>()
            .HasQueryFilter(itca => !itca.IsDeleted);

        // TemplateBuilderPropertyOptionCategory query filter
        modelBuilder.Entity<TemplateBuilderPropertyOptionCategory>()
            .HasQueryFilter(tbpoc => !tbpoc.IsDeleted);

        // ItemTemplatePriceTier query filter
        modelBuilder.Entity<ItemTemplatePriceTier>()
            .HasQueryFilter(t => !t.IsDeleted);

        // The three price-tier entities are filtered independently. Soft-deleting a group does not
        // hide its members or calculations, which each check their own IsDeleted flag.
        modelBuilder.Entity<PriceTierGroup>()
            .HasQueryFilter(g => !g.IsDeleted);

        modelBuilder.Entity<PriceTierGroupMember>()
            .HasQueryFilter(m => !m.IsDeleted);

        modelBuilder.Entity<PriceTierGroupCalculation>()
            .HasQueryFilter(c => !c.IsDeleted);

        // ItemTemplateModifierGroup/Option and JobItemModifierSelection query filters
        modelBuilder.Entity<ItemTemplateModifierGroup>()
            .HasQueryFilter(g => !g.IsDeleted);
        // Options and selections are filtered separately from their group. A query that starts
        // from options still sees options whose group is flagged deleted, as long as the options
        // themselves are not.
        modelBuilder.Entity<ItemTemplateModifierOption>()
            .HasQueryFilter(o => !o.IsDeleted);
        modelBuilder.Entity<JobItemModifierSelection>()
            .HasQueryFilter(s => !s.IsDeleted);

        // Setup ItemChangeLog relationships to avoid cascade delete cycles
        modelBuilder.Entity<ItemChangeLog>()
            .HasOne(l => l.Item)
            .WithMany()
            .HasForeignKey(l => l.ItemId)
            .OnDelete(DeleteBehavior.Restrict)
            .IsRequired(false); // Item could have been deleted

        // Setup ItemTransferItem relationship to avoid cascade delete issues
        modelBuilder.Entity<LocationTransferItem>()
            .HasOne(ti => ti.Item)
            .WithMany()
            .HasForeignKey(ti => ti.ItemId)
            .OnDelete(DeleteBehavior.Restrict)
            .IsRequired(false); // Item could have been deleted

        // Setup Item Hierarchy relationship
        modelBuilder.Entity<Item>()
            .HasMany(i => i.Components)
            .WithOne(i => i.ParentItem)
            .HasForeignKey(i => i.ParentItemId)
            .OnDelete(DeleteBehavior.Restrict);

        // Item.RowVersion token: a db-generated 8-byte random token.
        modelBuilder.Entity<Item>()
            .Property(i => i.RowVersion)
            .IsRequired()
            .IsRowVersion()
            .HasDefaultValueSql(RandomBytesFunction())
            .ValueGeneratedOnAddOrUpdate();

        // Setup ItemBarcode relationships
        modelBuilder.Entity<ItemBarcode>()
            .HasOne(b => b.Item)
            .WithMany(i => i.Barcodes)
            .HasForeignKey(b => b.ItemId)
            .OnDelete(DeleteBehavior.Cascade);

        // The barcode's Organization link is Restrict, so an organization row cannot be
        // hard-deleted while any barcode points at it. The unique index below is filtered on
        // IsDeleted. A soft-deleted barcode therefore frees its item, value and type combination
        // for a new active row.
        modelBuilder.Entity<ItemBarcode>()
            .HasOne(b => b.Organization)
            .WithMany()
            .HasForeignKey(b => b.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // ItemBarcode indexes for search and uniqueness
        // Main lookup index - includes OrganizationId because barcodes are scoped per organization
        modelBuilder.Entity<ItemBarcode>()
            .HasIndex(b => new { b.BarcodeValue, b.Type, b.OrganizationId })
            .HasDatabaseName("IX_ItemBarcode_Value_Type_Organization");

        // Unique constraint on active (non-deleted) barcodes per item
        modelBuilder.Entity<ItemBarcode>()
            .HasIndex(b => new { b.ItemId, b.BarcodeValue, b.Type })
            .IsUnique()
            .HasFilter(isPostgres ? "\"IsDeleted\" = false" : "\"IsDeleted\" = 0")
            .HasDatabaseName("IX_ItemBarcode_Item_Value_Type");

        // Index for listing an item's barcodes
        modelBuilder.Entity<ItemBarcode>()
            .HasIndex(b => b.ItemId)
            .HasDatabaseName("IX_ItemBarcode_ItemId");

        // RowVersion for concurrency
        modelBuilder.Entity<ItemBarcode>()
            .Property(b => b.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        // ItemTemplateBarcode concurrency
        modelBuilder.Entity<ItemTemplateBarcode>()
            .Property(b => b.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        // ItemProperty concurrency
        modelBuilder.Entity<ItemProperty>()
            .Property(p => p.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        // PropertyCalculation concurrency
        modelBuilder.Entity<PropertyCalculation>()
            .Property(p => p.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        // Configure ApplicationUser Organization relationship
        modelBuilder.Entity<ApplicationUser>()
            .HasOne(u => u.Organization)
            .WithMany(o => o.Users)
            .HasForeignKey(u => u.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // The Organization links for Items, Locations and LocationTypes all use Restrict. A hard
        // delete of an organization fails at the database while any of these rows still reference
        // it.
        modelBuilder.Entity<Item>()
            .HasOne(i => i.Organization)
            .WithMany(o => o.Items)
            .HasForeignKey(i => i.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<Location>()
            .HasOne(l => l.Organization)
            .WithMany(o => o.Locations)
            .HasForeignKey(l => l.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // LocationType names no collection back on Organization, so the relationship can be
        // navigated only from the LocationType side.
        modelBuilder.Entity<LocationType>()
            .HasOne(lt => lt.Organization)
            .WithMany()
            .HasForeignKey(lt => lt.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // LocationType RowVersion for concurrency
        modelBuilder.Entity<LocationType>()
            .Property(lt => lt.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        // Setup optional parent-child relationship for Location
        modelBuilder.Entity<Location>()
            .HasOne(l => l.ParentLocation)
            .WithMany(l => l.ChildLocations)
            .HasForeignKey(l => l.ParentLocationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Setup Location to LocationType relationship
        modelBuilder.Entity<Location>()
            .HasOne(l => l.LocationType)
            .WithMany(lt => lt.Locations)
            .HasForeignKey(l => l.LocationTypeId)
            .OnDelete(DeleteBehavior.Restrict);

        // Setup LocationTransferLog to Location relationships
        modelBuilder.Entity<LocationTransferLog>()
            .HasOne(l => l.SourceLocation)
            .WithMany(l => l.SourceTransfers)
            .HasForeignKey(l => l.SourceLocationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Source and destination are two separate foreign keys into Locations, each with its own
        // inverse collection. Both use Restrict, so a location that appears in any transfer log,
        // on either end, cannot be hard-deleted.
        modelBuilder.Entity<LocationTransferLog>()
            .HasOne(l => l.DestinationLocation)
            .WithMany(l => l.DestinationTransfers)
            .HasForeignKey(l => l.DestinationLocationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Configure LocationTransferItem to LocationTransferLog relationship
        modelBuilder.Entity<LocationTransferItem>()
            .HasOne(ti => ti.Transfer)
            .WithMany(t => t.TransferItems)
            .HasForeignKey(ti => ti.LocationTransferLogId)
            .OnDelete(DeleteBehavior.Restrict);

        // Configure LocationTransferItem to Location relationship (optional destination override)
        modelBuilder.Entity<LocationTransferItem>()
            .HasOne(ti => ti.DestinationLocation)
            .WithMany()
            .HasForeignKey(ti => ti.DestinationLocationId)
            .OnDelete(DeleteBehavior.Restrict)
            .IsRequired(false);

        // Configure LocationTransferItem to TransferWaypoint relationship (optional)
        modelBuilder.Entity<LocationTransferItem>()
            .HasOne(ti => ti.DestinationWaypoint)
            .WithMany()
            .HasForeignKey(ti => ti.DestinationWaypointId)
            .OnDelete(DeleteBehavior.Restrict)
            .IsRequired(false);

        // Configure LocationTransferLog to ApplicationUser relationships
        modelBuilder.Entity<LocationTransferLog>()
            .HasOne(l => l.InitiatedBy)
            .WithMany()
            .HasForeignKey(l => l.InitiatedById)
            .OnDelete(DeleteBehavior.Restrict);

        // InitiatedBy and CompletedBy both point at users with Restrict. A user referenced by a
        // transfer in either role blocks that user's hard delete.
        modelBuilder.Entity<LocationTransferLog>()
            .HasOne(l => l.CompletedBy)
            .WithMany()
            .HasForeignKey(l => l.CompletedById)
            .OnDelete(DeleteBehavior.Restrict);

        // Configure LocationTransferLog to Organization relationship
        modelBuilder.Entity<LocationTransferLog>()
            .HasOne(l => l.Organization)
            .WithMany()
            .HasForeignKey(l => l.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Configure LocationTransferLog to Job relationship
        modelBuilder.Entity<LocationTransferLog>()
            .HasOne(l => l.Job)
            .WithMany(j => j.Transfers)
            .HasForeignKey(l => l.JobId)
            .OnDelete(DeleteBehavior.Restrict);

        // Configure TransferApproval relationships
        modelBuilder.Entity<TransferApproval>()
            .HasOne(a => a.Transfer)
            .WithOne(t => t.Approval)
            .HasForeignKey<TransferApproval>(a => a.LocationTransferLogId)
            .OnDelete(DeleteBehavior.Restrict);

        // The Transfer relationship above puts the foreign key on TransferApproval, and EF gives a
        // one-to-one foreign key a unique index, so each transfer log can have at most one
        // approval row. Requester and Approver are independent user references.
        modelBuilder.Entity<TransferApproval>()
            .HasOne(a => a.Requester)
            .WithMany()
            .HasForeignKey(a => a.RequesterId)
            .OnDelete(DeleteBehavior.Restrict);

        // The approver reference follows the same Restrict rule as the requester.
        modelBuilder.Entity<TransferApproval>()
            .HasOne(a => a.Approver)
            .WithMany()
            .HasForeignKey(a => a.ApproverId)
            .OnDelete(DeleteBehavior.Restrict);

        // Precision 18 and scale 2 allow sixteen digits before the point and two after, for
        // example 1234567.89. Postgres enforces this as numeric(18,2) and rounds extra decimals,
        // so 10.005 is stored at two places. SQLite does not enforce declared precision.
        modelBuilder.Entity<TransferApproval>()
            .Property(a => a.TransferValue)
            .HasPrecision(18, 2);

        // Configure PropertyCalculation relationship
        modelBuilder.Entity<PropertyCalculation>()
            .HasOne(pc => pc.Property)
            .WithMany(p => p.Calculations)
            .HasForeignKey(pc => pc.ItemPropertyId);

        // Configure ReferenceTable relationships
        modelBuilder.Entity<ReferenceTable>()
            .HasOne(rt => rt.Organization)
            .WithMany()
            .HasForeignKey(rt => rt.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Index on Type and Key for faster lookups
        modelBuilder.Entity<ReferenceTable>()
            .HasIndex(rt => new { rt.Type, rt.Key, rt.OrganizationId });

        // GlobalVariable relationships and indexes
        modelBuilder.Entity<GlobalVariable>()
            .HasOne(gv => gv.Organization)
            .WithMany()
            .HasForeignKey(gv => gv.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);
            
        // The index is unique per organization, not globally. Two organizations may each define a
        // variable with the same Name, but a second insert of the same (organization, name) pair
        // fails at the database.
        modelBuilder.Entity<GlobalVariable>()
            .HasIndex(gv => new { gv.OrganizationId, gv.Name })
            .IsUnique()
            .HasDatabaseName("IX_GlobalVariable_Organization_Name");

        // GlobalVariable decimal precision
        modelBuilder.Entity<GlobalVariable>()
            .Property(gv => gv.Value)
            .HasPrecision(18, 6);

        // BundleTemplate relationships
        modelBuilder.Entity<BundleTemplate>()
            .HasOne(bt => bt.Organization)
            .WithMany()
            .HasForeignKey(bt => bt.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // BundleTemplateItem relationships
        modelBuilder.Entity<BundleTemplateItem>()
            .HasOne(bti => bti.BundleTemplate)
            .WithMany(bt => bt.Items)
            .HasForeignKey(bti => bti.BundleTemplateId)
            .OnDelete(DeleteBehavior.Cascade);

        // This self-reference nests bundle template items. With Restrict, child items must be
        // removed or re-parented before their parent item row is hard-deleted.
        modelBuilder.Entity<BundleTemplateItem>()
            .HasOne(bti => bti.ParentTemplateItem)
            .WithMany(bti => bti.ChildItems)
            .HasForeignKey(bti => bti.ParentTemplateItemId)
            .OnDelete(DeleteBehavior.Restrict);

        // The ItemTemplate and Category links from a bundle template item are Restrict. A template
        // or category that any bundle template item references cannot be hard-deleted.
        modelBuilder.Entity<BundleTemplateItem>()
            .HasOne(bti => bti.ItemTemplate)
            .WithMany()
            .HasForeignKey(bti => bti.ItemTemplateId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<BundleTemplateItem>()
            .HasOne(bti => bti.Category)
            .WithMany()
            .HasForeignKey(bti => bti.CategoryId)
            .OnDelete(DeleteBehavior.Restrict);

        // ItemProperty relationship to BundleTemplateItem
        modelBuilder.Entity<ItemProperty>()
            .HasOne(ip => ip.BundleTemplateItem)
            .WithMany(bti => bti.Properties)
            .HasForeignKey(ip => ip.BundleTemplateItemId)
            .OnDelete(DeleteBehavior.Cascade);

        // Bundle relationships
        modelBuilder.Entity<Bundle>()
            .HasOne(b => b.Organization)
            .WithMany()
            .HasForeignKey(b => b.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // A bundle holds Restrict links to its location and to the template it was built from, so
        // neither can be hard-deleted while bundles reference them.
        modelBuilder.Entity<Bundle>()
            .HasOne(b => b.Location)
            .WithMany()
            .HasForeignKey(b => b.LocationId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<Bundle>()
            .HasOne(b => b.BundleTemplate)
            .WithMany()
            .HasForeignKey(b => b.BundleTemplateId)
            .OnDelete(DeleteBehavior.Restrict);

        // Item to Bundle relationship
        modelBuilder.Entity<Item>()
            .HasOne(i => i.Bundle)
            .WithMany(b => b.Items)
            .HasForeignKey(i => i.BundleId)
            .OnDelete(DeleteBehavior.Restrict);
        // Bundles get their soft-delete filter here, next to their relationships, and it behaves
        // the same as the filters at the top.
        modelBuilder.Entity<Bundle>()
            .HasQueryFilter(b => !b.IsDeleted);

        // ItemProperty indexes to avoid duplicate key issues
        modelBuilder.Entity<ItemProperty>()
            .HasIndex(p => new { p.ItemId, p.PropertyName })
            .HasFilter("\"ItemId\" IS NOT NULL")
            .IsUnique();

        // Each owner column has its own unique (owner, PropertyName) index, filtered to rows where
        // that owner is set. A name may repeat across owners but not within one owner. For
        // example, an item-owned "Color" and a bundle-template-item-owned "Color" do not collide,
        // but two "Color" rows for one item do.
        modelBuilder.Entity<ItemProperty>()
            .HasIndex(p => new { p.BundleTemplateItemId, p.PropertyName })
            .HasFilter("\"BundleTemplateItemId\" IS NOT NULL")
            .IsUnique();

        // TransferTemplate Configurations
        modelBuilder.Entity<TransferTemplate>()
            .HasOne(tt => tt.Organization)
            .WithMany()
            .HasForeignKey(tt => tt.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // A transfer template references its source and destination locations, a bundle template
        // and a kit, all with Restrict. Each referenced row stays undeletable while a template
        // points at it.
        modelBuilder.Entity<TransferTemplate>()
            .HasOne(tt => tt.SourceLocation)
            .WithMany()
            .HasForeignKey(tt => tt.SourceLocationId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<TransferTemplate>()
            .HasOne(tt => tt.DestinationLocation)
            .WithMany()
            .HasForeignKey(tt => tt.DestinationLocationId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<TransferTemplate>()
            .HasOne(tt => tt.BundleTemplate)
            .WithMany()
            .HasForeignKey(tt => tt.BundleTemplateId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<TransferTemplate>()
            .HasOne(tt => tt.Kit)
            .WithMany()
            .HasForeignKey(tt => tt.KitId)
            .OnDelete(DeleteBehavior.Restrict);

        // ItemCategory relationships
        modelBuilder.Entity<ItemCategory>()
            .HasOne(ic => ic.Organization)
            .WithMany()
            .HasForeignKey(ic => ic.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // This self-reference forms a category tree. With Restrict, child categories must be moved
        // or deleted before their parent category can be hard-deleted.
        modelBuilder.Entity<ItemCategory>()
            .HasOne(ic => ic.ParentCategory)
            .WithMany(ic => ic.ChildCategories)
            .HasForeignKey(ic => ic.ParentCategoryId)
            .OnDelete(DeleteBehavior.Restrict);

        // ItemCategory RowVersion for concurrency
        modelBuilder.Entity<ItemCategory>()
            .Property(ic => ic.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        // CategoryProperty relationships
        modelBuilder.Entity<CategoryProperty>()
            .HasOne(cp => cp.Category)
            .WithMany(ic => ic.Properties)
            .HasForeignKey(cp => cp.CategoryId)
            .OnDelete(DeleteBehavior.Cascade);

        // ItemCategoryAssignment many-to-many relationship (Item ↔ ItemCategory)
        modelBuilder.Entity<Item>()
            .HasMany(i => i.Categories)
            .WithMany(ic => ic.Items)
            .UsingEntity<ItemCategoryAssignment>(
                j => j
                    .HasOne(a => a.Category)
                    .WithMany()
                    .HasForeignKey(a => a.CategoryId),
                j => j
                    .HasOne(a => a.Item)
                    .WithMany()
                    .HasForeignKey(a => a.ItemId),
                j =>
                {
                    // The join table name is set explicitly rather than derived from the entity
                    // name.
                    j.ToTable("ItemCategoryAssignments");
                    // The join row has its own Id key rather than a composite key of the two
                    // foreign keys. Uniqueness of the pair therefore comes from the index below,
                    // not from the primary key.
                    j.HasKey(a => a.Id);
                    // A unique SyncId stops the same synced assignment from being inserted twice.
                    // Because this index covers SyncId alone, the generic SyncId loop near the end
                    // adds no second one.
                    j.HasIndex(a => a.SyncId).IsUnique();
                    // This index is not filtered on IsDeleted. A second (item, category) row fails
                    // even when the first row is soft-deleted and hidden from queries.
                    j.HasIndex(a => new { a.ItemId, a.CategoryId }).IsUnique();
                });

        // ItemTemplate single category relationship
        // One-to-many: Category -> ItemTemplates
        modelBuilder.Entity<ItemTemplate>()
            .HasOne(it => it.Category)
            .WithMany()
            .HasForeignKey(it => it.CategoryId)
            .OnDelete(DeleteBehavior.SetNull);

        // ItemTemplateCategoryAssignment many-to-many relationship (ItemTemplate ↔ ItemCategory)
        modelBuilder.Entity<ItemTemplate>()
            .HasMany(it => it.Categories)
            .WithMany(ic => ic.ItemTemplates)
            .UsingEntity<ItemTemplateCategoryAssignment>(
                j => j
                    .HasOne(a => a.Category)
                    .WithMany()
                    .HasForeignKey(a => a.CategoryId),
                j => j
                    .HasOne(a => a.ItemTemplate)
                    .WithMany()
                    .HasForeignKey(a => a.ItemTemplateId),
                j =>
                {
                    // This join has the same shape as the item assignment join: an explicit table
                    // name, its own Id key, a unique SyncId and a unique pair.
                    j.ToTable("ItemTemplateCategoryAssignments");
                    j.HasKey(a => a.Id);
                    j.HasIndex(a => a.SyncId).IsUnique();
                    // Also unfiltered. Reusing a (template, category) pair means restoring or
                    // hard-deleting the old row, because inserting a new one conflicts.
                    j.HasIndex(a => new { a.ItemTemplateId, a.CategoryId }).IsUnique();
                });

        // Kit relationships
        modelBuilder.Entity<Kit>()
            .HasOne(k => k.Organization)
            .WithMany()
            .HasForeignKey(k => k.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // As with every RowVersion block here, the column becomes a concurrency token. EF adds the
        // originally loaded value to the WHERE clause of each UPDATE and DELETE, and throws
        // DbUpdateConcurrencyException when no row matches instead of overwriting another writer's
        // change. HasDefaultValueSql fills eight random bytes on insert; on Postgres,
        // gen_random_bytes comes from the pgcrypto extension. ValueGeneratedOnAddOrUpdate makes EF
        // read the stored value back after inserts and updates.
        modelBuilder.Entity<Kit>()
            .Property(k => k.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        // ItemTemplate relationships
        modelBuilder.Entity<ItemTemplate>()
            .HasOne(t => t.Organization)
            .WithMany()
            .HasForeignKey(t => t.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // TransferWaypoint relationships
        modelBuilder.Entity<TransferWaypoint>()
            .HasOne(w => w.Transfer)
            .WithMany(t => t.Waypoints)
            .HasForeignKey(w => w.LocationTransferLogId)
            .OnDelete(DeleteBehavior.Cascade);

        // Each waypoint cascades away with its transfer. Its Location link is Restrict, so a
        // location used as any waypoint cannot be hard-deleted.
        modelBuilder.Entity<TransferWaypoint>()
            .HasOne(w => w.Location)
            .WithMany()
            .HasForeignKey(w => w.LocationId)
            .OnDelete(DeleteBehavior.Restrict);

        // CurrentWaypoint points from the transfer back to one of its waypoints. With Restrict,
        // hard-deleting that waypoint fails while a transfer still names it as current, so the
        // pointer must be cleared or moved first.
        modelBuilder.Entity<LocationTransferLog>()
            .HasOne(t => t.CurrentWaypoint)
            .WithMany()
            .HasForeignKey(t => t.CurrentWaypointId)
            .OnDelete(DeleteBehavior.Restrict);

        // TransferTemplateWaypoint relationships
        modelBuilder.Entity<TransferTemplateWaypoint>()
            .HasOne(w => w.TransferTemplate)
            .WithMany(t => t.Waypoints)
            .HasForeignKey(w => w.TransferTemplateId)
            .OnDelete(DeleteBehavior.Cascade);

        // Template waypoints mirror live ones: they cascade with their template and keep a
        // Restrict link to their location.
        modelBuilder.Entity<TransferTemplateWaypoint>()
            .HasOne(w => w.Location)
            .WithMany()
            .HasForeignKey(w => w.LocationId)
            .OnDelete(DeleteBehavior.Restrict);

        // ItemTemplate RowVersion for concurrency
        modelBuilder.Entity<ItemTemplate>()
            .Property(t => t.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        // ItemTemplateProperty relationships
        modelBuilder.Entity<ItemTemplateProperty>()
            .HasOne(p => p.ItemTemplate)
            .WithMany(t => t.Properties)
            .HasForeignKey(p => p.ItemTemplateId)
            .OnDelete(DeleteBehavior.Cascade);

        // Item Kit Relationships
        modelBuilder.Entity<Item>()
            .HasOne(i => i.Template)
            .WithMany()
            .HasForeignKey(i => i.TemplateId)
            .OnDelete(DeleteBehavior.Restrict);

        // Kit items cascade with their kit. The self-reference below is Restrict, so a hard delete
        // of a single kit item that has children fails unless the children go first.
        modelBuilder.Entity<KitItem>()
            .HasOne(ki => ki.Kit)
            .WithMany(k => k.Items)
            .HasForeignKey(ki => ki.KitId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<KitItem>()
            .HasOne(ki => ki.ParentKitItem)
            .WithMany(ki => ki.ChildItems)
            .HasForeignKey(ki => ki.ParentKitItemId)
            .OnDelete(DeleteBehavior.Restrict);

        // The Category and ItemTemplate links from a kit item are Restrict. Categories and
        // templates in use by a kit stay undeletable.
        modelBuilder.Entity<KitItem>()
            .HasOne(ki => ki.Category)
            .WithMany()
            .HasForeignKey(ki => ki.CategoryId)
            .OnDelete(DeleteBehavior.Restrict);

        // Properties owned by a kit item are deleted with it. The filtered unique index below
        // keeps property names distinct within each kit item.
        modelBuilder.Entity<ItemProperty>()
            .HasOne(ip => ip.KitItem)
            .WithMany(ki => ki.Properties)
            .HasForeignKey(ip => ip.KitItemId)
            .OnDelete(DeleteBehavior.Cascade);

        // Filtered to rows that have a KitItemId, like the Item and BundleTemplateItem indexes
        // above, so properties owned by items or bundle template items fall outside this index.
        modelBuilder.Entity<ItemProperty>()
            .HasIndex(p => new { p.KitItemId, p.PropertyName })
            .HasFilter("\"KitItemId\" IS NOT NULL")
            .IsUnique();

        modelBuilder.Entity<KitItem>()
            .HasOne(ki => ki.ItemTemplate)
            .WithMany()
            .HasForeignKey(ki => ki.ItemTemplateId)
            .OnDelete(DeleteBehavior.Restrict);

        // CustomRole relationships
        modelBuilder.Entity<CustomRole>()
            .HasOne(cr => cr.Organization)
            .WithMany()
            .HasForeignKey(cr => cr.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // CreatedBy links a role to a user with Restrict. That user cannot be hard-deleted while
        // the role exists.
        modelBuilder.Entity<CustomRole>()
            .HasOne(cr => cr.CreatedBy)
            .WithMany()
            .HasForeignKey(cr => cr.CreatedById)
            .OnDelete(DeleteBehavior.Restrict);

        // CustomRole RowVersion for concurrency
        modelBuilder.Entity<CustomRole>()
            .Property(cr => cr.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        // PropertyCalculation relationship to ItemTemplateProperty
        modelBuilder.Entity<PropertyCalculation>()
            .HasOne(pc => pc.TemplateProperty)
            .WithMany(p => p.Calculations)
            .HasForeignKey(pc => pc.ItemTemplatePropertyId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Cascade);

        // Customer relationships
        modelBuilder.Entity<Customer>()
            .HasOne(c => c.Organization)
            .WithMany()
            .HasForeignKey(c => c.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Customer RowVersion for concurrency
        modelBuilder.Entity<Customer>()
            .Property(c => c.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        // Job relationships
        modelBuilder.Entity<Job>()
            .HasOne(j => j.Organization)
            .WithMany()
            .HasForeignKey(j => j.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // A customer with any jobs cannot be hard-deleted. Jobs is the inverse collection on
        // Customer.
        modelBuilder.Entity<Job>()
            .HasOne(j => j.Customer)
            .WithMany(c => c.Jobs)
            .HasForeignKey(j => j.CustomerId)
            .OnDelete(DeleteBehavior.Restrict);

        // Each job references a status definition row. With Restrict, a status definition in use
        // by any job cannot be hard-deleted.
        modelBuilder.Entity<Job>()
            .HasOne(j => j.JobStatusDefinition)
            .WithMany()
            .HasForeignKey(j => j.JobStatusDefinitionId)
            .OnDelete(DeleteBehavior.Restrict);

        // Scheduling: ScheduleGroup
        modelBuilder.Entity<ScheduleGroup>(e =>
        {
            // Inside this builder lambda every call configures ScheduleGroup, so the statements
            // leave out the entity type.
            e.HasOne(g => g.Organization)
                .WithMany()
                .HasForeignKey(g => g.OrganizationId)
                .OnDelete(DeleteBehavior.Restrict);

            // Groups nest through ParentGroupId. A parent with child groups cannot be hard-deleted
            // until the children are removed or re-parented.
            e.HasOne(g => g.ParentGroup)
                .WithMany(g => g.ChildGroups)
                .HasForeignKey(g => g.ParentGroupId)
                .OnDelete(DeleteBehavior.Restrict);

            // Because of this explicit unique SyncId index, the generic SyncId loop at the end
            // skips ScheduleGroup.
            e.HasIndex(g => g.SyncId).IsUnique();
            // This composite index has EF's default name. On SQLite the pending-sync loop later
            // still adds its own filtered index, because it looks only for its own index name.
            e.HasIndex(g => new { g.OrganizationId, g.IsPendingSync });
            // Supports listing siblings in order: the rows of one organization under one parent,
            // sorted by DisplayOrder.
            e.HasIndex(g => new { g.OrganizationId, g.ParentGroupId, g.DisplayOrder });
        });

        // Scheduling: ScheduleGroupMember
        modelBuilder.Entity<ScheduleGroupMember>(e =>
        {
            // Memberships cascade both with their group and with their user. Hard-deleting either
            // one removes the membership rows.
            e.HasOne(m => m.ScheduleGroup)
                .WithMany(g => g.Members)
                .HasForeignKey(m => m.ScheduleGroupId)
                .OnDelete(DeleteBehavior.Cascade);

            e.HasOne(m => m.User)
                .WithMany()
                .HasForeignKey(m => m.UserId)
                .OnDelete(DeleteBehavior.Cascade);

            e.HasIndex(m => m.SyncId).IsUnique();
            e.HasIndex(m => new { m.OrganizationId, m.IsPendingSync });
            // This index is not unique, so the database itself allows the same user in one group
            // more than once.
            e.HasIndex(m => new { m.ScheduleGroupId, m.UserId });
        });

        // Scheduling: JobAssignment
        modelBuilder.Entity<JobAssignment>(e =>
        {
            // Assignments cascade with their job. The User link is Restrict, so a user with any
            // assignment cannot be hard-deleted.
            e.HasOne(a => a.Job)
                .WithMany(j => j.Assignments)
                .HasForeignKey(a => a.JobId)
                .OnDelete(DeleteBehavior.Cascade);

            e.HasOne(a => a.User)
                .WithMany()
                .HasForeignKey(a => a.UserId)
                .OnDelete(DeleteBehavior.Restrict);

            // SetNull clears ScheduleGroupId when the group is hard-deleted, which needs a
            // nullable column. The assignment row itself remains.
            e.HasOne(a => a.ScheduleGroup)
                .WithMany()
                .HasForeignKey(a => a.ScheduleGroupId)
                .OnDelete(DeleteBehavior.SetNull);

            e.HasIndex(a => a.SyncId).IsUnique();
            e.HasIndex(a => new { a.OrganizationId, a.IsPendingSync });
            // These non-unique indexes support queries that filter by job and then user, and by
            // organization and then user.
            e.HasIndex(a => new { a.JobId, a.UserId });
            e.HasIndex(a => new { a.OrganizationId, a.UserId });
        });

        // JobStatusDefinition relationships
        modelBuilder.Entity<JobStatusDefinition>()
            .HasOne(jsd => jsd.Organization)
            .WithMany()
            .HasForeignKey(jsd => jsd.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Index for efficient querying by organization and display order
        modelBuilder.Entity<JobStatusDefinition>()
            .HasIndex(jsd => new { jsd.OrganizationId, jsd.DisplayOrder });

        // OrganizationModule configuration
        modelBuilder.Entity<OrganizationModule>()
            .HasOne(om => om.Organization)
            .WithMany()
            .HasForeignKey(om => om.OrganizationId)
            .OnDelete(DeleteBehavior.Cascade);

        // Allows one row per module key within an organization. A second insert of the same pair
        // fails even when the first row is soft-deleted, because the index has no filter.
        modelBuilder.Entity<OrganizationModule>()
            .HasIndex(om => new { om.OrganizationId, om.ModuleKey })
            .IsUnique();
        // SyncId is declared unique here as well, so the generic SyncId loop adds nothing for this
        // entity.
        modelBuilder.Entity<OrganizationModule>()
            .HasIndex(om => om.SyncId)
            .IsUnique();

        // Decimal precision for pricing
        modelBuilder.Entity<OrganizationModule>()
            .Property(om => om.MonthlyPrice)
            .HasPrecision(18, 2);

        // OutboundTextMessage configuration
        modelBuilder.Entity<OutboundTextMessage>()
            .HasOne(t => t.Organization)
            .WithMany()
            .HasForeignKey(t => t.OrganizationId)
            .OnDelete(DeleteBehavior.Cascade);

        // Messages cascade with their organization. A hard delete of the linked job or customer
        // only nulls JobId or CustomerId, and the message remains.
        modelBuilder.Entity<OutboundTextMessage>()
            .HasOne(t => t.Job)
            .WithMany()
            .HasForeignKey(t => t.JobId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<OutboundTextMessage>()
            .HasOne(t => t.Customer)
            .WithMany()
            .HasForeignKey(t => t.CustomerId)
            .OnDelete(DeleteBehavior.SetNull);

        // Indexes for outbound text lookup
        modelBuilder.Entity<OutboundTextMessage>()
            .HasIndex(t => new { t.OrganizationId, t.JobId, t.RequestedUtc });
        // This index serves lookups by organization and status. The one above orders one job's
        // messages by RequestedUtc within an organization.
        modelBuilder.Entity<OutboundTextMessage>()
            .HasIndex(t => new { t.OrganizationId, t.Status });
        modelBuilder.Entity<OutboundTextMessage>()
            .HasIndex(t => t.SyncId).IsUnique();

        // ApiKey configuration
        modelBuilder.Entity<ApiKey>()
            .HasOne(k => k.Organization)
            .WithMany()
            .HasForeignKey(k => k.OrganizationId)
            .OnDelete(DeleteBehavior.Cascade);

        // Prefix is indexed but not unique, so a lookup by prefix may return several key rows.
        modelBuilder.Entity<ApiKey>().HasIndex(k => k.Prefix);
        // Pairs organization with RevokedUtc, so listing an organization's keys and telling
        // revoked keys from active ones can use the index.
        modelBuilder.Entity<ApiKey>().HasIndex(k => new { k.OrganizationId, k.RevokedUtc });
        modelBuilder.Entity<ApiKey>().HasIndex(k => k.SyncId).IsUnique();

        // ApiRequestLog: keyed by org + time window for retention / purge jobs
        modelBuilder.Entity<ApiRequestLog>().HasIndex(l => l.TimestampUtc);
        // TimestampUtc alone serves time-range scans across all organizations. The composite index
        // serves the same range within one organization.
        modelBuilder.Entity<ApiRequestLog>().HasIndex(l => new { l.OrganizationId, l.TimestampUtc });

        // ApiIdempotencyRecord: composite-unique on (ApiKeyId, IdempotencyKey)
        // so two keys can use the same key namespace independently.
        modelBuilder.Entity<ApiIdempotencyRecord>()
            .HasOne(r => r.ApiKey)
            .WithMany()
            .HasForeignKey(r => r.ApiKeyId)
            .OnDelete(DeleteBehavior.Cascade);
        // Records cascade away with their ApiKey. With the unique pair, key "abc" used once by
        // ApiKey 1 and once by ApiKey 2 gives two valid rows, while using it twice under ApiKey 1
        // fails on insert.
        modelBuilder.Entity<ApiIdempotencyRecord>()
            .HasIndex(r => new { r.ApiKeyId, r.IdempotencyKey })
            .IsUnique();
        // Supports range scans by creation time, such as selecting records older than a cutoff.
        modelBuilder.Entity<ApiIdempotencyRecord>().HasIndex(r => r.CreatedUtc);

        // WebhookSubscription configuration
        modelBuilder.Entity<WebhookSubscription>()
            .HasOne(s => s.Organization)
            .WithMany()
            .HasForeignKey(s => s.OrganizationId)
            .OnDelete(DeleteBehavior.Cascade);

        // Lets an organization's active subscriptions be found without scanning its inactive ones.
        modelBuilder.Entity<WebhookSubscription>()
            .HasIndex(s => new { s.OrganizationId, s.IsActive });
        modelBuilder.Entity<WebhookSubscription>().HasIndex(s => s.SyncId).IsUnique();

        // WebhookDelivery indexes for delivery aging + retry queries
        modelBuilder.Entity<WebhookDelivery>()
            .HasIndex(d => new { d.OrganizationId, d.CreatedUtc });
        // (Success, AttemptCount) supports finding failed deliveries by attempt count. CreatedUtc
        // alone supports aging across all organizations.
        modelBuilder.Entity<WebhookDelivery>()
            .HasIndex(d => new { d.Success, d.AttemptCount });
        modelBuilder.Entity<WebhookDelivery>()
            .HasIndex(d => d.CreatedUtc);

        // Job Site Location relationship (one-to-one)
        modelBuilder.Entity<Job>()
            .HasOne(j => j.JobSiteLocation)
            .WithOne(l => l.Job)
            .HasForeignKey<Job>(j => j.JobSiteLocationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Job RowVersion for concurrency
        modelBuilder.Entity<Job>()
            .Property(j => j.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        // JobItem relationships
        modelBuilder.Entity<JobItem>()
            .HasOne(ji => ji.Job)
            .WithMany(j => j.Items)
            .HasForeignKey(ji => ji.JobId)
            .OnDelete(DeleteBehavior.Cascade);

        // Job items cascade with their job. Their ItemTemplate and ActualItem links are Restrict,
        // so neither can be hard-deleted while any job item points to it.
        modelBuilder.Entity<JobItem>()
            .HasOne(ji => ji.ItemTemplate)
            .WithMany()
            .HasForeignKey(ji => ji.ItemTemplateId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<JobItem>()
            .HasOne(ji => ji.ActualItem)
            .WithMany()
            .HasForeignKey(ji => ji.ActualItemId)
            .OnDelete(DeleteBehavior.Restrict);

        // LaborItem relationships
        modelBuilder.Entity<LaborItem>()
            .HasOne(li => li.Job)
            .WithMany(j => j.LaborItems)
            .HasForeignKey(li => li.JobId)
            .OnDelete(DeleteBehavior.Cascade);

        // Labor lines cascade with their job but hold Restrict links to their task template, labor
        // rate and technician user.
        modelBuilder.Entity<LaborItem>()
            .HasOne(li => li.TaskTemplate)
            .WithMany()
            .HasForeignKey(li => li.TaskTemplateId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<LaborItem>()
            .HasOne(li => li.LaborRate)
            .WithMany()
            .HasForeignKey(li => li.LaborRateId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<LaborItem>()
            .HasOne(li => li.Technician)
            .WithMany()
            .HasForeignKey(li => li.TechnicianId)
            .OnDelete(DeleteBehavior.Restrict);
        
        // Estimate options and their materials, labor and charges form a cascade chain.
        // Hard-deleting a job removes its options, and each option removes its own children.
        modelBuilder.Entity<JobEstimateOption>()
            .HasOne(o => o.Job)
            .WithMany(j => j.EstimateOptions)
            .HasForeignKey(o => o.JobId)
            .OnDelete(DeleteBehavior.Cascade);

        // SelectedOption points from a job back to one of its options with Restrict. An option
        // that a job has selected cannot be hard-deleted on its own until SelectedOptionId is
        // cleared.
        modelBuilder.Entity<Job>()
            .HasOne(j => j.SelectedOption)
            .WithMany()
            .HasForeignKey(j => j.SelectedOptionId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<JobEstimateOptionMaterial>()
            .HasOne(m => m.EstimateOption)
            .WithMany(o => o.Materials)
            .HasForeignKey(m => m.EstimateOptionId)
            .OnDelete(DeleteBehavior.Cascade);

        // Estimate material and labor lines keep Restrict links to the template or labor rate they
        // reference.
        modelBuilder.Entity<JobEstimateOptionMaterial>()
            .HasOne(m => m.ItemTemplate)
            .WithMany()
            .HasForeignKey(m => m.ItemTemplateId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<JobEstimateOptionLabor>()
            .HasOne(l => l.EstimateOption)
            .WithMany(o => o.LaborItems)
            .HasForeignKey(l => l.EstimateOptionId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<JobEstimateOptionLabor>()
            .HasOne(l => l.LaborRate)
            .WithMany()
            .HasForeignKey(l => l.LaborRateId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<JobEstimateOptionCharge>()
            .HasOne(c => c.EstimateOption)
            .WithMany(o => o.CustomCharges)
            .HasForeignKey(c => c.EstimateOptionId)
            .OnDelete(DeleteBehavior.Cascade);

        // TaskTemplate Labor Rate Configurations
        modelBuilder.Entity<TaskTemplateLaborRate>()
            .HasOne(tlr => tlr.TaskTemplate)
            .WithMany(tt => tt.LaborRates)
            .HasForeignKey(tlr => tlr.TaskTemplateId)
            .OnDelete(DeleteBehavior.Cascade);

        // The join between task templates and labor rates cascades from the task template side but
        // not from the labor rate side.
        modelBuilder.Entity<TaskTemplateLaborRate>()
            .HasOne(tlr => tlr.LaborRate)
            .WithMany()
            .HasForeignKey(tlr => tlr.LaborRateId)
            .OnDelete(DeleteBehavior.Restrict);

        // Decimal precision for new financial fields
        modelBuilder.Entity<Customer>()
            .Property(c => c.CreditLimit)
            .HasPrecision(18, 2);

        // The customer balance fields share the 18,2 money shape, so a value such as 2500.75
        // round-trips with two decimal places on Postgres.
        modelBuilder.Entity<Customer>()
            .Property(c => c.CurrentBalance)
            .HasPrecision(18, 2);

        modelBuilder.Entity<Customer>()
            .Property(c => c.StoreCreditBalance)
            .HasPrecision(18, 2);

        // Payment relationships
        modelBuilder.Entity<Payment>()
            .HasOne(p => p.Customer)
            .WithMany()
            .HasForeignKey(p => p.CustomerId)
            .OnDelete(DeleteBehavior.Restrict);

        // Every Payment link is Restrict. The customer, organization, invoice, job, sales order
        // and processing user each stay undeletable while a payment references them.
        modelBuilder.Entity<Payment>()
            .HasOne(p => p.Organization)
            .WithMany()
            .HasForeignKey(p => p.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<Payment>()
            .HasOne(p => p.Invoice)
            .WithMany()
            .HasForeignKey(p => p.InvoiceId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<Payment>()
            .HasOne(p => p.Job)
            .WithMany()
            .HasForeignKey(p => p.JobId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<Payment>()
            .HasOne(p => p.SalesOrder)
            .WithMany()
            .HasForeignKey(p => p.SalesOrderId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<Payment>()
            .HasOne(p => p.ProcessedBy)
            .WithMany()
            .HasForeignKey(p => p.ProcessedById)
            .OnDelete(DeleteBehavior.Restrict);

        // Payment self-reference for refunds
        modelBuilder.Entity<Payment>()
            .HasOne(p => p.RefundedPayment)
            .WithMany(p => p.Refunds)
            .HasForeignKey(p => p.RefundedPaymentId)
            .OnDelete(DeleteBehavior.Restrict);

        // Decimal precision for financial fields
        modelBuilder.Entity<Payment>()
            .Property(p => p.Amount)
            .HasPrecision(18, 2);

        // Decimal precision for similarity score
        modelBuilder.Entity<ItemTemplateSimilarity>()
            .Property(s => s.SimilarityScore)
            .HasPrecision(5, 4);

        // Decimal precision for Job financial fields
        modelBuilder.Entity<Job>()
            .Property(j => j.EstimatedMaterialCost)
            .HasPrecision(18, 2);

        // The job cost and price fields all use 18,2, matching the other money columns.
        modelBuilder.Entity<Job>()
            .Property(j => j.EstimatedLaborCost)
            .HasPrecision(18, 2);

        modelBuilder.Entity<Job>()
            .Property(j => j.ActualMaterialCost)
            .HasPrecision(18, 2);

        modelBuilder.Entity<Job>()
            .Property(j => j.ActualLaborCost)
            .HasPrecision(18, 2);

        modelBuilder.Entity<Job>()
            .Property(j => j.MaterialPrice)
            .HasPrecision(18, 2);

        modelBuilder.Entity<Job>()
            .Property(j => j.LaborPrice)
            .HasPrecision(18, 2);

        modelBuilder.Entity<Job>()
            .Property(j => j.CustomChargesTotal)
            .HasPrecision(18, 2);

        // Percent columns use 5,2, so a value like 12.50 fits and 999.99 is the largest Postgres
        // accepts.
        modelBuilder.Entity<Job>()
            .Property(j => j.DiscountPercent)
            .HasPrecision(5, 2);

        modelBuilder.Entity<Job>()
            .Property(j => j.DiscountAmount)
            .HasPrecision(18, 2);

        modelBuilder.Entity<Job>()
            .Property(j => j.DownPaymentAmount)
            .HasPrecision(18, 2);

        // Decimal precision for JobItem financial fields
        modelBuilder.Entity<JobItem>()
            .Property(ji => ji.UnitCost)
            .HasPrecision(18, 2);

        // Job item unit cost and unit price use the same 18,2 shape as the job-level money fields.
        modelBuilder.Entity<JobItem>()
            .Property(ji => ji.UnitPrice)
            .HasPrecision(18, 2);

        modelBuilder.Entity<JobItem>()
            .Property(ji => ji.DiscountPercent)
            .HasPrecision(5, 2);

        modelBuilder.Entity<JobItem>()
            .Property(ji => ji.DiscountAmount)
            .HasPrecision(18, 2);

        // Decimal precision for LaborItem fields
        modelBuilder.Entity<LaborItem>()
            .Property(li => li.EstimatedHours)
            .HasPrecision(8, 2);

        // Hours use 8,2, allowing up to 999999.99. For example, 7.5 hours is stored as 7.50.
        modelBuilder.Entity<LaborItem>()
            .Property(li => li.ActualHours)
            .HasPrecision(8, 2);

        modelBuilder.Entity<LaborItem>()
            .Property(li => li.CustomerRate)
            .HasPrecision(18, 2);

        modelBuilder.Entity<LaborItem>()
            .Property(li => li.EmployeeCost)
            .HasPrecision(18, 2);

        // OverheadFactor and the discount percent use 5,2, so a factor like 1.35 is kept to two
        // decimal places.
        modelBuilder.Entity<LaborItem>()
            .Property(li => li.OverheadFactor)
            .HasPrecision(5, 2);

        modelBuilder.Entity<LaborItem>()
            .Property(li => li.DiscountPercent)
            .HasPrecision(5, 2);

        modelBuilder.Entity<LaborItem>()
            .Property(li => li.DiscountAmount)
            .HasPrecision(18, 2);

        // Decimal precision for JobEstimateOptionMaterial
        modelBuilder.Entity<JobEstimateOptionMaterial>()
            .Property(m => m.UnitCost)
            .HasPrecision(18, 2);

        modelBuilder.Entity<JobEstimateOptionMaterial>()
            .Property(m => m.UnitPrice)
            .HasPrecision(18, 2);

        // Estimate material discount percent follows the same 5,2 shape as the job item percent.
        modelBuilder.Entity<JobEstimateOptionMaterial>()
            .Property(m => m.DiscountPercent)
            .HasPrecision(5, 2);

        // Decimal precision for JobEstimateOptionLabor
        modelBuilder.Entity<JobEstimateOptionLabor>()
            .Property(l => l.EstimatedHours)
            .HasPrecision(8, 2);

        modelBuilder.Entity<JobEstimateOptionLabor>()
            .Property(l => l.EmployeeCostRate)
            .HasPrecision(18, 2);

        modelBuilder.Entity<JobEstimateOptionLabor>()
            .Property(l => l.CustomerRate)
            .HasPrecision(18, 2);

        // The estimate labor overhead factor uses 5,2 like the labor item and labor rate factors.
        modelBuilder.Entity<JobEstimateOptionLabor>()
            .Property(l => l.OverheadFactor)
            .HasPrecision(5, 2);

        // Decimal precision for JobEstimateOptionCharge
        modelBuilder.Entity<JobEstimateOptionCharge>()
            .Property(c => c.Price)
            .HasPrecision(18, 2);

        // Charge cost uses the same 18,2 money shape as its price.
        modelBuilder.Entity<JobEstimateOptionCharge>()
            .Property(c => c.Cost)
            .HasPrecision(18, 2);

        // Decimal precision for LaborRate fields
        modelBuilder.Entity<LaborRate>()
            .Property(lr => lr.HourlyRate)
            .HasPrecision(18, 2);

        // The labor rate's hourly rate and employee cost are 18,2 money values. OverheadFactor
        // below uses 5,2 like the other overhead factors.
        modelBuilder.Entity<LaborRate>()
            .Property(lr => lr.EmployeeCost)
            .HasPrecision(18, 2);

        modelBuilder.Entity<LaborRate>()
            .Property(lr => lr.OverheadFactor)
            .HasPrecision(5, 2);

        // Decimal precision for TaskTemplate fields
        modelBuilder.Entity<TaskTemplate>()
            .Property(tt => tt.EstimatedHoursMin)
            .HasPrecision(8, 2);

        // Both ends of the estimated-hours range share 8,2, so the minimum and maximum compare at
        // the same scale.
        modelBuilder.Entity<TaskTemplate>()
            .Property(tt => tt.EstimatedHoursMax)
            .HasPrecision(8, 2);

        // Quantities use 8,2, so 2.25 fits exactly while 2.255 is rounded to two places on
        // Postgres.
        modelBuilder.Entity<TaskTemplateItem>()
            .Property(tti => tti.Quantity)
            .HasPrecision(8, 2);

        // RowVersion for concurrency
        modelBuilder.Entity<Location>()
            .Property(l => l.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        // LocationTransferLog RowVersion for concurrency
        modelBuilder.Entity<LocationTransferLog>()
            .Property(ltl => ltl.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        // Invoice RowVersion for concurrency
        modelBuilder.Entity<Invoice>()
            .Property(i => i.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        // PurchaseOrder RowVersion for concurrency
        modelBuilder.Entity<PurchaseOrder>()
            .Property(po => po.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        // SalesOrder RowVersion for concurrency
        modelBuilder.Entity<SalesOrder>()
            .Property(so => so.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        // OrganizationSettings RowVersion for concurrency
        modelBuilder.Entity<OrganizationSettings>()
            .Property(os => os.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        // CustomerAddress RowVersion for concurrency
        modelBuilder.Entity<CustomerAddress>()
            .Property(ca => ca.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        // ItemCatalog RowVersion for concurrency
        modelBuilder.Entity<ItemCatalog>()
            .Property(ic => ic.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        // ItemCatalogProperty RowVersion for concurrency
        modelBuilder.Entity<ItemCatalogProperty>()
            .Property(icp => icp.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        // ItemTemplateProperty RowVersion for concurrency
        modelBuilder.Entity<ItemTemplateProperty>()
            .Property(itp => itp.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        // Decimal precision for Invoice fields
        modelBuilder.Entity<Invoice>()
            .Property(i => i.Subtotal)
            .HasPrecision(18, 2);

        // TaxRate uses 5,2, so a rate like 8.25 fits, with 999.99 as the Postgres upper bound.
        modelBuilder.Entity<Invoice>()
            .Property(i => i.TaxRate)
            .HasPrecision(5, 2);

        modelBuilder.Entity<Invoice>()
            .Property(i => i.AmountPaid)
            .HasPrecision(18, 2);

        // Month-end consolidation overrides (nullable).
        modelBuilder.Entity<Invoice>()
            .Property(i => i.TaxableSubtotal)
            .HasPrecision(18, 2);
        modelBuilder.Entity<Invoice>()
            .Property(i => i.TaxAmountOverride)
            .HasPrecision(18, 2);
        modelBuilder.Entity<Invoice>()
            .Property(i => i.StoreCreditApplied)
            .HasPrecision(18, 2);

        // Decimal precision for InvoiceLineItem fields
        modelBuilder.Entity<InvoiceLineItem>()
            .Property(ili => ili.Quantity)
            .HasPrecision(18, 2);

        // Invoice line quantity uses 18,2, a wider range than the 8,2 used for TaskTemplateItem
        // quantities.
        modelBuilder.Entity<InvoiceLineItem>()
            .Property(ili => ili.UnitPrice)
            .HasPrecision(18, 2);

        // Pre-discount unit price snapshot.
        modelBuilder.Entity<InvoiceLineItem>()
            .Property(ili => ili.OriginalUnitPrice)
            .HasPrecision(18, 2);

        // The invoice line discount percent matches the 5,2 shape used for job and estimate
        // percents.
        modelBuilder.Entity<InvoiceLineItem>()
            .Property(ili => ili.DiscountPercent)
            .HasPrecision(5, 2);

        // Job-level discount factor and percent.
        modelBuilder.Entity<Invoice>()
            .Property(i => i.JobDiscountFactor)
            .HasPrecision(9, 6)
            .HasDefaultValue(1.000000m)
            .ValueGeneratedNever();
        // Above, ValueGeneratedNever makes EF always send JobDiscountFactor on insert, even a CLR
        // value of 0. The database default of 1.000000 therefore fills only rows written outside
        // EF. Without it, EF would treat 0 as unset and the database would store 1 instead. The
        // percent here gets only a precision and no default.
        modelBuilder.Entity<Invoice>()
            .Property(i => i.JobDiscountPercent)
            .HasPrecision(5, 2);

        modelBuilder.Entity<InvoiceLineItem>()
            .Property(ili => ili.DiscountAmount)
            .HasPrecision(18, 2);

        // Mixed unit-of-measure support fields.
        modelBuilder.Entity<ItemTemplate>()
            .Property(t => t.SellByUnits)
            .HasDefaultValue(false);
        // SellByUnits above defaults to false in the database. This non-unique index supports
        // finding templates by their SubUnitParentTemplateSyncId.
        modelBuilder.Entity<ItemTemplate>()
            .HasIndex(t => t.SubUnitParentTemplateSyncId);

        // With a database default equal to the CLR default of 0, EF treats 0 as unset and omits
        // the column on insert, and the database supplies the same 0.
        modelBuilder.Entity<Item>()
            .Property(i => i.UnitsConsumed)
            .HasDefaultValue(0);

        // SubUnitShortfallUnits follows the same default-of-zero pattern as UnitsConsumed.
        modelBuilder.Entity<LocationTransferItem>()
            .Property(ti => ti.SubUnitShortfallUnits)
            .HasDefaultValue(0);

        // Decimal precision for CustomCharge fields
        modelBuilder.Entity<CustomCharge>()
            .Property(cc => cc.Price)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CustomCharge>()
            .Property(cc => cc.Cost)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CustomCharge>()
            .Property(cc => cc.DiscountPercent)
            .HasPrecision(5, 2);

        // Custom charge discount fields follow the job item pattern: 5,2 for the percent and 18,2
        // for the amount.
        modelBuilder.Entity<CustomCharge>()
            .Property(cc => cc.DiscountAmount)
            .HasPrecision(18, 2);

        // OrganizationSettings decimal precision
        modelBuilder.Entity<OrganizationSettings>()
            .Property(os => os.DefaultTaxRate)
            .HasPrecision(5, 2);

        // ItemTemplateSimilarity relationships and indexes
        modelBuilder.Entity<ItemTemplateSimilarity>()
            .HasOne(s => s.ItemTemplate)
            .WithMany(t => t.SimilarItemsFrom)
            .HasForeignKey(s => s.ItemTemplateId)
            .OnDelete(DeleteBehavior.Cascade);

        // A similarity row cascades from its source template but is Restrict from the similar
        // template. Deleting a template removes the rows where it is the source, but fails while
        // another template still lists it as similar.
        modelBuilder.Entity<ItemTemplateSimilarity>()
            .HasOne(s => s.SimilarItemTemplate)
            .WithMany(t => t.SimilarItemsTo)
            .HasForeignKey(s => s.SimilarItemTemplateId)
            .OnDelete(DeleteBehavior.Restrict);

        // The pair is ordered: (A, B) and (B, A) are distinct and may both exist, but a second (A,
        // B) fails.
        modelBuilder.Entity<ItemTemplateSimilarity>()
            .HasIndex(s => new { s.ItemTemplateId, s.SimilarItemTemplateId })
            .IsUnique();

        // Template Builder relationships
        modelBuilder.Entity<TemplateBuilder>()
            .HasQueryFilter(tb => !tb.IsDeleted);
        // TemplateBuilderProperty gets its own soft-delete filter, separate from the builder's, so
        // each is hidden by its own IsDeleted flag.
        modelBuilder.Entity<TemplateBuilderProperty>()
            .HasQueryFilter(p => !p.IsDeleted);

        // The Organization and Category links from a builder are Restrict, so both stay
        // undeletable while a builder references them.
        modelBuilder.Entity<TemplateBuilder>()
            .HasOne(tb => tb.Organization)
            .WithMany()
            .HasForeignKey(tb => tb.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<TemplateBuilder>()
            .HasOne(tb => tb.Category)
            .WithMany()
            .HasForeignKey(tb => tb.CategoryId)
            .OnDelete(DeleteBehavior.Restrict);

        // TemplateBuilder: RowVersion with optimistic concurrency
        modelBuilder.Entity<TemplateBuilder>()
            .Property(tb => tb.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        // TemplateBuilder: decimal precision for snapshots
        modelBuilder.Entity<TemplateBuilder>()
            .Property(tb => tb.LastUsedCost)
            .HasPrecision(18, 2);

        // The last-used cost and price snapshots use the 18,2 money shape.
        modelBuilder.Entity<TemplateBuilder>()
            .Property(tb => tb.LastUsedPrice)
            .HasPrecision(18, 2);

        // TemplateBuilder indexes for common queries
        modelBuilder.Entity<TemplateBuilder>()
            .HasIndex(tb => tb.OrganizationId)
            .HasDatabaseName("IX_TemplateBuilder_OrganizationId");

        // Properties cascade with their builder, options with their property, and option-category
        // links with their option. Hard-deleting a builder clears that whole chain.
        modelBuilder.Entity<TemplateBuilderProperty>()
            .HasOne(p => p.TemplateBuilder)
            .WithMany(tb => tb.Properties)
            .HasForeignKey(p => p.TemplateBuilderId)
            .OnDelete(DeleteBehavior.Cascade);

        // Builder properties and options each carry their own RowVersion token. Concurrent edits
        // to different property rows of one builder therefore do not conflict with each other.
        modelBuilder.Entity<TemplateBuilderProperty>()
            .Property(p => p.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        modelBuilder.Entity<TemplateBuilderPropertyOption>()
            .HasOne(o => o.TemplateBuilderProperty)
            .WithMany(p => p.Options)
            .HasForeignKey(o => o.TemplateBuilderPropertyId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<TemplateBuilderPropertyOption>()
            .Property(o => o.RowVersion)
            .HasDefaultValueSql(RandomBytesFunction())
            .IsRowVersion()
            .IsConcurrencyToken()
            .ValueGeneratedOnAddOrUpdate();

        // Allows one link per option and category. The index is unfiltered, so a soft-deleted link
        // still blocks inserting the same pair again.
        modelBuilder.Entity<TemplateBuilderPropertyOptionCategory>()
            .HasIndex(oc => new { oc.TemplateBuilderPropertyOptionId, oc.CategoryId })
            .IsUnique();

        modelBuilder.Entity<TemplateBuilderPropertyOptionCategory>()
            .HasOne(oc => oc.TemplateBuilderPropertyOption)
            .WithMany(o => o.OptionCategories)
            .HasForeignKey(oc => oc.TemplateBuilderPropertyOptionId)
            .OnDelete(DeleteBehavior.Cascade);

        // The Category side is Restrict, so a category linked from any builder option stays
        // undeletable.
        modelBuilder.Entity<TemplateBuilderPropertyOptionCategory>()
            .HasOne(oc => oc.Category)
            .WithMany()
            .HasForeignKey(oc => oc.CategoryId)
            .OnDelete(DeleteBehavior.Restrict);

        // Global Category Assignments for TemplateBuilder
        modelBuilder.Entity<TemplateBuilderGlobalCategory>()
            .HasIndex(gc => new { gc.TemplateBuilderId, gc.CategoryId })
            .IsUnique();

        // Global category links cascade with their builder. The unique pair above forbids linking
        // the same category to one builder twice.
        modelBuilder.Entity<TemplateBuilderGlobalCategory>()
            .HasOne(gc => gc.TemplateBuilder)
            .WithMany(tb => tb.GlobalCategories)
            .HasForeignKey(gc => gc.TemplateBuilderId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<TemplateBuilderGlobalCategory>()
            .HasOne(gc => gc.Category)
            .WithMany()
            .HasForeignKey(gc => gc.CategoryId)
            .OnDelete(DeleteBehavior.Restrict);

        // ItemCategory -> TemplateBuilder relationship
        modelBuilder.Entity<ItemCategory>()
            .HasOne(c => c.TemplateBuilder)
            .WithMany()
            .HasForeignKey(c => c.TemplateBuilderId)
            .OnDelete(DeleteBehavior.Restrict);

        // ItemTemplate -> TemplateBuilder relationship
        modelBuilder.Entity<ItemTemplate>()
            .HasOne(t => t.TemplateBuilder)
            .WithMany(tb => tb.GeneratedTemplates)
            .HasForeignKey(t => t.TemplateBuilderId)
            .OnDelete(DeleteBehavior.Restrict);

        // A named index for listing the templates a builder generated. The Restrict link above
        // blocks deleting a builder that still has generated templates.
        modelBuilder.Entity<ItemTemplate>()
            .HasIndex(t => t.TemplateBuilderId)
            .HasDatabaseName("IX_ItemTemplate_TemplateBuilderId");

        // ItemTemplate self-reference for Sub-Unit → Main-Unit
        modelBuilder.Entity<ItemTemplate>()
            .HasOne(t => t.ParentTemplate)
            .WithMany(t => t.ChildTemplates)
            .HasForeignKey(t => t.ParentTemplateId)
            .OnDelete(DeleteBehavior.SetNull);

        // Hard-deleting a parent template nulls ParentTemplateId on its sub-unit templates instead
        // of deleting them. This index supports listing a parent's sub-units.
        modelBuilder.Entity<ItemTemplate>()
            .HasIndex(t => t.ParentTemplateId)
            .HasDatabaseName("IX_ItemTemplate_ParentTemplateId");

        // ItemTemplatePriceTier relationships
        modelBuilder.Entity<ItemTemplatePriceTier>()
            .HasOne(t => t.ItemTemplate)
            .WithMany()
            .HasForeignKey(t => t.ItemTemplateId)
            .OnDelete(DeleteBehavior.Cascade);

        // Price tiers cascade with their template, and this index supports loading a template's
        // tiers.
        modelBuilder.Entity<ItemTemplatePriceTier>()
            .HasIndex(t => t.ItemTemplateId)
            .HasDatabaseName("IX_ItemTemplatePriceTier_ItemTemplateId");

        modelBuilder.Entity<PriceTierGroup>()
            .HasIndex(g => g.OrganizationId)
            .HasDatabaseName("IX_PriceTierGroup_OrganizationId");

        // Members cascade from both sides. Hard-deleting either the group or the member template
        // removes the membership row.
        modelBuilder.Entity<PriceTierGroupMember>()
            .HasOne(m => m.PriceTierGroup)
            .WithMany(g => g.Members)
            .HasForeignKey(m => m.PriceTierGroupId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<PriceTierGroupMember>()
            .HasOne(m => m.ItemTemplate)
            .WithMany()
            .HasForeignKey(m => m.ItemTemplateId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<PriceTierGroupMember>()
            .HasIndex(m => m.ItemTemplateId)
            .HasDatabaseName("IX_PriceTierGroupMember_ItemTemplateId");

        // Calculations cascade with their group and are indexed by group for loading.
        modelBuilder.Entity<PriceTierGroupCalculation>()
            .HasOne(c => c.PriceTierGroup)
            .WithMany()
            .HasForeignKey(c => c.PriceTierGroupId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<PriceTierGroupCalculation>()
            .HasIndex(c => c.PriceTierGroupId)
            .HasDatabaseName("IX_PriceTierGroupCalculation_PriceTierGroupId");

        // Template-scoped optional modifier groups
        modelBuilder.Entity<ItemTemplateModifierGroup>()
            .HasOne(g => g.ItemTemplate)
            .WithMany()
            .HasForeignKey(g => g.ItemTemplateId)
            .OnDelete(DeleteBehavior.Cascade);

        // Modifier groups cascade with their template and are indexed both by template and by
        // organization.
        modelBuilder.Entity<ItemTemplateModifierGroup>()
            .HasIndex(g => g.ItemTemplateId)
            .HasDatabaseName("IX_ItemTemplateModifierGroup_ItemTemplateId");

        modelBuilder.Entity<ItemTemplateModifierGroup>()
            .HasIndex(g => g.OrganizationId)
            .HasDatabaseName("IX_ItemTemplateModifierGroup_OrganizationId");

        // Options cascade with their group. PriceValue below uses the 18,2 money shape.
        modelBuilder.Entity<ItemTemplateModifierOption>()
            .HasOne(o => o.ModifierGroup)
            .WithMany(g => g.Options)
            .HasForeignKey(o => o.ModifierGroupId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<ItemTemplateModifierOption>()
            .HasIndex(o => o.ModifierGroupId)
            .HasDatabaseName("IX_ItemTemplateModifierOption_ModifierGroupId");

        modelBuilder.Entity<ItemTemplateModifierOption>()
            .Property(o => o.PriceValue)
            .HasPrecision(18, 2);

        // Selections cascade with their job item. Hard-deleting a modifier option only nulls
        // ModifierOptionId, which keeps the selection row and its stored UnitUpcharge.
        modelBuilder.Entity<JobItemModifierSelection>()
            .HasOne(s => s.JobItem)
            .WithMany()
            .HasForeignKey(s => s.JobItemId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<JobItemModifierSelection>()
            .HasOne(s => s.ModifierOption)
            .WithMany()
            .HasForeignKey(s => s.ModifierOptionId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<JobItemModifierSelection>()
            .HasIndex(s => s.JobItemId)
            .HasDatabaseName("IX_JobItemModifierSelection_JobItemId");

        modelBuilder.Entity<JobItemModifierSelection>()
            .Property(s => s.UnitUpcharge)
            .HasPrecision(18, 2);

        // Allows at most one row per UserEmail. Whether two emails that differ only in letter case
        // collide depends on the database collation.
        modelBuilder.Entity<LocalAuthToken>()
            .HasIndex(t => t.UserEmail)
            .IsUnique()
            .HasDatabaseName("IX_LocalAuthToken_UserEmail");

        // Cross-source FK resolution queue: one unresolved FK per (row, FK column).
        modelBuilder.Entity<PendingFkResolution>()
            .HasIndex(p => new { p.TableName, p.RowSyncId, p.FkColumn })
            .IsUnique()
            .HasDatabaseName("IX_PendingFkResolution_Row");

        // Index every sync-eligible table's SyncId column so the per-row
        // WHERE SyncId = @p lookups don't degrade into linear scans as the data grows.
        foreach (var entity in modelBuilder.Model.GetEntityTypes().Where(e =>
            !e.IsOwned()
            && typeof(ISyncable).IsAssignableFrom(e.ClrType)
            && e.FindProperty(nameof(ISyncable.SyncId)) is not null))
        {
            // Some entities already declare an index on SyncId explicitly — adding a
            // second one on the same column would be wasteful. Check for an existing
            // single-column index on SyncId before adding ours.
            var alreadyIndexed = entity.GetIndexes().Any(ix =>
                ix.Properties.Count == 1 && ix.Properties[0].Name == nameof(ISyncable.SyncId));
            // For example, ScheduleGroup already has a unique SyncId index, so nothing is added
            // for it. An entity whose SyncId appears only inside a composite index, such as the
            // unresolved-FK indexes below, still gets its own single-column index here.
            if (!alreadyIndexed)
            {
                // The index is added by property name through the non-generic builder, so the loop
                // works for any CLR type, and it takes EF's default index name.
                modelBuilder.Entity(entity.ClrType).HasIndex(nameof(ISyncable.SyncId));
            }
        }

        // SQLite partial indexes on IsPendingSync (with OrganizationId as a second
        // column where the table has one). The upload path looks for rows queued for
        // the remote; without an index this scans every row including the much larger
        // set of already-uploaded records. Skipped on Postgres because the migration
        // set creates the indexes as raw SQL.
        if (!isPostgres)
        {
            // ToList snapshots the entity types before indexes are added inside the loop. Owned
            // types are skipped.
            foreach (var entity in modelBuilder.Model.GetEntityTypes().ToList().Where(e =>
                !e.IsOwned()
                && typeof(ISyncable).IsAssignableFrom(e.ClrType)
                && e.FindProperty(nameof(ISyncable.IsPendingSync)) is not null))
            {
                // OrganizationId is found by name, not through an interface, so any syncable
                // entity with a property of that name gets the two-column form.
                var hasOrgId = entity.FindProperty("OrganizationId") is not null;
                // Example: for a table T with OrganizationId, the index covers (IsPendingSync,
                // OrganizationId) and is named IX_T_Pending. Without OrganizationId it covers
                // IsPendingSync alone.
                var indexProps = hasOrgId
                    ? new[] { nameof(ISyncable.IsPendingSync), "OrganizationId" }
                    : new[] { nameof(ISyncable.IsPendingSync) };
                // GetTableName is null for an entity not mapped to a table. The CLR type name is
                // then used only to form the index name.
                var tableName = entity.GetTableName() ?? entity.ClrType.Name;
                var pendingIndexName = $"IX_{tableName}_Pending";

                // Checks both the model name and the database name, so an index that already
                // carries this name by either route is not declared a second time.
                if (!entity.GetIndexes().Any(ix => ix.Name == pendingIndexName || ix.GetDatabaseName() == pendingIndexName))
                {
                    // The filter is just the column, which SQLite treats as true for a nonzero
                    // integer. Only rows with IsPendingSync set enter the index.
                    modelBuilder.Entity(entity.ClrType)
                        .HasIndex(indexProps, pendingIndexName)
                        .HasFilter("\"IsPendingSync\"");
                }
            }
        }

        // Built after all explicit configuration, so the table names reflect any ToTable calls.
        // Grouping keeps the first CLR type when several entity types map to one table, and the
        // case-insensitive comparer lets "items" match "Items". The two SQLite loops below look
        // tables up here.
        sqliteTableClrTypes = modelBuilder.Model.GetEntityTypes()
            .Where(t => !t.IsOwned() && t.GetTableName() != null)
            .GroupBy(t => t.GetTableName()!)
            .ToDictionary(g => g.Key, g => g.First().ClrType, StringComparer.OrdinalIgnoreCase);

        // Partial indexes matching the FK-resolution pattern
        // (TryResolveForeignKeysAsync). The resolver runs UPDATE ... WHERE
        // ParentSyncId IS NOT NULL AND (OwnerFk IS NULL OR OwnerFk = 0)
        // for every parent->child relationship. Without an index this is a
        // full table scan of the child table per cycle.
        //
        // Only added on SQLite -- the Postgres migration set creates these
        // indexes itself as raw SQL.
        if (!isPostgres)
        {
            // Each tuple names a table, the column holding the parent's sync id, and the local
            // foreign key that sync id resolves into. The index covers (SyncId, foreign key),
            // filtered to rows still unresolved.
            foreach (var (table, parentSyncCol, ownerFk) in new[]
            {
                ("ItemCategories", "ParentCategorySyncId", "ParentCategoryId"),
                ("Locations", "ParentLocationSyncId", "ParentLocationId"),
                ("Items", "ParentItemSyncId", "ParentItemId"),
                ("BundleTemplateItems", "ParentTemplateItemSyncId", "ParentTemplateItemId"),
                ("KitItems", "ParentKitItemSyncId", "ParentKitItemId"),
                ("Payments", "RefundedPaymentSyncId", "RefundedPaymentId"),
                ("Invoices", "ConsolidatedIntoInvoiceSyncId", "ConsolidatedIntoInvoiceId"),
            })
            {
                // A name that matches no mapped table is skipped rather than failing the model
                // build, so it produces no index.
                if (!sqliteTableClrTypes.TryGetValue(table, out var tClr))
                {
                    continue;
                }
                // Example for Items: the index IX_Items_ParentItemId_Unresolved on (SyncId,
                // ParentItemId) holds only rows where ParentItemSyncId is set and ParentItemId is
                // null or 0. Once a real id is written, the row leaves the index.
                modelBuilder.Entity(tClr)
                    .HasIndex(new[] { nameof(ISyncable.SyncId), ownerFk }, $"IX_{table}_{ownerFk}_Unresolved")
                    .HasFilter($"\"{parentSyncCol}\" IS NOT NULL AND (\"{ownerFk}\" IS NULL OR \"{ownerFk}\" = 0)");
            }

            // JSON-array FK partial indexes -- extends the FK-resolution pattern to
            // JSON-array-of-Guid columns. The resolver scans these columns each cycle
            // looking for non-empty / not-yet-resolved rows; the partial index streams
            // them straight without a table-wide scan.
            foreach (var (table, syncCol, idCol) in new[]
            {
                ("JobItems", "PreferredItemSyncIds", "PreferredItemIds"),
                ("JobItems", "PreferredSourceLocationSyncIds", "PreferredSourceLocationIds"),
                ("SalesOrderItems", "PreferredItemSyncIds", "PreferredItemIds"),
                ("SalesOrderItems", "PreferredSourceLocationSyncIds", "PreferredSourceLocationIds"),
                ("Items", "DirectCategorySyncIds", "DirectCategoryIds"),
                ("ItemTemplates", "DirectCategorySyncIds", "DirectCategoryIds"),
                ("Invoices", "SourceInvoiceSyncIds", "SourceInvoiceIds"),
                ("LocationTransferItems", "GroupedItemSyncIds", "GroupedItemIds"),
            })
            {
                // A table can appear more than once, once per JSON column pair, and each pair gets
                // its own index.
                if (!sqliteTableClrTypes.TryGetValue(table, out var tClr))
                {
                    continue;
                }
                // Example: a JobItems row with a non-empty PreferredItemSyncIds array and
                // PreferredItemIds equal to '[]' is in IX_JobItems_PreferredItemIds_Unresolved. It
                // drops out once PreferredItemIds holds a non-empty value. Rows whose sync column
                // is null, '' or '[]' never enter.
                modelBuilder.Entity(tClr)
                    .HasIndex(new[] { idCol }, $"IX_{table}_{idCol}_Unresolved")
                    .HasFilter($"\"{syncCol}\" IS NOT NULL AND \"{syncCol}\" != '' AND \"{syncCol}\" != '[]' AND (\"{idCol}\" IS NULL OR \"{idCol}\" = '' OR \"{idCol}\" = '[]')");
            }
        }

        // Convert all DateTime properties to UTC on Npgsql so values are restored
        // with Kind=Utc (a plain timestamp column otherwise reads back as Unspecified,
        // which serializes to JSON without a timezone and breaks offline sync).
        // Not applied on SQLite: EF applies a converter to query parameters too, so a
        // query like `WHERE UpdatedUtc > x` against a row written in a different
        // textual format would silently fail to match.
        if (isPostgres)
        {
            // On write, Utc values pass through, Local values shift to UTC, and Unspecified values
            // are relabeled Utc without shifting. On read, every value is labeled Utc. Example:
            // 10:00 Local at UTC+2 is stored as 08:00, while 10:00 Unspecified is stored as 10:00.
            var dateTimeConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTime, DateTime>(
                v => v.Kind == DateTimeKind.Utc ? v
                   : v.Kind == DateTimeKind.Local ? v.ToUniversalTime()
                   : DateTime.SpecifyKind(v, DateTimeKind.Utc),
                v => DateTime.SpecifyKind(v, DateTimeKind.Utc));

            // Runs after all explicit configuration, so it reaches every DateTime property present
            // in the model, whichever block declared it.
            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            {
                foreach (var property in entityType.GetProperties())
                {
                    // DateTimeOffset properties are not matched and keep their default mapping.
                    if (property.ClrType == typeof(DateTime) || property.ClrType == typeof(DateTime?))
                    {
                        // One converter instance is shared by all matched properties. Nullable
                        // DateTime columns pass only non-null values through it.
                        property.SetValueConverter(dateTimeConverter);
                    }
                }
            }
        }

        // Tenant query filters: every query against an organization-scoped entity
        // gets a predicate selecting only the current tenant's rows. Composes with
        // the soft-delete filters above so both predicates land in the same WHERE clause.
        if (TenantScopingEnabled)
        {
            // Capture `this` and read CurrentTenantId through it, so EF re-reads the
            // current tenant of whichever context instance runs the query.
            var tenantProp = System.Linq.Expressions.Expression.Property(
                System.Linq.Expressions.Expression.Constant(this, typeof(ApplicationDbContext)),
                nameof(CurrentTenantId));
            // Apply receives the builder and the CurrentTenantId expression and builds the
            // per-entity tenant predicates. It runs last, after the soft-delete filters are in
            // place. Whether it runs at all depends on TenantScopingEnabled at the time the model
            // is built.
            TenantQueryFilters.Apply(modelBuilder, tenantProp);
        }
    }
}

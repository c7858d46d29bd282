/*
 * Builds the Entity Framework Core model for the application's context: it declares the entity
 * sets, then gives each entity its relationships, delete rules and indexes. Many entities pair a
 * unique SyncId index with an (OrganizationId, IsPendingSync) index. After the per-entity blocks,
 * two passes walk every entity type in the model. One installs a tenant query filter that compares
 * OrganizationId with the injected ITenantContext. The other runs only for a non-Postgres model:
 * it freezes sync columns after insert and adds a filtered (OrganizationId, LocalId) unique index.
 * Both passes see only configuration that already exists when they run.
 */
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Flex.Data;

public partial class ApplicationDbContext : IdentityDbContext<ApplicationUser>
{
    /// <summary>
    /// Each set property calls Set&lt;T&gt;() on every access. Declaring it on the context is also
    /// what makes T an entity type by convention, before OnModelCreating runs.
    /// </summary>
    public DbSet<Organization> Organizations => Set<Organization>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<CustomerAddress> CustomerAddresses => Set<CustomerAddress>();
    public DbSet<Job> Jobs => Set<Job>();
    public DbSet<JobPackage> JobPackages => Set<JobPackage>();
    public DbSet<Schedule> Schedules => Set<Schedule>();
    public DbSet<Invite> Invites => Set<Invite>();
    public DbSet<ExpenseCategory> ExpenseCategories => Set<ExpenseCategory>();
    public DbSet<Expense> Expenses => Set<Expense>();
    public DbSet<ExpenseCategoryRule> ExpenseCategoryRules => Set<ExpenseCategoryRule>();
    public DbSet<ImportBatch> ImportBatches => Set<ImportBatch>();
    public DbSet<GpsPoint> GpsPoints => Set<GpsPoint>();
    public DbSet<MileageTrip> MileageTrips => Set<MileageTrip>();
    public DbSet<Day> Days => Set<Day>();
    public DbSet<ActivityLogEntry> ActivityLog => Set<ActivityLogEntry>();
    public DbSet<BackupSettings> BackupSettings => Set<BackupSettings>();
    public DbSet<BackupRun> BackupRuns => Set<BackupRun>();
    public DbSet<ItemTemplate> ItemTemplates => Set<ItemTemplate>();
    public DbSet<ItemTemplateVersion> ItemTemplateVersions => Set<ItemTemplateVersion>();
    public DbSet<ItemTemplateSchemaChange> ItemTemplateSchemaChanges => Set<ItemTemplateSchemaChange>();
    public DbSet<ItemTemplateCategoryAssignment> ItemTemplateCategoryAssignments => Set<ItemTemplateCategoryAssignment>();
    public DbSet<ChangeLogEntry> ChangeLog => Set<ChangeLogEntry>();
    public DbSet<JobProgressTag> JobProgressTags => Set<JobProgressTag>();
    public DbSet<ScheduleGroup> ScheduleGroups => Set<ScheduleGroup>();
    public DbSet<ScheduleGroupMember> ScheduleGroupMembers => Set<ScheduleGroupMember>();
    public DbSet<JobAssignment> JobAssignments => Set<JobAssignment>();
    public DbSet<JobStageHistoryEntry> JobStageHistory => Set<JobStageHistoryEntry>();
    public DbSet<Tag> Tags => Set<Tag>();
    public DbSet<CustomerTag> CustomerTags => Set<CustomerTag>();
    public DbSet<JobTag> JobTags => Set<JobTag>();
    public DbSet<LeadSource> LeadSources => Set<LeadSource>();
    public DbSet<UserReportPreference> UserReportPreferences => Set<UserReportPreference>();
    public DbSet<ReminderTask> ReminderTasks => Set<ReminderTask>();
    public DbSet<Lead> Leads => Set<Lead>();
    public DbSet<LeadMessage> LeadMessages => Set<LeadMessage>();
    public DbSet<ScheduleSubscriber> ScheduleSubscribers => Set<ScheduleSubscriber>();
    public DbSet<SyncConflict> SyncConflicts => Set<SyncConflict>();
    /// <summary>
    /// Unlike the rest, this is a settable auto-property; DbContext assigns settable DbSet
    /// properties itself when the context is constructed.
    /// </summary>
    public DbSet<PendingApplyMarker> PendingApplyMarkers { get; set; }

    /// <summary>
    /// Read by the tenant filter each time a query runs, where it decides the comparison value;
    /// null keeps every row.
    /// </summary>
    private readonly ITenantContext? _tenantContext;

    /// <summary>
    /// The tenant context is optional, so a context built with only options, such as the
    /// design-time one, gets a filter that lets every row through.
    /// </summary>
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options, ITenantContext? tenantContext = null)
        : base(options)
    {
        _tenantContext = tenantContext;
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Calling the base first configures the Identity tables. Their entity types are then in
        // the model when the later passes walk every type.
        base.OnModelCreating(builder);

        // The unique index makes the database reject a second organization with the same SyncId.
        builder.Entity<Organization>()
            .HasIndex(o => o.SyncId)
            .IsUnique();

        builder.Entity<Customer>(e =>
        {
            // With NoAction, deleting an organization that still has customers is refused by the
            // database rather than removing the customers.
            e.HasOne(c => c.Organization)
                .WithMany()
                .HasForeignKey(c => c.OrganizationId)
                .OnDelete(DeleteBehavior.NoAction);
            // A unique SyncId means an incoming record with a SyncId already stored cannot be
            // inserted as a new row.
            e.HasIndex(c => c.SyncId).IsUnique();
            // Serves lookups of an organization's rows by pending-sync flag; the same pair recurs
            // on most syncable entities below.
            e.HasIndex(c => new { c.OrganizationId, c.IsPendingSync });
        });

        builder.Entity<CustomerAddress>(e =>
        {
            // Cascade removes a customer's addresses together with the customer.
            e.HasOne(a => a.Customer)
                .WithMany(c => c.Addresses)
                .HasForeignKey(a => a.CustomerId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(a => a.SyncId).IsUnique();
        });

        builder.Entity<Tag>(e =>
        {
            e.HasOne(t => t.Organization)
                .WithMany()
                .HasForeignKey(t => t.OrganizationId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(t => t.SyncId).IsUnique();
            e.HasIndex(t => new { t.OrganizationId, t.IsPendingSync });
            // NormalizedName is indexed for per-organization lookup only; this index is not
            // unique.
            e.HasIndex(t => new { t.OrganizationId, t.NormalizedName });
        });

        builder.Entity<CustomerTag>(e =>
        {
            // Both sides cascade, so removing either the customer or the tag removes the link row.
            e.HasOne(ct => ct.Customer)
                .WithMany(c => c.CustomerTags)
                .HasForeignKey(ct => ct.CustomerId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasOne(ct => ct.Tag)
                .WithMany(t => t.CustomerTags)
                .HasForeignKey(ct => ct.TagId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(ct => ct.SyncId).IsUnique();
            e.HasIndex(ct => new { ct.OrganizationId, ct.IsPendingSync });
            // Rejects tagging the same customer with the same tag twice; e.g. a second (CustomerId
            // 4, TagId 9) insert fails.
            e.HasIndex(ct => new { ct.CustomerId, ct.TagId }).IsUnique();
            // Reverse lookup is useful for the per-tag customer filter.
            e.HasIndex(ct => ct.TagId);
        });

        builder.Entity<JobTag>(e =>
        {
            // Job tags mirror customer tags: cascade from both the job and the tag.
            e.HasOne(jt => jt.Job)
                .WithMany(j => j.JobTags)
                .HasForeignKey(jt => jt.JobId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasOne(jt => jt.Tag)
                .WithMany(t => t.JobTags)
                .HasForeignKey(jt => jt.TagId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(jt => jt.SyncId).IsUnique();
            e.HasIndex(jt => new { jt.OrganizationId, jt.IsPendingSync });
            // Unique pair, so a tag is attached to a job at most once.
            e.HasIndex(jt => new { jt.JobId, jt.TagId }).IsUnique();
            e.HasIndex(jt => jt.TagId);
        });

        builder.Entity<LeadSource>(e =>
        {
            e.HasOne(s => s.Organization)
                .WithMany()
                .HasForeignKey(s => s.OrganizationId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(s => s.SyncId).IsUnique();
            e.HasIndex(s => new { s.OrganizationId, s.IsPendingSync });
            e.HasIndex(s => new { s.OrganizationId, s.NormalizedName });
        });

        builder.Entity<UserReportPreference>(e =>
        {
            e.HasOne(p => p.User)
                .WithMany()
                .HasForeignKey(p => p.UserId)
                .OnDelete(DeleteBehavior.Cascade);
            // One preference row per user, organization and report key; saving a second row for
            // the same triple fails at the database.
            e.HasIndex(p => new { p.UserId, p.OrganizationId, p.ReportKey }).IsUnique();
        });

        builder.Entity<Job>(e =>
        {
            e.HasOne(j => j.Organization)
                .WithMany()
                .HasForeignKey(j => j.OrganizationId)
                .OnDelete(DeleteBehavior.NoAction);
            // NoAction keeps a user who created jobs from being deleted while those jobs reference
            // them.
            e.HasOne(j => j.CreatedBy)
                .WithMany()
                .HasForeignKey(j => j.CreatedById)
                .OnDelete(DeleteBehavior.NoAction);
            e.HasIndex(j => j.SyncId).IsUnique();
            // Composite index for listing an organization's jobs by status.
            e.HasIndex(j => new { j.OrganizationId, j.Status });
        });

        builder.Entity<JobPackage>(e =>
        {
            e.HasOne(p => p.Job)
                .WithMany(j => j.Packages)
                .HasForeignKey(p => p.JobId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(p => p.SyncId).IsUnique();
            // Supports reading a job's packages in DisplayOrder within one job.
            e.HasIndex(p => new { p.JobId, p.DisplayOrder });
        });

        builder.Entity<Schedule>(e =>
        {
            e.HasOne(s => s.Organization)
                .WithMany()
                .HasForeignKey(s => s.OrganizationId)
                .OnDelete(DeleteBehavior.NoAction);
            e.HasOne(s => s.AssignedTo)
                .WithMany()
                .HasForeignKey(s => s.AssignedToId)
                .OnDelete(DeleteBehavior.NoAction);
            // A schedule may point at another schedule. NoAction means a schedule still referenced
            // by dependents cannot be deleted, and nothing cascades along the chain.
            e.HasOne(s => s.RelativeToSchedule)
                .WithMany(s => s.RelativeDependents)
                .HasForeignKey(s => s.RelativeToScheduleId)
                .OnDelete(DeleteBehavior.NoAction);
            e.HasIndex(s => s.SyncId).IsUnique();
            // Supports per-organization queries ordered or ranged by ScheduledStart.
            e.HasIndex(s => new { s.OrganizationId, s.ScheduledStart });
        });

        builder.Entity<Invite>(e =>
        {
            e.HasOne(i => i.Organization)
                .WithMany()
                .HasForeignKey(i => i.OrganizationId)
                .OnDelete(DeleteBehavior.NoAction);
            e.HasOne(i => i.InvitedBy)
                .WithMany()
                .HasForeignKey(i => i.InvitedById)
                .OnDelete(DeleteBehavior.NoAction);
            e.HasIndex(i => i.SyncId).IsUnique();
            // TokenHash and Code are each unique across all invites, not only within one
            // organization.
            e.HasIndex(i => i.TokenHash).IsUnique();
            e.HasIndex(i => i.Code).IsUnique();
        });

        builder.Entity<ExpenseCategory>(e =>
        {
            e.HasOne(c => c.Organization)
                .WithMany()
                .HasForeignKey(c => c.OrganizationId)
                .OnDelete(DeleteBehavior.NoAction);
            e.HasIndex(c => c.SyncId).IsUnique();
            e.HasIndex(c => new { c.OrganizationId, c.IsPendingSync });
        });

        builder.Entity<Expense>(e =>
        {
            // SetNull keeps expenses when their category is deleted, clearing CategoryId instead.
            e.HasOne(x => x.Category)
                .WithMany(c => c.Expenses)
                .HasForeignKey(x => x.CategoryId)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(x => x.SyncId).IsUnique();
            e.HasIndex(x => new { x.OrganizationId, x.IsPendingSync });
            e.HasIndex(x => new { x.OrganizationId, x.OccurredAt });
            // The same external record can produce more than one expense only with distinct
            // SplitIndex values. Importing an identical (organization, source, external id, split)
            // a second time is rejected.
            e.HasIndex(x => new { x.OrganizationId, x.Source, x.ExternalId,
                                  x.SplitIndex })
                .IsUnique();
        });

        builder.Entity<ExpenseCategoryRule>(e =>
        {
            // Rules belong to a category and are deleted with it.
            e.HasOne(r => r.Category)
                .WithMany(c => c.Rules)
                .HasForeignKey(r => r.CategoryId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(r => r.SyncId).IsUnique();
            e.HasIndex(r => new { r.OrganizationId, r.IsPendingSync });
        });

        builder.Entity<GpsPoint>(e =>
        {
            e.HasOne(g => g.User)
                .WithMany()
                .HasForeignKey(g => g.UserId)
                .OnDelete(DeleteBehavior.NoAction);
            e.HasIndex(g => g.SyncId).IsUnique();
            e.HasIndex(g => new { g.OrganizationId, g.RecordedAt });
            // The two RecordedAt indexes serve time-ordered reads per organization and per user.
            e.HasIndex(g => new { g.UserId, g.RecordedAt });
            e.HasIndex(g => new { g.OrganizationId, g.IsPendingSync });
        });

        builder.Entity<MileageTrip>(e =>
        {
            e.HasOne(t => t.User)
                .WithMany()
                .HasForeignKey(t => t.UserId)
                .OnDelete(DeleteBehavior.NoAction);
            e.HasIndex(t => t.SyncId).IsUnique();
            e.HasIndex(t => new { t.OrganizationId, t.StartedAt });
            e.HasIndex(t => new { t.OrganizationId, t.IsPendingSync });
        });

        builder.Entity<Day>(e =>
        {
            e.HasOne(d => d.User)
                .WithMany()
                .HasForeignKey(d => d.UserId)
                .OnDelete(DeleteBehavior.NoAction);
            // StartJob and EndJob are separate optional-shape links to Job. NoAction on both keeps
            // a referenced job from being deleted.
            e.HasOne(d => d.StartJob)
                .WithMany()
                .HasForeignKey(d => d.StartJobId)
                .OnDelete(DeleteBehavior.NoAction);
            e.HasOne(d => d.EndJob)
                .WithMany()
                .HasForeignKey(d => d.EndJobId)
                .OnDelete(DeleteBehavior.NoAction);
            e.HasIndex(d => d.SyncId).IsUnique();
            e.HasIndex(d => new { d.OrganizationId, d.UserId, d.StartedAt });
            e.HasIndex(d => new { d.OrganizationId, d.IsPendingSync });
        });

        builder.Entity<ActivityLogEntry>(e =>
        {
            e.HasOne(a => a.User)
                .WithMany()
                .HasForeignKey(a => a.UserId)
                .OnDelete(DeleteBehavior.NoAction);
            e.HasIndex(a => a.SyncId).IsUnique();
            e.HasIndex(a => new { a.OrganizationId, a.OccurredAt });
            e.HasIndex(a => new { a.OrganizationId, a.IsPendingSync });
            e.HasIndex(a => new { a.UserId, a.OccurredAt });
        });

        builder.Entity<BackupSettings>(e =>
        {
            // Backup settings are deleted with their organization, unlike most organization links
            // here.
            e.HasOne(b => b.Organization)
                .WithMany()
                .HasForeignKey(b => b.OrganizationId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(b => b.SyncId).IsUnique();
            e.HasIndex(b => new { b.OrganizationId, b.IsPendingSync });
        });

        builder.Entity<ItemTemplate>(e =>
        {
            e.HasOne(t => t.Organization)
                .WithMany()
                .HasForeignKey(t => t.OrganizationId)
                .OnDelete(DeleteBehavior.NoAction);
            e.HasIndex(t => t.SyncId).IsUnique();
            // Supports listing an organization's templates filtered by archive state.
            e.HasIndex(t => new { t.OrganizationId, t.IsArchived });
            e.HasIndex(t => new { t.OrganizationId, t.IsPendingSync });
        });

        builder.Entity<ItemTemplateVersion>(e =>
        {
            // Versions cascade with their template.
            e.HasOne(v => v.ItemTemplate)
                .WithMany(t => t.Versions)
                .HasForeignKey(v => v.ItemTemplateId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(v => v.SyncId).IsUnique();
            // Version numbers are unique per template; e.g. template 2 cannot have two rows with
            // VersionNumber 3.
            e.HasIndex(v => new { v.ItemTemplateId, v.VersionNumber }).IsUnique();
            e.HasIndex(v => new { v.OrganizationId, v.IsPendingSync });
        });

        builder.Entity<ItemTemplateSchemaChange>(e =>
        {
            e.HasOne(c => c.ItemTemplate)
                .WithMany(t => t.SchemaChanges)
                .HasForeignKey(c => c.ItemTemplateId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(c => c.SyncId).IsUnique();
            // Ordered by DisplayOrder within a version. The foreign key configured above is
            // ItemTemplateId, while this index is keyed by version.
            e.HasIndex(c => new { c.ItemTemplateVersionId, c.DisplayOrder });
        });

        builder.Entity<ItemTemplateCategoryAssignment>(e =>
        {
            // Table name and key are set explicitly here.
            e.ToTable("ItemTemplateCategoryAssignments");
            e.HasKey(a => a.Id);
            e.HasIndex(a => a.SyncId).IsUnique();
            e.HasIndex(a => new { a.ItemTemplateId, a.CategoryId }).IsUnique();
            // No delete behavior is given, so EF's convention applies, and it depends on whether
            // ItemTemplateId is nullable.
            e.HasOne(a => a.ItemTemplate)
                .WithMany()
                .HasForeignKey(a => a.ItemTemplateId);
        });

        builder.Entity<ChangeLogEntry>(e =>
        {
            // NoAction keeps a user referenced by change-log rows from being deleted.
            e.HasOne(c => c.ChangedBy)
                .WithMany()
                .HasForeignKey(c => c.ChangedById)
                .OnDelete(DeleteBehavior.NoAction);
            e.HasIndex(c => c.SyncId).IsUnique();
            // Matches reading one entity's change history in time order within an organization.
            e.HasIndex(c => new { c.OrganizationId, c.EntityType, c.EntitySyncId, c.ChangedAt });
            e.HasIndex(c => new { c.OrganizationId, c.IsPendingSync });
        });

        builder.Entity<JobProgressTag>(e =>
        {
            // Restrict refuses deleting an organization while progress tags still reference it.
            e.HasOne(t => t.Organization)
                .WithMany()
                .HasForeignKey(t => t.OrganizationId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(t => t.SyncId).IsUnique();
            e.HasIndex(t => new { t.OrganizationId, t.IsPendingSync });
            e.HasIndex(t => new { t.OrganizationId, t.DisplayOrder });
        });

        builder.Entity<ScheduleGroup>(e =>
        {
            e.HasOne(g => g.Organization)
                .WithMany()
                .HasForeignKey(g => g.OrganizationId)
                .OnDelete(DeleteBehavior.Restrict);
            // Groups form a tree through ParentGroup. Restrict blocks deleting a group that still
            // has child groups.
            e.HasOne(g => g.ParentGroup)
                .WithMany(g => g.ChildGroups)
                .HasForeignKey(g => g.ParentGroupId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(g => g.SyncId).IsUnique();
            e.HasIndex(g => new { g.OrganizationId, g.IsPendingSync });
            // Orders sibling groups under one parent within an organization.
            e.HasIndex(g => new { g.OrganizationId, g.ParentGroupId, g.DisplayOrder });
        });

        builder.Entity<ScheduleGroupMember>(e =>
        {
            // Members are removed when either their group or their user is deleted.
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
            // This (ScheduleGroupId, UserId) index is not unique.
            e.HasIndex(m => new { m.ScheduleGroupId, m.UserId });
        });

        builder.Entity<JobAssignment>(e =>
        {
            e.HasOne(a => a.Job)
                .WithMany(j => j.Assignments)
                .HasForeignKey(a => a.JobId)
                .OnDelete(DeleteBehavior.Cascade);
            // Restrict blocks deleting a user who still has job assignments, while deleting the
            // job removes them.
            e.HasOne(a => a.User)
                .WithMany()
                .HasForeignKey(a => a.UserId)
                .OnDelete(DeleteBehavior.Restrict);
            // Deleting a schedule group clears ScheduleGroupId on assignments instead of removing
            // them.
            e.HasOne(a => a.ScheduleGroup)
                .WithMany()
                .HasForeignKey(a => a.ScheduleGroupId)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(a => a.SyncId).IsUnique();
            e.HasIndex(a => new { a.OrganizationId, a.IsPendingSync });
            // Two lookups: assignments of a job per user, and all of a user's assignments within
            // an organization.
            e.HasIndex(a => new { a.JobId, a.UserId });
            e.HasIndex(a => new { a.OrganizationId, a.UserId });
        });

        builder.Entity<JobStageHistoryEntry>(e =>
        {
            // Stage history is removed with its job; it has no navigation collection on Job.
            e.HasOne(h => h.Job)
                .WithMany()
                .HasForeignKey(h => h.JobId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasOne(h => h.ChangedBy)
                .WithMany()
                .HasForeignKey(h => h.ChangedById)
                .OnDelete(DeleteBehavior.NoAction);
            e.HasIndex(h => h.SyncId).IsUnique();
            // Supports reading a job's stage changes in time order.
            e.HasIndex(h => new { h.JobId, h.ChangedAt });
        });

        // These helpers add the remaining entities. ConfigureTenantFilters and
        // ConfigureSyncColumnDefaults come after the per-entity blocks so they see those entities'
        // indexes.
        ConfigureLeads(builder);
        ConfigureReminders(builder);
        ConfigureScheduleSubscribers(builder);
        ConfigureTenantFilters(builder);
        // Runs after the tenant filters. It also checks for the SyncId index built above, so
        // entities configured after this call are only seen through convention.
        ConfigureSyncColumnDefaults(builder);
        ConfigureSyncConflicts(builder);
        ConfigurePendingApplyMarkers(builder);
    }

    private void ConfigureReminders(ModelBuilder builder)
    {
        builder.Entity<ReminderTask>(e =>
        {
            // Reminders block organization deletion.
            e.HasOne(t => t.Organization)
                .WithMany()
                .HasForeignKey(t => t.OrganizationId)
                .OnDelete(DeleteBehavior.Restrict);
            // Deleting the assigned user leaves the reminder with a null AssignedToId.
            e.HasOne(t => t.AssignedTo)
                .WithMany()
                .HasForeignKey(t => t.AssignedToId)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(t => t.SyncId).IsUnique();
            e.HasIndex(t => new { t.OrganizationId, t.IsPendingSync });
            e.HasIndex(t => new { t.OrganizationId, t.ScheduledStart });
        });
    }

    private void ConfigureLeads(ModelBuilder builder)
    {
        builder.Entity<Lead>(e =>
        {
            // Leads are deleted with their organization; deleting a customer or job only clears
            // the lead's link.
            e.HasOne(l => l.Organization)
                .WithMany()
                .HasForeignKey(l => l.OrganizationId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasOne(l => l.Customer)
                .WithMany()
                .HasForeignKey(l => l.CustomerId)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasOne(l => l.Job)
                .WithMany()
                .HasForeignKey(l => l.JobId)
                .OnDelete(DeleteBehavior.SetNull);
            // A lead from a given source and external id is stored once per organization; repeat
            // deliveries of the same pair are rejected.
            e.HasIndex(l => new { l.OrganizationId, l.Source, l.ExternalId })
                .IsUnique();
            e.HasIndex(l => new { l.OrganizationId, l.Status, l.ReceivedUtc });
            // Supports finding an organization's leads by normalized contact phone.
            e.HasIndex(l => new { l.OrganizationId, l.ContactPhoneNormalized });
            e.HasIndex(l => l.SyncId).IsUnique();
            // As a concurrency token, SyncVersion is compared on update and delete. If the stored
            // value changed since it was read, SaveChanges raises DbUpdateConcurrencyException
            // instead of overwriting.
            e.Property(l => l.SyncVersion).IsConcurrencyToken();
        });

        builder.Entity<LeadMessage>(e =>
        {
            e.HasOne(m => m.Lead)
                .WithMany(l => l.Messages)
                .HasForeignKey(m => m.LeadId)
                .OnDelete(DeleteBehavior.Cascade);
            // Each external message id is stored once per lead.
            e.HasIndex(m => new { m.LeadId, m.ExternalId })
                .IsUnique();
            e.HasIndex(m => new { m.OrganizationId, m.OccurredUtc });
            e.HasIndex(m => m.SyncId).IsUnique();
        });
    }

    /// <summary>
    /// Staff phones that subscribe to 'new lead' push notifications.
    /// One row per (org, phone) pair; the unique index prevents the same
    /// number from being added twice in one workspace.
    /// </summary>
    private void ConfigureScheduleSubscribers(ModelBuilder builder)
    {
        builder.Entity<ScheduleSubscriber>(e =>
        {
            // Table name and key are set explicitly here.
            e.ToTable("ScheduleSubscribers");
            e.HasKey(s => s.Id);
            e.HasOne(s => s.Organization)
                .WithMany()
                .HasForeignKey(s => s.OrganizationId)
                .OnDelete(DeleteBehavior.Cascade);
            // The pair, not the phone alone, is unique, so the same number can subscribe in
            // several organizations.
            e.HasIndex(s => new { s.OrganizationId, s.PhoneNormalized })
                .IsUnique();
        });
    }

    private static void ConfigureSyncConflicts(ModelBuilder builder)
    {
        builder.Entity<SyncConflict>(e =>
        {
            // The table has no foreign keys configured; EntityType and EntityId identify the
            // conflicting record.
            e.ToTable("SyncConflicts");
            e.HasKey(c => c.Id);
            e.HasIndex(c => new { c.EntityType, c.EntityId });
            // Supports reading a user's conflicts by ResolvedAt, such as those still unresolved.
            e.HasIndex(c => new { c.UserId, c.ResolvedAt });
        });
    }

    private void ConfigurePendingApplyMarkers(ModelBuilder builder)
    {
        builder.Entity<PendingApplyMarker>(e =>
        {
            e.ToTable("PendingApplyMarkers");
            e.HasKey(p => p.Id);
            // EntityType is limited to 64 characters and required.
            e.Property(p => p.EntityType).HasMaxLength(64).IsRequired();
            // A non-unique lookup of markers by user, entity type and entity SyncId.
            e.HasIndex(p => new { p.UserId, p.EntityType, p.EntitySyncId });
        });
    }

    /// <summary>
    /// Every sync-touched entity with a <c>SyncId</c> index gets its sync
    /// columns frozen after insert and a unique index on
    /// <c>(OrganizationId, LocalId)</c> where <c>LocalId &gt; 0</c>.
    /// </summary>
    private void ConfigureSyncColumnDefaults(ModelBuilder builder)
    {
        // Walks every entity type in the model, Identity ones included. Only those that pass the
        // checks below are changed.
        foreach (var entityType in builder.Model.GetEntityTypes())
        {
            // FindProperty returns null when the entity lacks the property; the null-conditional
            // calls below then skip it.
            var syncVersion = entityType.FindProperty(nameof(ISyncableEntity.SyncVersion));
            var localId = entityType.FindProperty(nameof(ISyncableEntity.LocalId));
            var orgId = entityType.FindProperty(nameof(ISyncableEntity.OrganizationId));

            // These column tweaks only apply to the SQLite model.
            if (!ConfigureForProvider(builder))
            {
                // Under a Postgres model every entity is skipped, so neither the after-save rule
                // nor the LocalId index is added there.
                continue;
            }
            // Only an index whose sole property is SyncId counts; a composite index that includes
            // SyncId does not.
            var ix = entityType.GetIndexes()
                .FirstOrDefault(i => i.Properties.Count == 1 && i.Properties[0].Name == "SyncId");
            if (ix is not null)
            {
                // Ignore means that, once a row is saved, EF leaves these columns out of later
                // updates. A changed SyncVersion, LocalId or OrganizationId on a tracked entity is
                // not written; the inserted values stay.
                syncVersion?.SetAfterSaveBehavior(PropertySaveBehavior.Ignore);
                localId?.SetAfterSaveBehavior(PropertySaveBehavior.Ignore);
                orgId?.SetAfterSaveBehavior(PropertySaveBehavior.Ignore);
            }

            // (OrganizationId, LocalId) unique index, so a colliding pair of
            // inserts is rejected by the database instead of overwriting
            // the wrong row. Tombstone tables are left out.
            var tableName = entityType.GetTableName();
            // All four conditions must hold. For example, a table named CustomerSyncTombstone is
            // skipped by its suffix even when it has the other properties.
            if (tableName is not null &&
                orgId is not null &&
                localId is not null &&
                ix is not null && // implies ISyncableEntity
                !tableName.EndsWith("SyncTombstone"))
            {
                // Rows with LocalId of zero or below fall outside the filtered index. In
                // organization 3, two rows with LocalId 0 can coexist, but a second row with
                // LocalId 5 is rejected.
                builder.Entity(entityType.ClrType)
                    .HasIndex(nameof(ISyncableEntity.OrganizationId),
                              nameof(ISyncableEntity.LocalId))
                    .IsUnique()
                    .HasFilter("[LocalId] > 0");
            }
        }
    }

    /// <summary>
    /// Postgres-specific module hook. The base implementation is a no-op.
    /// </summary>
    protected virtual void ConfigurePostgresSpecifics(ModelBuilder builder) { }

    /// <summary>
    /// Returns true when running under a SQLite model, false under a
    /// Postgres model.
    /// </summary>
    private bool ConfigureForProvider(ModelBuilder builder)
    {
        // The inverted result means true selects the SQLite-only adjustments.
        return !IsPostgres(builder);
    }

    /// <summary>
    /// Returns true when the model being built should be treated as a
    /// Postgres context — either because the context is a
    /// PostgresApplicationDbContext or because the connection string
    /// carries the Npgsql provider marker.
    /// </summary>
    private bool IsPostgres(ModelBuilder builder)
    {
        // A name check avoids a direct reference to the Postgres context type.
        if (GetType().Name == "PostgresApplicationDbContext")
        {
            // Matching the runtime type's name means a subclass with that exact name counts as
            // Postgres without this file referencing it.
            return true;
        }
        // Otherwise the decision falls to the configured connection string.
        var connection = Database.GetDbConnection().ConnectionString;
        // The match ignores case; e.g. a string containing provider=npgsql counts as Postgres.
        return connection.Contains("Provider=Npgsql", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds a tenant-isolation global filter to every entity type that has an
    /// <c>OrganizationId</c> property. The filter trusts the
    /// <see cref="ITenantContext"/> that was injected at construction —
    /// in-memory test contexts pass <c>null</c> so unit tests can
    /// construct arbitrary fixtures without setting up an HttpContext.
    /// </summary>
    private void ConfigureTenantFilters(ModelBuilder builder)
    {
        // Every entity type is visited, but only those reaching the end get a filter.
        foreach (var entityType in builder.Model.GetEntityTypes())
        {
            // SQLite migrations table is owned by EF; never filter it.
            if (entityType.ClrType.Name == "Migrations" &&
                entityType.GetTableName()?.Equals("Migrations",
                    StringComparison.OrdinalIgnoreCase) == true)
            {
                continue;
            }

            // Skip when the entity doesn't carry an OrganizationId scalar
            // property.
            var orgIdProp = entityType.FindProperty("OrganizationId");
            // OrganizationId is looked up by name on the model, not through an interface.
            if (orgIdProp is null) continue;
            var clrType = entityType.ClrType;
            // Type.IsPublic is false for nested types even when they are declared public, so such
            // entities get no filter.
            if (clrType is not
                {
                    IsPublic: true,
                } ) continue;

            // Expression.Property needs a real CLR property. An OrganizationId known only to the
            // model passes the check above but stops here.
            var clrProp = clrType.GetProperty("OrganizationId",
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.Instance);
            if (clrProp is null) continue;

            // The filter expression: keep rows whose OrganizationId
            // matches the tenant context's org, or let everything
            // through when the context didn't supply one. Individual
            // queries can opt out by calling .IgnoreQueryFilters().
            var param = System.Linq.Expressions.Expression.Parameter(clrType, "e");
            // The organization id is read from the querying context's tenant context each time a
            // query runs, converted to each entity's OrganizationId type.
            var prop = System.Linq.Expressions.Expression.Property(param, clrProp);
            // The field is read from a constant of this context. EF Core treats references to the
            // context instance in a query filter as the context running the query, so each query
            // reads that context's _tenantContext.
            var tenantField = System.Linq.Expressions.Expression.Field(
                System.Linq.Expressions.Expression.Constant(this, typeof(ApplicationDbContext)),
                nameof(_tenantContext));
            // One null test is shared by both halves of the filter body.
            var hasTenant = System.Linq.Expressions.Expression.NotEqual(
                tenantField,
                System.Linq.Expressions.Expression.Constant(null, typeof(ITenantContext)));
            // context == null || entity.OrganizationId == context.OrganizationId
            // — the first term resolves to 'keep all' when the test
            // harness leaves _tenantContext null.
            System.Linq.Expressions.Expression otherSide =
                System.Linq.Expressions.Expression.Condition(
                    hasTenant,
                    System.Linq.Expressions.Expression.Convert(
                        System.Linq.Expressions.Expression.Property(
                            tenantField, nameof(ITenantContext.OrganizationId)),
                        clrProp.PropertyType),
                    System.Linq.Expressions.Expression.Default(clrProp.PropertyType));
            // OrElse short-circuits. With no tenant, Not(hasTenant) is true and every row is kept.
            // With a tenant whose organization is 7, rows with OrganizationId 7 are kept and rows
            // with 8 are dropped. Convert gives both sides of the comparison the property's type,
            // as Expression.Equal requires.
            var body = System.Linq.Expressions.Expression.OrElse(
                System.Linq.Expressions.Expression.Not(hasTenant),
                System.Linq.Expressions.Expression.Equal(prop, otherSide));
            // The untyped Lambda overload infers a delegate from clrType to bool from the
            // parameter and the body.
            var lambda = System.Linq.Expressions.Expression.Lambda(body, param);

            // Attaches the lambda as the entity type's query filter; individual queries can still
            // bypass it with IgnoreQueryFilters.
            entityType.SetQueryFilter(lambda);
        }
    }
}

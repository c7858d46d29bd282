using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <inheritdoc cref="IOrgSetupChecklistService"/>
public class OrgSetupChecklistService : IOrgSetupChecklistService
{
    private readonly ApplicationDbContext _context;
    private readonly IConfiguration _configuration;
    private readonly IOrganizationSyncTracker _syncTracker;
    private readonly ILogger<OrgSetupChecklistService> _logger;

    public OrgSetupChecklistService(
        ApplicationDbContext context,
        IConfiguration configuration,
        IOrganizationSyncTracker syncTracker,
        ILogger<OrgSetupChecklistService> logger)
    {
        _context = context;
        _configuration = configuration;
        _syncTracker = syncTracker;
        _logger = logger;
    }

    /// <summary>True when this desktop is a synced pull client.</summary>
    private bool SyncEnabled => _configuration.GetValue<bool>("Sync:Enabled");

    /// <summary>True when this deployment is the sync hub / single writer (Database:DirectWriter).</summary>
    private static bool DirectWriter => ApplicationDbContext.DirectWriterMode;

    /// <summary>True when a sync client has never completed its first pull.</summary>
    private bool IsFirstPullPending(int organizationId)
    {
        // A standalone or hub database never waits on a pull, so only a sync client can report
        // pending here.
        if (!SyncEnabled) return false;
        // No recorded sync time means the first pull has not finished; any later pull time clears
        // the flag.
        return !_syncTracker.GetLastSyncTime(organizationId).HasValue;
    }

    public async Task<OrgSetupChecklistState?> EvaluateAsync(
        ApplicationUser user,
        OrganizationSettings? orgSettings,
        OrgSetupPermissions perms,
        bool hasActiveChecklistTemplates,
        CancellationToken ct = default)
    {
        // The organization is taken from the user, so callers cannot evaluate another org's
        // checklist.
        var orgId = user.OrganizationId;

        // A setup-completed org never carries the widget again — the stamp is final.
        if (orgSettings?.SetupCompletedUtc != null)
            return null;

        // Nothing to show until the first pull lands (sync client only).
        if (IsFirstPullPending(orgId))
        {
            // Steps stay empty here, so no step is shown and nothing is stamped while data is
            // still arriving.
            return new OrgSetupChecklistState { FirstPullPending = true };
        }

        // Without a settings row, a sync client or the sync hub shows no checklist.
        if (orgSettings == null && (SyncEnabled || DirectWriter))
            return null;

        // Steps are computed on every call until the org is stamped; each call runs four existence
        // queries.
        var state = new OrgSetupChecklistState
        {
            Steps = await BuildStepsAsync(orgId, orgSettings, perms, hasActiveChecklistTemplates, ct),
        };

        // Once every required step checks out, stamp the org so it stops being computed.
        // Only required steps count, so the optional ones (labor, location) never hold it open.
        // The sync hub (DirectWriter) does not auto-stamp.
        if (state.RequiredRemaining == 0)
        {
            if (DirectWriter)
            {
                _logger.LogDebug("Org {OrganizationId} setup checklist complete; not auto-stamping (Database:DirectWriter)", orgId);
                // Returning null hides the widget even though no stamp is written, so the hub
                // recomputes on each visit.
                return null;
            }

            try
            {
                // A standalone database with no settings row gets one created here, so the stamp
                // has somewhere to live.
                var row = orgSettings ?? await GetOrCreateRowAsync(user, ct);

                // Setting the stamp makes the early return above fire on every later evaluation.
                row.SetupCompletedUtc = DateTime.UtcNow;
                await _context.SaveChangesAsync(ct);

                _logger.LogInformation("Org {OrganizationId} setup checklist auto-completed (all required steps detected)", orgId);
            }
            catch (Exception ex)
            {
                // A failed stamp is a cosmetic miss; the next evaluation tries again.
                _logger.LogWarning(ex, "Failed to auto-stamp setup checklist for org {OrganizationId}", orgId);
            }

            // The widget is hidden whether or not the stamp saved, since every required step is
            // already done.
            return null;
        }

        return state;
    }

    public async Task<OrgSetupMarkResult> MarkCompleteAsync(
        ApplicationUser user,
        CancellationToken ct = default)
    {
        var orgId = user.OrganizationId;

        // Re-check here — a client may still be pulling its first copy, or the UI may be stale.
        if (IsFirstPullPending(orgId))
        {
            // Dismissing before the first pull would stamp a row the pull has not delivered yet.
            return OrgSetupMarkResult.Fail(
                "Your organization's data is still downloading. Please try again in a moment.");
        }

        // The row is read again instead of trusting the caller's copy, which may be stale.
        var orgSettings = await _context.OrganizationSettings
            .FirstOrDefaultAsync(s => s.OrganizationId == orgId, ct);

        if (orgSettings == null)
        {
            // A sync client or the sync hub (DirectWriter) never authors settings from a page
            // visit. Only a standalone database may create the row here.
            if (SyncEnabled || DirectWriter)
            {
                return OrgSetupMarkResult.Fail(
                    "There is no setup checklist to dismiss for this organization.");
            }

            orgSettings = await GetOrCreateRowAsync(user, ct);
        }

        // Repeated dismissals keep the first timestamp and skip the save, so the call is
        // idempotent and still returns Ok.
        if (orgSettings.SetupCompletedUtc == null)
        {
            orgSettings.SetupCompletedUtc = DateTime.UtcNow;
            await _context.SaveChangesAsync(ct);

            _logger.LogInformation("Org {OrganizationId} setup checklist dismissed by {User}",
                orgId, user.Email);
        }

        return OrgSetupMarkResult.Ok();
    }

    /// <returns>
    /// The org's settings row, creating an empty one when it does not exist yet.
    /// The row is the only place SetupCompletedUtc can live.
    /// </returns>
    private async Task<OrganizationSettings> GetOrCreateRowAsync(ApplicationUser user, CancellationToken ct)
    {
        // Looking up first keeps a second row from being added when one already exists for the
        // org.
        var existing = await _context.OrganizationSettings
            .FirstOrDefaultAsync(s => s.OrganizationId == user.OrganizationId, ct);

        if (existing != null)
            return existing;

        // Empty strings and an empty row version fill the non-null columns; no other settings are
        // written.
        var created = new OrganizationSettings
        {
            OrganizationId = user.OrganizationId,
            BlockedStates = string.Empty,
            CreatedBy = user.Email,
            RowVersion = Array.Empty<byte>(),
        };
        // The row is only tracked, not saved; the caller's SaveChangesAsync inserts it with the
        // stamp.
        _context.OrganizationSettings.Add(created);
        return created;
    }

    /// <summary>One step per thing a new organization needs before tickets can be written.</summary>
    private async Task<List<OrgSetupStep>> BuildStepsAsync(
        int orgId,
        OrganizationSettings? orgSettings,
        OrgSetupPermissions perms,
        bool hasActiveChecklistTemplates,
        CancellationToken ct)
    {
        // `settings` is done once the row has an updated timestamp or a recorded editor.
        var settingsDone = orgSettings != null
            && (orgSettings.UpdatedDate.HasValue || orgSettings.ModifiedBy != null);

        // Cheap existence queries, one per table the remaining steps are derived from.
        var itemsDone = await _context.ItemTemplates.AnyAsync(
            t => t.OrganizationId == orgId && !t.IsDraft, ct);
        // Only active rates count, so an org whose rates are all deactivated shows the labor step
        // as open.
        var laborDone = await _context.LaborRates.AnyAsync(
            r => r.OrganizationId == orgId && r.IsActive, ct);
        // Only user-created locations count: system locations and job-site locations are excluded.
        var locationDone = await _context.Locations.AnyAsync(
            l => l.OrganizationId == orgId
              && !l.IsSystemLocation
              && l.JobId == null
              && (l.LocationType == null || !l.LocationType.IsJobSite), ct);
        // Any job, in any status, completes the ticket step.
        var jobDone = await _context.Jobs.AnyAsync(j => j.OrganizationId == orgId, ct);

        return new List<OrgSetupStep>
        {
            new()
            {
                // Keys are fixed identifiers for the steps; the titles and descriptions are
                // display text only.
                Key = "settings",
                Required = true,
                Title = "Set your business defaults",
                Description = "Tax rate, payment terms, reply-to email, and what you call your tickets.",
                Icon = "fas fa-sliders-h",
                Controller = "Settings",
                Action = "Index",
                LinkLabel = "Open settings",
                CanAct = true,
                // Tax and invoice defaults live on the Invoices side.
                SecondaryController = "Invoices",
                SecondaryAction = "Settings",
                SecondaryLabel = "Tax & invoice defaults",
                CanActSecondary = perms.CanManageInvoices && perms.CanViewInvoices,
                Done = settingsDone,
            },
            new()
            {
                Key = "items",
                Required = true,
                Title = "Add the items you sell",
                Description = "Create items one at a time, or import a spreadsheet.",
                Icon = "fas fa-th-large",
                Controller = "Items",
                Action = "Index",
                LinkLabel = "Open items",
                CanAct = perms.CanViewInventory,
                SecondaryController = "Import",
                SecondaryAction = "Upload",
                SecondaryLabel = "Import CSV",
                CanActSecondary = perms.CanManageImports,
                Done = itemsDone,
            },
            new()
            {
                Key = "labor",
                Required = false,
                Title = "Add labor rates and flat fees",
                Description = "Hourly labor, installation charges, and flat fees like delivery all live here.",
                Icon = "fas fa-tools",
                Controller = "LaborRates",
                Action = "Create",
                LinkLabel = "Add a rate",
                CanAct = perms.CanManageLaborRates,
                Done = laborDone,
            },
            new()
            {
                Key = "location",
                Required = false,
                Title = "Add a stock location",
                Description = "Only if you want to track where stock lives — you can sell without one.",
                Icon = "fas fa-warehouse",
                Controller = "Locations",
                Action = "Create",
                LinkLabel = "Add a location",
                CanAct = perms.CanManageLocations && perms.CanViewInventory,
                Done = locationDone,
            },
            new()
            {
                Key = "job",
                Required = true,
                Title = "Write your first ticket",
                Description = "Tickets need a customer — you can add one right from the ticket form.",
                Icon = "fas fa-file-invoice",
                // Route to the guided estimate flow when active checklist templates exist.
                Controller = "Jobs",
                Action = hasActiveChecklistTemplates ? "StartEstimate" : "Create",
                LinkLabel = "Start a ticket",
                CanAct = perms.CanManageJobs && perms.CanViewJobs,
                Done = jobDone,
            },
        };
    }
}

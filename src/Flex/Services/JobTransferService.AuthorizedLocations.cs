/*
 * Collects the ids of items that are unavailable to the given job within its organization: items
 * tied to an open transfer, items at active job-site locations, and items that other open jobs
 * prefer. Three queries run one after another on the shared context, and all of their results go
 * into one set. The preferred ids are stored as JSON arrays of ints and are parsed in memory.
 */
using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public partial class JobTransferService : IJobTransferService
{
    public async Task<HashSet<int>> GetItemsAtAuthorizedLocationsAsync(Job job)
    {
        // Because this is a set, an item found by more than one query appears only once. For
        // example, item 7 that sits at a job site and is also preferred by another job is returned
        // once.
        var itemIds = new HashSet<int>();

        // Items whose active transfer still exists and is not Completed, Cancelled or Failed count as
        // claimed.
        var itemsAtAuthorizedLocations = await _context.Items
            .Where(i => i.OrganizationId == job.OrganizationId &&
                       i.ActiveTransferId != null &&
                       !i.IsDeleted &&
                       _context.LocationTransferLogs.Any(t =>
                           t.Id == i.ActiveTransferId &&
                           t.Status != TransferStatus.Cancelled &&
                           t.Status != TransferStatus.Failed &&
                           t.Status != TransferStatus.Completed))
            .Select(i => i.Id)
            .ToListAsync();

        foreach (var id in itemsAtAuthorizedLocations)
        {
            itemIds.Add(id);
        }

        // Only locations that have a type marked as a job site and are Active count, so items at
        // inactive job sites are not included.
        var jobSiteLocationIds = await _context.Locations
            .Include(l => l.LocationType)
            .Where(l =>
                l.OrganizationId == job.OrganizationId &&
                l.LocationType != null &&
                l.LocationType.IsJobSite &&
                l.Status == LocationStatus.Active)
            .Select(l => l.Id)
            .ToListAsync();

        // When there are no job-site locations, the item query is skipped entirely.
        if (jobSiteLocationIds.Any())
        {
            var itemsAtJobSites = await _context.Items
                .Where(i =>
                    i.OrganizationId == job.OrganizationId &&
                    i.LocationId.HasValue &&
                    jobSiteLocationIds.Contains(i.LocationId.Value) &&
                    !i.IsDeleted)
                .Select(i => i.Id)
                .ToListAsync();

            foreach (var id in itemsAtJobSites)
            {
                itemIds.Add(id);
            }
        }

        // Rows belonging to this job are excluded, so the job's own preferences never mark items
        // as taken. Cancelled job items and jobs that are completed or cancelled are also ignored.
        var allOtherJobItems =
            await _context.JobItems
                .Include(ji => ji.Job)
                .Where(ji =>
                    ji.Job.OrganizationId == job.OrganizationId &&
                    ji.JobId != job.Id &&
                    ji.Status != JobItemStatus.Cancelled &&
                    !ji.IsDeleted &&
                    ji.PreferredItemIds != null &&
                    ji.Job.Status != JobStatus.Completed &&
                    ji.Job.Status != JobStatus.Cancelled)
                .Select(ji => ji.PreferredItemIds)
                .ToListAsync();

        foreach (var preferredItemsJson in allOtherJobItems)
        {
            if (string.IsNullOrEmpty(preferredItemsJson)) continue;

            // A row whose JSON cannot be parsed is skipped, and the ids from the other rows are
            // still collected.
            try
            {
                var preferredItemIds = System.Text.Json.JsonSerializer.Deserialize<List<int>>(preferredItemsJson);
                if (preferredItemIds != null)
                {
                    foreach (var itemId in preferredItemIds)
                    {
                        itemIds.Add(itemId);
                    }
                }
            }
            catch
            {
            }
        }

        // The set is empty when none of the three sources matched.
        return itemIds;
    }
}

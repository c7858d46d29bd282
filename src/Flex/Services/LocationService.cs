/*
 * Creates, edits, quick-creates and soft-deletes locations for an organization, keeping a
 * hierarchy in which transport vehicles and job sites can be neither parents nor children of other
 * locations. Each write method checks its rules against the database through the shared context
 * and returns a result object for rule breaks, saving only after every check passes. Create and
 * update walk up the ancestor chain to reject cycles. Delete checks the location and its
 * descendants for items, then strips the deleted id from preferred-source lists on job and sales
 * order items. Quick create also asks the path helper for the saved location's full path.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public class LocationService : ILocationService
{
    /// <summary>
    /// Every query and each write method's SaveChangesAsync go through this one context, so the
    /// tracked changes made during a call are committed together.
    /// </summary>
    private readonly ApplicationDbContext _context;
    /// <summary>
    /// Used only by CreateQuickAsync, after the save, to build the new location's path.
    /// </summary>
    private readonly ILocationPathHelper _locationPathHelper;

    public LocationService(ApplicationDbContext context, ILocationPathHelper locationPathHelper)
    {
        _context = context;
        _locationPathHelper = locationPathHelper;
    }

    /// <summary>
    /// Checks parent rules only when a parent is given, then checks for a cycle starting from
    /// req.SelfId. After that it inserts the row under the actor's organization and returns its Id
    /// read after the save.
    /// </summary>
    public async Task<LocationWriteResult> CreateAsync(
        SaveLocationRequest req,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        // Validate parent location if specified
        if (req.ParentLocationId.HasValue)
        {
            // If the type id matches no row, locationType is null and the ban on parents for
            // vehicle and job site types is skipped.
            var locationType = await _context.LocationTypes.FindAsync(new object[] { req.LocationTypeId }, ct);

            // Check if the new location type is a Transport Vehicle or Job Site
            if (locationType != null && (locationType.IsTransportVehicle || locationType.IsJobSite))
            {
                // The vehicle flag is tested first, so a type flagged as both vehicle and job site
                // is reported as a transport vehicle.
                var locationTypeName = locationType.IsTransportVehicle ? "Transport vehicles" : "Job sites";
                return LocationWriteResult.Invalid(
                    nameof(req.ParentLocationId),
                    $"{locationTypeName} cannot have parent locations. Only Fixed Company Locations can have parents.");
            }

            // Validate that the parent location is a Fixed Company Location
            var parentLocation = await _context.Locations
                .Include(l => l.LocationType)
                .FirstOrDefaultAsync(l => l.Id == req.ParentLocationId.Value &&
                                        l.OrganizationId == actor.OrganizationId, ct);

            // Null covers both a missing id and a parent in another organization, and both give
            // the same message.
            if (parentLocation == null)
            {
                return LocationWriteResult.Invalid(nameof(req.ParentLocationId), "Invalid parent location.");
            }

            // Check if the parent is a Transport Vehicle or Job Site
            if (parentLocation.LocationType != null &&
                (parentLocation.LocationType.IsTransportVehicle || parentLocation.LocationType.IsJobSite))
            {
                var parentLocationTypeName = parentLocation.LocationType.IsTransportVehicle ? "transport vehicle" : "job site";
                return LocationWriteResult.Invalid(
                    nameof(req.ParentLocationId),
                    $"Cannot set a {parentLocationTypeName} as a parent location. Only Fixed Company Locations can be parents.");
            }
        }

        // Check for circular references
        if (await WouldCreateCircularReference(req.SelfId, req.ParentLocationId, ct))
        {
            // Reached when the walk up from the requested parent meets req.SelfId or repeats an
            // id; with no parent the helper returns false at once.
            return LocationWriteResult.Invalid(nameof(req.ParentLocationId),
                "This would create a circular reference in the location hierarchy.");
        }

        // Status comes from the request here, whereas CreateQuickAsync forces Active;
        // OrganizationId is taken from the actor, not the request.
        var location = new Location
        {
            Name = req.Name,
            LocationTypeId = req.LocationTypeId,
            Address = req.Address,
            ParentLocationId = req.ParentLocationId,
            Status = req.Status,
            OrganizationId = actor.OrganizationId
        };

        _context.Add(location);
        await _context.SaveChangesAsync(ct);

        return LocationWriteResult.Ok(location.Id);
    }

    /// <summary>
    /// Runs the same parent checks as CreateAsync, except that a system administrator may edit any
    /// organization's location, so the parent must then share the edited location's organization
    /// rather than the actor's. It then blocks cycles and blocks a change to a vehicle or job site
    /// type while the row has a parent or children. Finally it overwrites the fields.
    /// </summary>
    public async Task<LocationWriteResult> UpdateAsync(
        int id,
        SaveLocationRequest req,
        ApplicationUser actor,
        bool actorIsSystemAdmin = false,
        CancellationToken ct = default)
    {
        // Validate parent location if specified
        if (req.ParentLocationId.HasValue)
        {
            var locationType = await _context.LocationTypes.FindAsync(new object[] { req.LocationTypeId }, ct);

            // Check if the new location type is a Transport Vehicle or Job Site
            if (locationType != null && (locationType.IsTransportVehicle || locationType.IsJobSite))
            {
                var locationTypeName = locationType.IsTransportVehicle ? "Transport vehicles" : "Job sites";
                return LocationWriteResult.Invalid(
                    nameof(req.ParentLocationId),
                    $"{locationTypeName} cannot have parent locations. Only Fixed Company Locations can have parents.");
            }

            // Validate that the parent location is a Fixed Company Location
            var parentLocation = await _context.Locations
                .Include(l => l.LocationType)
                .FirstOrDefaultAsync(l => l.Id == req.ParentLocationId.Value &&
                                        ((actorIsSystemAdmin && _context.Locations.Any(t => t.Id == id && t.OrganizationId == l.OrganizationId)) ||
                                         (!actorIsSystemAdmin && l.OrganizationId == actor.OrganizationId)), ct);

            // For an administrator this is also null when id matches no location, because the
            // organization subquery then finds nothing.
            if (parentLocation == null)
            {
                return LocationWriteResult.Invalid(nameof(req.ParentLocationId), "Invalid parent location.");
            }

            // Check if the parent is a Transport Vehicle or Job Site
            if (parentLocation.LocationType != null &&
                (parentLocation.LocationType.IsTransportVehicle || parentLocation.LocationType.IsJobSite))
            {
                var parentLocationTypeName = parentLocation.LocationType.IsTransportVehicle ? "transport vehicle" : "job site";
                return LocationWriteResult.Invalid(
                    nameof(req.ParentLocationId),
                    $"Cannot set a {parentLocationTypeName} as a parent location. Only Fixed Company Locations can be parents.");
            }
        }

        // Check for circular references
        if (await WouldCreateCircularReference(id, req.ParentLocationId, ct))
        {
            // Example: moving location 7 under 3, where 3's parent is 9 and 9's parent is 7, walks
            // 3, 9, 7 and stops at 7, so this branch is taken.
            return LocationWriteResult.Invalid(nameof(req.ParentLocationId),
                "This would create a circular reference in the location hierarchy.");
        }

        // Children are loaded so the type-change check can see whether any exist. A null result
        // skips that check, and the lookup in the try block then reports MissingRow.
        var existingLocation = await _context.Locations
            .Include(l => l.ParentLocation)
            .Include(l => l.ChildLocations)
            .FirstOrDefaultAsync(l => l.Id == id &&
                (actorIsSystemAdmin || l.OrganizationId == actor.OrganizationId), ct);

        // Validate if changing location type to Transport Vehicle or Job Site
        if (existingLocation != null && req.LocationTypeId != existingLocation.LocationTypeId)
        {
            var newLocationType = await _context.LocationTypes.FindAsync(new object[] { req.LocationTypeId }, ct);
            if (newLocationType != null && (newLocationType.IsTransportVehicle || newLocationType.IsJobSite))
            {
                // Either relation blocks the change; when both exist, the message names only the
                // parent.
                if (existingLocation.ParentLocationId != null || existingLocation.ChildLocations.Any())
                {
                    var locationTypeName = newLocationType.IsTransportVehicle ? "transport vehicle" : "job site";
                    var relationshipType = existingLocation.ParentLocationId != null ? "a parent location" : "child locations";
                    return LocationWriteResult.Invalid(nameof(req.LocationTypeId),
                        $"Cannot change this location to a {locationTypeName} because it has {relationshipType}. " +
                        $"{(newLocationType.IsTransportVehicle ? "Transport vehicles" : "Job sites")} cannot have parent or child locations.");
                }
            }
        }

        try
        {
            // Fetched again with the same organization rule; these are the fields that get
            // overwritten.
            var location = await _context.Locations.FirstOrDefaultAsync(l => l.Id == id &&
                (actorIsSystemAdmin || l.OrganizationId == actor.OrganizationId), ct);
            if (location == null)
            {
                return LocationWriteResult.MissingRow();
            }

            location.Name = req.Name;
            location.LocationTypeId = req.LocationTypeId;
            location.Address = req.Address;
            location.ParentLocationId = req.ParentLocationId;
            location.Status = req.Status;

            // Update marks the entity as modified so all of its columns are written, not only the
            // five assigned above.
            _context.Update(location);
            await _context.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            // A concurrency failure on a row that no longer exists is reported as MissingRow; any
            // other is rethrown. LocationExists checks without any organization filter.
            if (!LocationExists(id))
            {
                return LocationWriteResult.MissingRow();
            }
            else
            {
                throw;
            }
        }

        return LocationWriteResult.Ok(id);
    }

    /// <summary>
    /// Applies blocking checks in order: not found in the actor's organization, system location,
    /// direct children, items, active transfers. Only when all pass does it soft-delete and clean
    /// preferred-source selections, committing everything in one save.
    /// </summary>
    public async Task<LocationDeleteResult> DeleteAsync(int id, ApplicationUser actor, CancellationToken ct = default)
    {
        var location = await _context.Locations
            .FirstOrDefaultAsync(l => l.Id == id && l.OrganizationId == actor.OrganizationId, ct);
        if (location == null)
        {
            return LocationDeleteResult.MissingRow();
        }

        if (location.IsSystemLocation)
        {
            return LocationDeleteResult.Blocked("System locations cannot be deleted.");
        }

        // Check for child locations
        var hasChildLocations = await _context.Locations
            .AnyAsync(l => l.ParentLocationId == id, ct);
        if (hasChildLocations)
        {
            return LocationDeleteResult.Blocked("Cannot delete location with child locations. Please move or delete child locations first.");
        }

        // Check for items at this location or any child locations
        var allLocationIds = await ExpandLocationIdsWithDescendants(actor.OrganizationId, new List<int> { id }, ct);
        // allLocationIds holds id plus every descendant in the actor's organization. Items with no
        // location, or that are soft-deleted, do not block.
        var hasItems = await _context.Items
            .AnyAsync(i => i.LocationId.HasValue && allLocationIds.Contains(i.LocationId.Value) && !i.IsDeleted, ct);
        if (hasItems)
        {
            return LocationDeleteResult.Blocked("Cannot delete location because it or its descendants contain items.");
        }

        // Check for active transfers involving this location
        var hasActiveTransfers = await _context.LocationTransferLogs
            .AnyAsync(t => (t.SourceLocationId == id || t.DestinationLocationId == id) &&
                          t.Status != TransferStatus.Cancelled &&
                          t.Status != TransferStatus.Completed &&
                          t.Status != TransferStatus.Failed, ct);
        // Only transfers naming this location directly count. Any status other than Cancelled,
        // Completed or Failed is treated as active.
        if (hasActiveTransfers)
        {
            return LocationDeleteResult.Blocked("Cannot delete location because it is used in active transfers.");
        }

        // Soft delete the location
        location.IsDeleted = true;
        // The row is kept and flagged for sync; nothing is written until the single
        // SaveChangesAsync at the end.
        location.IsPendingSync = true;

        // Prefer location among multiple by user selection: remove this location id from all job item and sales order item selections
        var locationSyncId = location.SyncId.ToString();
        // idStr drives a substring filter in the query, which also matches ids such as 15 or 25
        // when id is 5. The exact Remove below decides whether a row actually changes.
        var idStr = id.ToString();
        // IgnoreQueryFilters drops the model's global filters, so the soft-delete and organization
        // limits are restated in the Where clause.
        var jobItems = await _context.JobItems
            .IgnoreQueryFilters()
            .Where(ji => !ji.IsDeleted && ji.Job.OrganizationId == actor.OrganizationId
                && ji.PreferredSourceLocationIds != null
                && ji.PreferredSourceLocationIds.Contains(idStr))
            .ToListAsync(ct);
        foreach (var ji in jobItems)
        {
            if (!string.IsNullOrEmpty(ji.PreferredSourceLocationIds))
            {
                // Example with id 5: "[5,15]" becomes "[15]" and the row is flagged for sync, and
                // "[5]" becomes null. A row holding only "[15]" passes the filter but is left
                // untouched, because Remove finds no 5.
                var ids = System.Text.Json.JsonSerializer.Deserialize<List<int>>(ji.PreferredSourceLocationIds) ?? new List<int>();
                if (ids.Remove(id))
                {
                    ji.PreferredSourceLocationIds = ids.Count > 0 ? System.Text.Json.JsonSerializer.Serialize(ids) : null;
                    ji.IsPendingSync = true;
                }
            }
            // The sync-id list holds strings and is matched against the text form of the
            // location's SyncId. It is only examined on rows that the integer-id filter returned.
            if (!string.IsNullOrEmpty(ji.PreferredSourceLocationSyncIds))
            {
                var ids = System.Text.Json.JsonSerializer.Deserialize<List<string>>(ji.PreferredSourceLocationSyncIds) ?? new List<string>();
                if (ids.Remove(locationSyncId))
                    ji.PreferredSourceLocationSyncIds = ids.Count > 0 ? System.Text.Json.JsonSerializer.Serialize(ids) : null;
            }
        }

        // Same cleanup as for job items, applied to sales order items of the actor's organization.
        var salesOrderItems = await _context.SalesOrderItems
            .IgnoreQueryFilters()
            .Where(soi => !soi.IsDeleted && soi.SalesOrder.OrganizationId == actor.OrganizationId
                && soi.PreferredSourceLocationIds != null
                && soi.PreferredSourceLocationIds.Contains(idStr))
            .ToListAsync(ct);
        foreach (var soi in salesOrderItems)
        {
            if (!string.IsNullOrEmpty(soi.PreferredSourceLocationIds))
            {
                var ids = System.Text.Json.JsonSerializer.Deserialize<List<int>>(soi.PreferredSourceLocationIds) ?? new List<int>();
                if (ids.Remove(id))
                {
                    soi.PreferredSourceLocationIds = ids.Count > 0 ? System.Text.Json.JsonSerializer.Serialize(ids) : null;
                    soi.IsPendingSync = true;
                }
            }
            if (!string.IsNullOrEmpty(soi.PreferredSourceLocationSyncIds))
            {
                var ids = System.Text.Json.JsonSerializer.Deserialize<List<string>>(soi.PreferredSourceLocationSyncIds) ?? new List<string>();
                if (ids.Remove(locationSyncId))
                    soi.PreferredSourceLocationSyncIds = ids.Count > 0 ? System.Text.Json.JsonSerializer.Serialize(ids) : null;
            }
        }

        // One save commits the soft delete and every list edit together.
        await _context.SaveChangesAsync(ct);

        return LocationDeleteResult.Ok(location.Name);
    }

    /// <summary>
    /// Lighter create path. It validates name and type itself, accepts only system location types,
    /// skips the cycle check and always sets the status to Active. It returns the new location's
    /// path along with its Id.
    /// </summary>
    public async Task<LocationWriteResult> CreateQuickAsync(
        CreateLocationQuickRequest request,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        // Validate required fields
        if (string.IsNullOrWhiteSpace(request.Name))
            return LocationWriteResult.Invalid(nameof(request.Name), "Location name is required.");
        
        // Zero or negative type ids are rejected before any query runs.
        if (request.LocationTypeId <= 0)
            return LocationWriteResult.Invalid(nameof(request.LocationTypeId), "Location type is required.");

        // Get the location type to determine constraints - ONLY ALLOW SYSTEM LOCATION TYPES
        var locationTypeEntity = await _context.LocationTypes
            .FirstOrDefaultAsync(lt => lt.Id == request.LocationTypeId && lt.IsSystemType, ct);
        // Null when the id is unknown or names a type that is not a system type; both give the
        // same message.
        if (locationTypeEntity == null)
            return LocationWriteResult.Invalid(nameof(request.LocationTypeId), "Invalid location type.");

        // Validate parent assignment constraints
        if (request.ParentLocationId.HasValue)
        {
            // Transport vehicles and job sites cannot have parents
            if (locationTypeEntity.IsTransportVehicle || locationTypeEntity.IsJobSite)
            {
                // Unlike CreateAsync, the type is known to exist here, so the ban on parents for
                // vehicles and job sites always applies.
                var locationTypeName = locationTypeEntity.IsTransportVehicle ? "Transport vehicles" : "Job sites";
                return LocationWriteResult.Invalid(nameof(request.ParentLocationId), 
                    $"{locationTypeName} cannot have parent locations. Only Fixed Company Locations can have parents.");
            }

            // Validate parent location exists and is a Fixed Company Location
            var parentLocation = await _context.Locations
                .Include(l => l.LocationType)
                .FirstOrDefaultAsync(l => l.Id == request.ParentLocationId.Value &&
                                        l.OrganizationId == actor.OrganizationId, ct);
            
            if (parentLocation == null)
                return LocationWriteResult.Invalid(nameof(request.ParentLocationId), "Invalid parent location.");
            
            // Parent must be a Fixed Company Location (not a transport vehicle or job site)
            if (parentLocation.LocationType != null && 
                (parentLocation.LocationType.IsTransportVehicle || parentLocation.LocationType.IsJobSite))
            {
                var parentLocationTypeName = parentLocation.LocationType.IsTransportVehicle ? "transport vehicle" : "job site";
                return LocationWriteResult.Invalid(nameof(request.ParentLocationId), 
                    $"Cannot set a {parentLocationTypeName} as a parent location. Only Fixed Company Locations can be parents.");
            }
        }

        // Status is fixed to Active whatever the caller wants; the organization comes from the
        // actor.
        var location = new Location
        {
            Name = request.Name,
            LocationTypeId = request.LocationTypeId,
            Address = request.Address,
            ParentLocationId = request.ParentLocationId,
            Status = Flex.Models.LocationStatus.Active,
            OrganizationId = actor.OrganizationId
        };

        _context.Add(location);
        await _context.SaveChangesAsync(ct);

        // Build the full path of the new location
        string? parentPath = await _locationPathHelper.GetFullPathAsync(location);

        // The path string the helper builds for the saved location is carried in the result next
        // to the new Id.
        return LocationWriteResult.Ok(location.Id, parentPath);
    }

    /// <summary>
    /// Synchronous lookup with no organization filter, called only from the concurrency handler in
    /// UpdateAsync.
    /// </summary>
    private bool LocationExists(int id)
    {
        return _context.Locations.Any(e => e.Id == id);
    }

    /// <summary>
    /// Walks upward from the proposed parent, one query per ancestor, and reports a cycle when it
    /// reaches the location itself or an id already seen. A null parent means no cycle, and an id
    /// that matches no row ends the walk as if it were a root.
    /// </summary>
    private async Task<bool> WouldCreateCircularReference(int locationId, int? newParentId, CancellationToken ct = default)
    {
        if (newParentId == null) return false;

        var currentParentId = newParentId;
        var visited = new HashSet<int>();

        while (currentParentId != null)
        {
            // The visited set ends the loop on a cycle already stored that does not pass through
            // locationId, for example 3 to 9 to 3.
            if (visited.Contains(currentParentId.Value) || currentParentId == locationId)
            {
                return true;
            }

            visited.Add(currentParentId.Value);
            var parent = await _context.Locations.FirstOrDefaultAsync(l => l.Id == currentParentId.Value, ct);
            currentParentId = parent?.ParentLocationId;
        }

        return false;
    }

    /// <summary>
    /// Returns the given location IDs plus all descendant location IDs (children, grandchildren, etc.).
    /// Used for constraint checks so items at child locations block deletion of the parent.
    /// </summary>
    private async Task<List<int>> ExpandLocationIdsWithDescendants(int orgId, List<int> locationIds, CancellationToken ct = default)
    {
        // All of the organization's id and parent pairs load in one query, so the traversal below
        // runs in memory with no further round trips.
        var parentChildPairs = await _context.Locations
            .Where(l => l.OrganizationId == orgId)
            .Select(l => new { l.Id, l.ParentLocationId })
            .ToListAsync(ct);
        var childrenByParent = parentChildPairs
            .Where(l => l.ParentLocationId.HasValue)
            .GroupBy(l => l.ParentLocationId!.Value)
            .ToDictionary(g => g.Key, g => g.Select(l => l.Id).ToList());

        // Breadth-first expansion. Example: starting from {1} with 1 having children {2,3} and 3
        // having child {4} yields {1,2,3,4}. A false result from result.Add stops re-queuing, so a
        // stored cycle cannot loop forever.
        var result = new HashSet<int>(locationIds);
        var queue = new Queue<int>(locationIds);
        while (queue.Count > 0)
        {
            var currentId = queue.Dequeue();
            if (childrenByParent.TryGetValue(currentId, out var childIds))
            {
                foreach (var childId in childIds)
                {
                    if (result.Add(childId))
                        queue.Enqueue(childId);
                }
            }
        }
        // The list order follows HashSet enumeration, so callers should rely only on membership.
        return result.ToList();
    }
}

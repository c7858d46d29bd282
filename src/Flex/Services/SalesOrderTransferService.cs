using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    /// <summary>
    /// Service for orchestrating sales order transfers
    /// Handles the creation of multi-item, multi-location transfers for sales orders
    /// </summary>
    public partial class SalesOrderTransferService : ISalesOrderTransferService
    {
        private readonly ApplicationDbContext _context;
        private readonly ILogger<SalesOrderTransferService> _logger;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IConfiguration _configuration;

        public SalesOrderTransferService(
            ApplicationDbContext context,
            ILogger<SalesOrderTransferService> logger,
            IServiceScopeFactory scopeFactory,
            IConfiguration configuration)
        {
            _context = context;
            _logger = logger;
            _scopeFactory = scopeFactory;
            _configuration = configuration;
        }

        /// <summary>
        /// Creates a transfer for a sales order by finding all items and locations
        /// </summary>
        /// <param name="salesOrderId">The sales order ID</param>
        /// <param name="initiatedById">User ID who is initiating the transfer</param>
        /// <returns>The created or updated transfer</returns>
        public async Task<LocationTransferLog> CreateTransferForSalesOrderAsync(int salesOrderId, string initiatedById)
        {
            var salesOrder = await _context.SalesOrders
                .Include(so => so.Items)
                    .ThenInclude(i => i.ItemTemplate)
                .Include(so => so.Customer)
                .Include(so => so.DeliveryAddress)
                .Include(so => so.SourceLocations)
                    .ThenInclude(sl => sl.Location)
                .FirstOrDefaultAsync(so => so.Id == salesOrderId);

            if (salesOrder == null)
            {
                throw new ArgumentException($"Sales order {salesOrderId} not found");
            }

            // Determine source locations (can be multiple)
            var sourceLocations = await GetSourceLocationsAsync(salesOrder);
            // An order with no explicit sources and no matching locations stops here, before any
            // transaction starts or anything is written.
            if (!sourceLocations.Any())
            {
                throw new SalesOrderTransferException("No source locations found for sales order");
            }

            // Determine destination location
            var destinationLocation = await EnsureDeliveryLocationAsync(salesOrder);

            // Use the first source location as the primary source for the transfer (for backwards compatibility)
            var primarySourceLocation = sourceLocations.First();

            // Create a single transfer that will consolidate all items
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // Create the main transfer
                var transfer = new LocationTransferLog
                {
                    SourceLocationId = primarySourceLocation.Id,
                    DestinationLocationId = destinationLocation.Id,
                    TransferDate = DateTime.UtcNow,
                    Status = TransferStatus.Pending,
                    OrganizationId = salesOrder.OrganizationId,
                    InitiatedById = initiatedById,
                    Notes = $"Auto-created for Sales Order #{salesOrder.OrderNumber}",
                    SalesOrderId = salesOrderId,
                    IsSalesOrderTransfer = true,
                    RequiresApproval = false, // Sales order transfers typically don't require approval
                    HasWaypoints = sourceLocations.Count > 1 // Multi-stop if multiple sources
                };

                _context.LocationTransferLogs.Add(transfer);
                // Saving here makes the database assign transfer.Id, which the waypoints, the link
                // record and every TransferItem below copy as a foreign key. Without this save
                // they would all carry 0. The save sits inside the transaction, so a later failure
                // still rolls the transfer back.
                await _context.SaveChangesAsync(); // Save transfer first to get ID

                // Create waypoints for additional source locations (everything except the first which is the primary source)
                if (sourceLocations.Count > 1)
                {
                    // Waypoints are only added to the context here. They are written by the
                    // SaveChangesAsync after the items, so all of them commit or roll back with
                    // the transfer.
                    CreateWaypointsForSourceLocationsWithoutSave(transfer, sourceLocations);
                }

                // Create the SalesOrderTransfer linking record
                var salesOrderTransfer = new SalesOrderTransfer
                {
                    SalesOrderId = salesOrderId,
                    TransferId = transfer.Id,
                    TransferType = "Shipment", // Default to shipment for sales orders
                    Notes = "Initial fulfillment transfer"
                };

                _context.SalesOrderTransfers.Add(salesOrderTransfer);

                // Group sales order items by product type to consolidate
                await CreateTransferItemsAsync(transfer, salesOrder, sourceLocations);

                // This single save persists the waypoints, the SalesOrderTransfer link and all
                // TransferItems together before the commit.
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();

                return transfer;
            }
            catch (Exception)
            {
                // Rolling back also removes the transfer row saved earlier, so a failed run leaves
                // no half-built transfer behind.
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Gets all child location IDs for a given parent location (recursively)
        /// </summary>
        private async Task<List<int>> GetLocationHierarchyAsync(int parentLocationId)
        {
            // The result starts with the parent itself and then adds descendants depth-first. Only
            // Active children are followed, so the subtree under an inactive child is left out.
            // Each node costs one query.
            var locations = new List<int> { parentLocationId };

            var childLocations = await _context.Locations
                .Where(l => l.ParentLocationId == parentLocationId && l.Status == LocationStatus.Active)
                .Select(l => l.Id)
                .ToListAsync();

            foreach (var childId in childLocations)
            {
                var childHierarchy = await GetLocationHierarchyAsync(childId);
                locations.AddRange(childHierarchy);
            }

            return locations;
        }

        /// <summary>
        /// Gets the source locations for a sales order (can be multiple)
        /// </summary>
        private async Task<List<Location>> GetSourceLocationsAsync(SalesOrder salesOrder)
        {
            Console.WriteLine($"GetSourceLocationsAsync for Sales Order {salesOrder.Id}");
            
            // If source locations were explicitly selected, use them
            if (salesOrder.SourceLocations != null && salesOrder.SourceLocations.Any())
            {
                // Explicit sources are ordered by Priority, so the lowest Priority value becomes
                // the primary source. Entries whose Location failed to load are dropped, which can
                // shorten the list or leave it empty.
                var sourceLocations = salesOrder.SourceLocations
                    .OrderBy(sl => sl.Priority)
                    .Select(sl => sl.Location)
                    .Where(l => l != null)
                    .ToList();

                Console.WriteLine($"  Using {sourceLocations.Count} explicitly selected source locations");
                return sourceLocations;
            }

            // Fallback for orders without explicitly selected source locations
            Console.WriteLine("  No explicit source locations, falling back to warehouse search");
            // The warehouse search is used only when the order has no explicit source entries at
            // all.
            var warehouses = await GetWarehouseLocationsAsync(salesOrder.OrganizationId);
            if (warehouses.Any())
            {
                Console.WriteLine($"  Found {warehouses.Count} warehouse location(s)");
                return warehouses;
            }
                
            Console.WriteLine("  WARNING: No source locations found!");
            return new List<Location>();
        }

        /// <summary>
        /// Gets all warehouse locations for an organization
        /// </summary>
        private async Task<List<Location>> GetWarehouseLocationsAsync(int organizationId)
        {
            _logger.LogWarning("GetWarehouseLocationsAsync called for org {OrgId}", organizationId);

            // Active locations whose location type is a warehouse
            var warehouses = await _context.Locations
                .Include(l => l.LocationType)
                .Where(l => l.OrganizationId == organizationId
                         && l.LocationType != null
                         && l.LocationType.Name.Contains("Warehouse")
                         && l.Status == LocationStatus.Active)
                .ToListAsync();

            if (warehouses.Any())
            {
                Console.WriteLine($"  Found {warehouses.Count} locations with 'Warehouse' location type");
                return warehouses;
            }

            // Fallback 1: locations with 'Warehouse' in the name, excluding job sites
            var byName = await _context.Locations
                .Include(l => l.LocationType)
                .Where(l => l.OrganizationId == organizationId
                         && l.Name.Contains("Warehouse")
                         && l.Status == LocationStatus.Active
                         && (l.LocationType == null || !l.LocationType.IsJobSite))
                .ToListAsync();

            if (byName.Any())
            {
                Console.WriteLine($"  Found {byName.Count} locations with 'Warehouse' in name");
                return byName;
            }

            // Fallback 2: top-level (no parent), active, non-job-site locations.
            // Covers orgs where LocationType isn't set.
            var topLevel = await _context.Locations
                .Include(l => l.LocationType)
                .Where(l => l.OrganizationId == organizationId
                         && l.Status == LocationStatus.Active
                         && l.ParentLocationId == null
                         && (l.LocationType == null || !l.LocationType.IsJobSite))
                .ToListAsync();

            _logger.LogWarning("GetWarehouseLocationsAsync last-resort: found {Count} active non-job-site top-level locations: {Names}",
                topLevel.Count, string.Join(", ", topLevel.Select(l => $"{l.Name}(ID:{l.Id})")));
            return topLevel;
        }

        /// <summary>
        /// Gets the main warehouse location (first warehouse found)
        /// </summary>
        private async Task<Location?> GetMainWarehouseLocationAsync(int organizationId)
        {
            var warehouses = await GetWarehouseLocationsAsync(organizationId);
            // The "main" warehouse is simply the first returned row. No ordering is applied, so
            // which location this is depends on the database.
            return warehouses.FirstOrDefault();
        }

        /// <summary>
        /// Creates transfer waypoints for multi-location source transfers
        /// </summary>
        private void CreateWaypointsForSourceLocationsWithoutSave(LocationTransferLog transfer,
            List<Location> sourceLocations)
        {
            // The first source location is already the transfer's source location
            // Create waypoints for additional source locations (everything except the first)
            for (int i = 1; i < sourceLocations.Count; i++)
            {
                // WaypointOrder starts at 1 because index 0 is the primary source already stored
                // on the transfer. With three sources, waypoints get orders 1 and 2.
                var waypoint = new TransferWaypoint
                {
                    LocationTransferLogId = transfer.Id,
                    LocationId = sourceLocations[i].Id,
                    WaypointOrder = i,
                    Status = WaypointStatus.Pending,
                    Notes = $"Pickup stop at {sourceLocations[i].Name}"
                };

                _context.TransferWaypoints.Add(waypoint);
            }
        }

        /// <summary>
        /// Creates transfer waypoints for multi-location source transfers (async version that saves)
        /// </summary>
        private async Task CreateWaypointsForSourceLocations(LocationTransferLog transfer,
            List<Location> sourceLocations)
        {
            // The first source location is already the transfer's source location
            // Create waypoints for additional source locations (everything except the first)
            for (int i = 1; i < sourceLocations.Count; i++)
            {
                var waypoint = new TransferWaypoint
                {
                    LocationTransferLogId = transfer.Id,
                    LocationId = sourceLocations[i].Id,
                    WaypointOrder = i, // 0-based index: 0 = first source (already in source location), 1 = second source, 2 = third source, etc.
                    Status = WaypointStatus.Pending,
                    Notes = $"Pickup stop at {sourceLocations[i].Name}"
                };

                _context.TransferWaypoints.Add(waypoint);
            }

            // Saving gives the waypoints their Ids before one of them is chosen as the current
            // waypoint.
            await _context.SaveChangesAsync();

            // Set the current waypoint to the first actual waypoint (index 1)
            if (sourceLocations.Count > 1)
            {
                // This picks the lowest WaypointOrder among all waypoints already stored for the
                // transfer, including any created earlier.
                var firstActualWaypoint = await _context.TransferWaypoints
                    .Where(w => w.LocationTransferLogId == transfer.Id)
                    .OrderBy(w => w.WaypointOrder)
                    .FirstOrDefaultAsync();

                if (firstActualWaypoint != null)
                {
                    transfer.CurrentWaypointId = firstActualWaypoint.Id;
                    _context.LocationTransferLogs.Update(transfer);
                    await _context.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Synchronizes the transfer status with the sales order
        /// </summary>
        public async Task SyncTransferStatusAsync(int salesOrderId, string newStatus)
        {
            await UpdateFulfillmentStatusAsync(salesOrderId);
        }

        /// <summary>
        /// Updates the fulfillment status of a sales order based on transfers
        /// </summary>
        public async Task UpdateFulfillmentStatusAsync(int salesOrderId)
        {
            var salesOrder = await _context.SalesOrders.FirstOrDefaultAsync(so => so.Id == salesOrderId);
            if (salesOrder == null)
                return;

            // Get all transfers for this sales order
            var transfers = await _context.SalesOrderTransfers
                .Where(st => st.SalesOrderId == salesOrderId)
                .Include(st => st.Transfer)
                .ToListAsync();

            // The status "None" applies when there are no links, or when every link's transfer is
            // missing.
            if (!transfers.Any() || transfers.All(t => t.Transfer == null))
            {
                salesOrder.FulfillmentStatus = "None";
                salesOrder.IsPendingSync = true;
                await _context.SaveChangesAsync();
                return;
            }

            // Cancelled transfers are left out of the roll-up. The order reads "Cancelled" only
            // when every existing transfer is cancelled.
            var activeTransfers = transfers.Where(t => t.Transfer != null && t.Transfer.Status != TransferStatus.Cancelled).ToList();

            if (!activeTransfers.Any())
            {
                salesOrder.FulfillmentStatus = "Cancelled";
                salesOrder.IsPendingSync = true;
                await _context.SaveChangesAsync();
                return;
            }

            // Use the status with the highest priority (lowest priority value) among active transfers
            var newStatus = "Completed";
            // The lowest priority value wins. "Completed" is kept only if no active transfer maps
            // to a priority below int.MaxValue.
            var bestPriority = int.MaxValue;

            foreach (var transfer in activeTransfers)
            {
                var fulfillmentStatus = SalesOrderFulfillmentStatus.FromTransferStatus(transfer.Transfer!.Status);
                var priority = SalesOrderFulfillmentStatus.GetPriority(fulfillmentStatus);
                if (priority < bestPriority)
                {
                    bestPriority = priority;
                    newStatus = fulfillmentStatus;
                }
            }

            salesOrder.FulfillmentStatus = newStatus;
            // IsPendingSync is set on every path that writes a status, so each change is flagged
            // for sync.
            salesOrder.IsPendingSync = true;
            await _context.SaveChangesAsync();
        }
    }
}

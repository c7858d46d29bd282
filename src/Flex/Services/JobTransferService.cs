using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
	/// <summary>
	/// Implementation of job transfer operations
	/// </summary>
	public partial class JobTransferService : IJobTransferService
	{
		private readonly ApplicationDbContext _context;
		private readonly ISubUnitStockService _subUnits;

		public const string CounterSaleNotePrefix = "Counter sale for Job #";
		public const string DirectSaleNotePrefix = "Direct sale for Job #";

		public JobTransferService(ApplicationDbContext context, ISubUnitStockService subUnits)
		{
			_context = context;
			_subUnits = subUnits;
		}

		private static List<int>? ParseIntListJson(string? json)
		{
			if (string.IsNullOrEmpty(json)) return null;
			// Malformed JSON is treated like an absent list, so the draw gets no preferred
			// locations instead of failing.
			try { return System.Text.Json.JsonSerializer.Deserialize<List<int>>(json); }
			catch { return null; }
		}

		/// <summary>
		/// Adds sub-unit location transfer lines by drawing units from warehouse breakdowns, grouped per source location.
		/// Any shortfall is recorded against the job's destination location (no lot/size/drum fragmentation).
		/// </summary>
		private async Task<(int covered, int? firstLocationId)> AddSubUnitSaleLinesAsync(
			JobItem jobItem, int units, string? consumptionNote, bool recordShortfall,
			Func<int?, Task<LocationTransferLog>> transferForLocation, string noteLabel)
		{
			var preferred = ParseIntListJson(jobItem.PreferredSourceLocationIds);
			var result = await _subUnits.DrawUnitsAsync(jobItem.ItemTemplateId, units, preferred, consumptionNote);
			var name = jobItem.ItemTemplate?.Name ?? "Item";
			var covered = 0;
			int? firstLocationId = null;

			// One delivered line per source location, each keeping only its own draws in
			// SubUnitDrawsJson.
			foreach (var group in result.Draws.GroupBy(d => d.LocationId))
			{
				var drawn = group.Sum(d => d.Units);
				// Skips a location whose draws add up to zero or less, so no empty line is written
				// for it.
				if (drawn <= 0) continue;
				var transfer = await transferForLocation(group.Key);
				transfer.TransferItems.Add(new LocationTransferItem
				{
					ItemId = null,
					ItemTemplateId = jobItem.ItemTemplateId,
					ItemTemplateSyncId = jobItem.ItemTemplate?.SyncId,
					Quantity = drawn,
					QuantityDelivered = drawn,
					JobItemId = jobItem.Id,
					DestinationLocationId = transfer.DestinationLocationId,
					Status = TransferItemStatus.Delivered,
					Notes = noteLabel + ": " + name,
					SubUnitDrawsJson = SubUnitStockService.SerializeDraws(group)
				});
				// Keeps the first location that actually supplied units; groups that drew nothing
				// never set it.
				firstLocationId ??= group.Key;
				covered += drawn;
			}

			if (result.Shortfall > 0 && recordShortfall)
			{
				// A null location asks the callback for the transfer used for shortfall lines, and
				// the line takes that transfer's destination.
				var transfer = await transferForLocation(null);
				transfer.TransferItems.Add(new LocationTransferItem
				{
					ItemId = null,
					ItemTemplateId = jobItem.ItemTemplateId,
					ItemTemplateSyncId = jobItem.ItemTemplate?.SyncId,
					Quantity = result.Shortfall,
					QuantityDelivered = result.Shortfall,
					JobItemId = jobItem.Id,
					DestinationLocationId = transfer.DestinationLocationId,
					Status = TransferItemStatus.Delivered,
					Notes = noteLabel + " without stock: " + name,
					SubUnitDrawsJson = "[]",
					SubUnitShortfallUnits = result.Shortfall
				});
				// The shortfall counts as covered because it is booked as delivered without stock,
				// so callers see the full amount as handled.
				covered += result.Shortfall;
			}
			return (covered, firstLocationId);
		}

		/// <summary>
		/// Create a transfer for a job - finds required items and creates transfer at job site location
		/// </summary>
		public async Task<(LocationTransferLog? transfer, string message)> CreateTransferForJobAsync(int jobId, string initiatedById)
		{
			// Get the job with its items
			var job = await _context.Jobs
				.Include(j => j.Items.Where(ji => !ji.IsDeleted))
				.ThenInclude(ji => ji.ItemTemplate)
				.Include(j => j.JobSiteLocation)
				.Include(j => j.Transfers)
					.ThenInclude(t => t.TransferItems)
				.FirstOrDefaultAsync(j => j.Id == jobId);

			if (job == null)
			{
				return (null, "Job not found.");
			}

			if (!job.JobSiteLocationId.HasValue)
			{
				return (null, "Job has no job site location assigned.");
			}

			// Get all job items that need to be transferred (not already reserved or with active transfers)
			var eligibleItems = job.Items.Where(ji => ji.Status == JobItemStatus.Planned && !ji.IsDeleted).ToList();
			
			if (!eligibleItems.Any())
			{
				return (null, "No items need to be transferred.");
			}

			// Check if negative inventory is allowed for the organization
			var allowNegativeInventory = await _context.OrganizationSettings
				.Where(s => s.OrganizationId == job.OrganizationId)
				.Select(s => s.AllowNegativeInventory)
				.FirstOrDefaultAsync();

			// Get all currently excluded item IDs (items already in active transfers or reserved for other jobs)
			var excludedItemIds = await GetItemsAtAuthorizedLocationsAsync(job);

			// Calculate quantities already in in-transit transfers per job item
			// This prevents over-transferring when adding items to an existing transfer
			var inTransitByJobItem = new Dictionary<int, int>();
			if (job.Transfers != null)
			{
				// Only count transfers that are not completed/cancelled/failed
				foreach (var transfer in job.Transfers.Where(t => 
					t.Status != TransferStatus.Cancelled && 
					t.Status != TransferStatus.Failed && 
					t.Status != TransferStatus.Completed))
				{
					if (transfer.TransferItems != null)
					{
						foreach (var transferItem in transfer.TransferItems)
						{
							if (transferItem.JobItemId.HasValue)
							{
								if (!inTransitByJobItem.ContainsKey(transferItem.JobItemId.Value))
									inTransitByJobItem[transferItem.JobItemId.Value] = 0;
								inTransitByJobItem[transferItem.JobItemId.Value] += transferItem.Quantity;
							}
						}
					}
				}
			}

			// Use a transaction to ensure atomicity
			using var transaction = await _context.Database.BeginTransactionAsync();
			try
			{
				// Create the transfer
				var transfer = new LocationTransferLog
				{
					DestinationLocationId = job.JobSiteLocationId.Value,
					TransferDate = DateTime.UtcNow,
					Status = TransferStatus.Pending,
					OrganizationId = job.OrganizationId,
					InitiatedById = initiatedById,
					Notes = $"Auto-created for Job #{job.JobNumber}",
					JobId = jobId,
					IsJobTransfer = true,
					RequiresApproval = false
				};

				_context.LocationTransferLogs.Add(transfer);
				// Saved before any lines are built so the log has its database Id; the transfer
				// items below use it as LocationTransferLogId.
				await _context.SaveChangesAsync();

				var totalItemsAdded = 0;
				int? primarySourceLocationId = null;

				// Create transfer items for each job item
				foreach (var jobItem in eligibleItems)
				{
					// Calculate how much still needs to be transferred for this job item
					// Now accounts for both delivered items AND items already in-transit
					var inTransitQuantity = inTransitByJobItem.GetValueOrDefault(jobItem.Id, 0);
					// Example: a job item of 10 with 3 delivered and 4 already on open transfers
					// leaves 3 to send. Counting open transfers lets a repeat call add only what
					// is still missing.
					var remainingToTransfer = jobItem.Quantity - jobItem.DeliveredQuantity - inTransitQuantity;
					
					if (remainingToTransfer <= 0)
					{
						// This job item is already fully covered by existing pending/approved transfers
						continue;
					}

					var isSubUnitLine = jobItem.ItemTemplate != null && jobItem.ItemTemplate.IsSubUnit;

					if (jobItem.ItemTemplate != null && (jobItem.ItemTemplate.IsMiscItem || isSubUnitLine))
					{
						// Misc or sub-unit line: no specific item is reserved
						var forced = remainingToTransfer;
						// Only sub-unit lines are capped by stock; misc lines are always queued
						// for the full remaining quantity.
						if (isSubUnitLine && !allowNegativeInventory)
						{
							// Don't queue units that don't exist
							var availableSub = await _subUnits.GetAvailableUnitsAsync(jobItem.ItemTemplateId, null);
							// Caps the line at the units that exist, and a negative available
							// count is treated as zero; with 5 wanted and 2 available only 2 are
							// queued, and with none available the line is skipped and the job item
							// stays Planned.
							forced = Math.Min(remainingToTransfer, Math.Max(0, availableSub));
						}
						if (forced > 0)
						{
							var transferItem = new LocationTransferItem
							{
								LocationTransferLogId = transfer.Id,
								ItemId = null, // No specific item for sub-unit lines
								ItemTemplateId = jobItem.ItemTemplateId,
								ItemTemplateSyncId = jobItem.ItemTemplate?.SyncId,
								Quantity = forced,
								JobItemId = jobItem.Id,
								DestinationLocationId = transfer.DestinationLocationId,
								Status = TransferItemStatus.Pending,
								Notes = isSubUnitLine ? $"Sub-units: {jobItem.ItemTemplate.Name}" : $"Misc item: {jobItem.ItemTemplate.Name}"
							};
							_context.LocationTransferItems.Add(transferItem);
							totalItemsAdded++;
							// Misc and sub-unit lines are marked Reserved as soon as any quantity
							// is queued, even when it is less than what remains.
							jobItem.Status = JobItemStatus.Reserved;
							jobItem.ReservedDate = DateTime.UtcNow;
						}
						continue;
					}

					// Find available items for this job item, considering already excluded items
					var selectedItems = await FindItemsForJobItemAsync(jobItem, remainingToTransfer, excludedItemIds, job.OrganizationId);
					
					// Calculate how many items we couldn't find
					var shortfall = remainingToTransfer - selectedItems.Count;
					
					// If negative inventory is allowed and we have a shortfall, add an item without ItemId
					if (allowNegativeInventory && shortfall > 0)
					{
						var transferItem = new LocationTransferItem
						{
							LocationTransferLogId = transfer.Id,
							ItemId = null, // No specific item - will go negative
							ItemTemplateId = jobItem.ItemTemplateId,
							ItemTemplateSyncId = jobItem.ItemTemplate?.SyncId,
							Quantity = shortfall,
							JobItemId = jobItem.Id,
							DestinationLocationId = transfer.DestinationLocationId,
							Status = TransferItemStatus.Pending,
							Notes = $"Shortfall (negative stock): {jobItem.ItemTemplate?.Name ?? "Item"}"
						};

						_context.LocationTransferItems.Add(transferItem);
						totalItemsAdded++;

						// Mark job item as reserved since transfer exists and will fulfill
						if (jobItem.Status == JobItemStatus.Planned)
						{
							jobItem.Status = JobItemStatus.Reserved;
							jobItem.ReservedDate = DateTime.UtcNow;
						}
					}

					// Add transfer items for found items
					if (selectedItems.Any())
					{
						// Group by template + location for more efficient transfers
						// Transfer items should keep their source locations so drivers know where to pick them up
						var itemsByTemplateAndLocation = selectedItems.GroupBy(s => new { s.TemplateId, s.LocationId }).ToList();

						foreach (var group in itemsByTemplateAndLocation)
						{
							// All items in a group share one template and source location, so one
							// line carries them all, with the count as Quantity and the ids in
							// GroupedItemIds.
							var itemIdsInGroup = group.Select(g => g.ItemId).ToList();
							var quantity = itemIdsInGroup.Count; // Total count of items in this group
							var groupedItemIdsString = string.Join(",", itemIdsInGroup);

							// Track first source location as primary for the transfer
							if (primarySourceLocationId == null && group.Key.LocationId.HasValue)
							{
								// Only the first group with a known location becomes the
								// transfer's source; items from other locations keep their own
								// location in the group data.
								primarySourceLocationId = group.Key.LocationId;
							}

							// Resolve template SyncId so the grouped transfer item pairs to its job item on the driver device
							var templateSyncId = await _context.ItemTemplates
								.Where(t => t.Id == group.Key.TemplateId)
								.Select(t => t.SyncId)
								.FirstOrDefaultAsync();

							var transferItem = new LocationTransferItem
							{
								LocationTransferLogId = transfer.Id,
								ItemId = itemIdsInGroup.First(), // Keep first item ID for backwards compatibility
								ItemTemplateId = group.Key.TemplateId,
								ItemTemplateSyncId = templateSyncId,
								Quantity = quantity,
								GroupedItemIds = groupedItemIdsString,
								JobItemId = jobItem.Id,
								DestinationLocationId = transfer.DestinationLocationId,
								Status = TransferItemStatus.Pending,
								Notes = $"For job item: {jobItem.ItemTemplate?.Name ?? "Unknown"}"
							};

							_context.LocationTransferItems.Add(transferItem);
							totalItemsAdded++;

							// Mark items as having active transfers
							foreach (var itemId in itemIdsInGroup)
							{
								var item = await _context.Items.FindAsync(itemId);
								// An id not found in the Items set gets no ActiveTransferId and is
								// not added to the exclusion set, though it stays listed in the
								// grouped line.
								if (item != null)
								{
									item.ActiveTransferId = transfer.Id;
									// Adding the id to the exclusion set stops a later job item in
									// this loop from picking the same physical item.
									excludedItemIds.Add(itemId);
								}
							}
						}

						// Mark job item as reserved
						if (selectedItems.Any())
						{
							jobItem.Status = JobItemStatus.Reserved;
							jobItem.ReservedDate = DateTime.UtcNow;
							jobItem.IsPendingSync = true;
						}
					}
				}

				// If no items were actually added to the transfer, rollback and return error
				if (totalItemsAdded == 0)
				{
					// When nothing was added, the empty transfer log saved earlier is rolled back
					// with the transaction, so no bare transfer is left behind.
					await transaction.RollbackAsync();
					return (null, "No inventory items available for transfer. Check item availability and source locations.");
				}

				// Set the source location to the first source found
				transfer.SourceLocationId = primarySourceLocationId;
				await _context.SaveChangesAsync();
				await transaction.CommitAsync();
				return (transfer, $"Transfer created with {totalItemsAdded} item group(s).");
			}
			catch (Exception)
			{
				// Any failure undoes the saved transfer log and all staged changes before the
				// exception is rethrown.
				await transaction.RollbackAsync();
				throw;
			}
		}
	}
}

using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Service for returning rented/sold items back to inventory.
/// Handles returning items from completed transfers and updating stock records.
/// </summary>
public partial class ItemReturnService : IItemReturnService
{
    private readonly ApplicationDbContext _context;
    private readonly ISalesOrderTransferService _salesOrderTransferService;
    private readonly IInventoryStockService _inventoryStockService;
    private readonly IInvoicedLineService _invoicedLineService;
    private readonly ISubUnitStockService _subUnits;
    private readonly ILogger<ItemReturnService> _logger;

    public ItemReturnService(
        ApplicationDbContext context,
        ISalesOrderTransferService salesOrderTransferService,
        IInventoryStockService inventoryStockService,
        IInvoicedLineService invoicedLineService,
        ISubUnitStockService subUnits,
        ILogger<ItemReturnService> logger)
    {
        _context = context;
        _salesOrderTransferService = salesOrderTransferService;
        _inventoryStockService = inventoryStockService;
        _invoicedLineService = invoicedLineService;
        _subUnits = subUnits;
        _logger = logger;
    }

    /// <summary>
    /// Gets all items from completed transfers that can be returned for a given job.
    /// </summary>
    public async Task<ReturnModalData> GetReturnableItemsForJobAsync(int jobId, int organizationId)
    {
        var completedTransfers = await _context.LocationTransferLogs
            .Where(t => t.JobId == jobId &&
                        t.OrganizationId == organizationId &&
                        t.Status == TransferStatus.Completed)
            .Include(t => t.TransferItems)
                .ThenInclude(ti => ti.ItemTemplate)
            .Include(t => t.SourceLocation)
            .Include(t => t.DestinationLocation)
            .ToListAsync();

        var data = await GetReturnModalDataAsync(jobId, organizationId, "Job", completedTransfers);
        // Only jobs gather undelivered and refundable service lines; the sales-order variant
        // returns transfer items alone.
        await PopulateUndeliveredLinesAsync(data, jobId, organizationId);
        await BuildRefundableGeneralServiceLines(data, jobId, organizationId);
        return data;
    }


    /// <summary>
    /// Gets all items from completed transfers that can be returned for a given sales order.
    /// </summary>
    public async Task<ReturnModalData> GetReturnableItemsForSalesOrderAsync(int salesOrderId, int organizationId)
    {
        var completedTransfers = await _context.LocationTransferLogs
            .Where(t => t.SalesOrderId == salesOrderId &&
                        t.OrganizationId == organizationId &&
                        t.Status == TransferStatus.Completed)
            .Include(t => t.TransferItems)
                .ThenInclude(ti => ti.ItemTemplate)
            .Include(t => t.SourceLocation)
            .Include(t => t.DestinationLocation)
            .ToListAsync();

        return await GetReturnModalDataAsync(salesOrderId, organizationId, "SalesOrder", completedTransfers);
    }

    /// <summary>
    /// Returns items from completed transfers back to their source locations.
    /// </summary>
    public async Task<ReturnResult> ReturnItemsAsync(ReturnItemsRequest request, int? organizationId = null)
    {
        try
        {
            var itemIdsToReturn = request.Items.Select(i => i.ItemId).ToList();
            var untrackedEntries = (request.UntrackedLines ?? new List<UntrackedReturnEntry>())
                .Where(u => u.Quantity > 0).ToList();
            var undeliveredEntries = (request.UndeliveredLines ?? new List<UndeliveredReturnEntry>())
                .Where(u => u.Quantity > 0).ToList();

            // Use the explicitly passed org ID, falling back to the entity's org if not provided
            var returnOrgId = organizationId ?? await ResolveEntityOrganizationIdAsync(request.EntityId, request.EntityType);

            // QueryFilter on Item has no tenant clause, so we must include it manually.
            // CRITICAL: without this filter, items from ALL orgs are returned and their stocks get modified.
            var items = await _context.Items
                .IgnoreQueryFilters()
                .Where(i => itemIdsToReturn.Contains(i.Id) && i.OrganizationId == returnOrgId)
                .ToListAsync();

            // Collect already-returned item IDs for the summary message: live units no longer on an
            // open line of a completed transfer (a unit delivered where stock is not consumed stays live)
            var openItemIds = (await GetTransferItemsForItems(itemIdsToReturn, request.EntityId, request.EntityType))
                .SelectMany(GetItemIdsFromTransferItem).ToHashSet();
            var alreadyReturned = items.Where(i => !i.IsDeleted && !openItemIds.Contains(i.Id)).Select(i => i.Id).ToHashSet();
            if (alreadyReturned.Any())
            {
                _logger.LogWarning(
                    "Return request for {EntityType} {EntityId} contained {Count} already-returned item(s); skipping: {ItemIds}",
                    request.EntityType, request.EntityId, alreadyReturned.Count, string.Join(",", alreadyReturned));
                // Already-returned items are dropped from both the entity list and the ID list so
                // later steps never restock or deduct them twice; the IDs stay in alreadyReturned
                // only to pick the failure message.
                items = items.Where(i => !alreadyReturned.Contains(i.Id)).ToList();
                itemIdsToReturn = itemIdsToReturn.Where(id => !alreadyReturned.Contains(id)).ToList();
            }


            // A return is valid if it carries tracked items, untracked lines, or service
            // lines with refund money — a service-only return has no items or transfers at all.
            var hasServiceRefunds = request.ServiceLines != null && request.ServiceLines.Any();
            // Untracked and undelivered entries were already filtered to Quantity > 0, so
            // zero-quantity lines alone never count as work here.
            if (!items.Any() && !untrackedEntries.Any() && !undeliveredEntries.Any() && !hasServiceRefunds)
            {
                return new ReturnResult
                {
                    Success = false,
                    Message = alreadyReturned.Any()
                        ? "These items have already been returned."
                        : "No items found to return."
                };
            }

            // Validate undelivered lines before deciding the location/transfer flows,
            // which would otherwise quietly ignore undelivered entries.
            var undeliveredValidationError = await ValidateUndeliveredEntriesAsync(
                undeliveredEntries, request.EntityId, request.EntityType);
            if (undeliveredValidationError != null)
            {
                return new ReturnResult { Success = false, Message = undeliveredValidationError };
            }

            // Get transfer items that contain these items
            var transferItems = await GetTransferItemsForItems(
                itemIdsToReturn,
                request.EntityId,
                request.EntityType);

            var transfersByTransferId = transferItems
                .GroupBy(ti => ti.LocationTransferLogId)
                .ToList();

            // Fetch full transfer logs with their TransferItems for status updates
            var transferIds = transfersByTransferId.Select(g => g.Key).ToList();
            var transferLogs = await _context.LocationTransferLogs
                .Where(t => transferIds.Contains(t.Id))
                .Include(t => t.SourceLocation)
                .Include(t => t.TransferItems)
                .ToListAsync();

            int totalReturned = 0;
            int transfersCancelled = 0;

            // Track how much to deduct per Item and per transfer-item ID.
            var deductionMap = BuildItemToSourceItemMap(transferItems, itemIdsToReturn, request.EntityType);

            // Track affected transfers for updating their status
            var affectedTransfers = new Dictionary<int, LocationTransferLog>();

            foreach (var transfer in transferLogs)
            {
                var returnedCount = await ReturnItemsToLocationAsync(
                    itemIdsToReturn,
                    request.OverrideLocationId,
                    transfer,
                    items);

                totalReturned += returnedCount;
                // Every loaded transfer is recorded even when nothing on it was returned, so the
                // cancellation check below sees it.
                affectedTransfers[transfer.Id] = transfer;
            }

            // Process untracked lines
            if (untrackedEntries.Any())
            {
                totalReturned += await ProcessUntrackedReturnsAsync(
                    untrackedEntries,
                    request.EntityId,
                    request.EntityType,
                    deductionMap,
                    affectedTransfers);
            }

            // Process undelivered lines
            var undeliveredDeductions = new Dictionary<int, int>();
            var undeliveredReturned = 0;
            UndeliveredReturnContext? undeliveredCtx = null;
            if (undeliveredEntries.Any())
            {
                // The caller's organizationId is passed as given, which may be null, rather than
                // the resolved returnOrgId.
                undeliveredCtx = await LoadUndeliveredContextAsync(
                    request.EntityId, request.EntityType, organizationId);

                // A return that was otherwise fine (tracked items / untracked lines /
                // service refund) still goes through — only the undelivered lines are ignored.
                if (undeliveredCtx == null)
                {
                    var hasOtherWork = items.Any() || untrackedEntries.Any() || hasServiceRefunds;
                    if (!hasOtherWork)
                    {
                        return new ReturnResult
                        {
                            Success = false,
                            Message = "These lines are not eligible for an undelivered return."
                        };
                    }
                    _logger.LogWarning(
                        "Return request for {EntityType} {EntityId} carried undelivered entries but the job is not eligible; ignoring them",
                        request.EntityType, request.EntityId);
                }
                else
                {
                    undeliveredReturned = await ProcessUndeliveredReturnsAsync(
                        undeliveredCtx, undeliveredEntries, undeliveredDeductions, affectedTransfers);
                    totalReturned += undeliveredReturned;
                }
            }

            // Mark fully-returned transfers as Cancelled
            foreach (var transfer in affectedTransfers.Values)
            {
                // Only transfers touched by this request are checked; a transfer is cancelled only
                // when every one of its items has been returned, so partial returns leave it
                // Completed.
                if (AreAllTransferItemsReturned(transfer))
                {
                    transfer.Status = TransferStatus.Cancelled;
                    transfer.UpdatedAt = DateTime.UtcNow;
                    transfersCancelled++;
                }
            }

            // Update JobItem or SalesOrderItem records.
            if (request.EntityType == "Job")
            {
                await UpdateJobItemsAfterReturn(
                    request.EntityId, items, deductionMap);
            }
            else
            {
                await UpdateSalesOrderItemsAfterReturn(
                    request.EntityId, items, deductionMap);
            }

            // Undelivered returns are merged into deductionMap so the invoice-line
            // adjustment below treats them like any other customer return.
            if (undeliveredCtx != null && undeliveredDeductions.Any())
            {
                // This must run after UpdateJobItemsAfterReturn and before
                // AdjustInvoiceLineItemsAsync: the undelivered quantities are added into
                // deductionMap only here, so moving it later would leave invoice lines unadjusted
                // for undelivered returns.
                await ApplyUndeliveredJobItemDeductionsAsync(undeliveredCtx, undeliveredDeductions);
                foreach (var (jobItemId, qty) in undeliveredDeductions)
                {
                    // Quantities add to any tracked deduction already keyed by the same job item,
                    // e.g. 2 tracked plus 3 undelivered gives 5.
                    deductionMap[jobItemId] = deductionMap.GetValueOrDefault(jobItemId) + qty;
                }
            }

            // Service-line refunds
            var (serviceRefunded, touchedInvoiceIds, refundedNames, skippedService) =
                await ApplyServiceLineRefundsAsync(request.EntityId, request.EntityType, request.ServiceLines);

            // Entity totals are recalculated before the invoice adjustment so the overpayment is
            // measured against the reduced total.
            await RecalculateEntityTotalsAsync(request.EntityId, request.EntityType);

            // Anything already collected beyond the new total is issued as store credit.
            var (overpayment, custId, amtPaid) = await AdjustInvoicesAfterItemRemovalAsync(
                request.EntityType, request.EntityId, deductionMap, touchedInvoiceIds.ToList());
            decimal credited = 0m;
            // The 0.005 threshold ignores sub-cent rounding residue, so an overpayment of 0.004
            // issues no credit; with no customer on the entity no credit is issued and the whole
            // overpayment is reported back instead.
            if (overpayment > 0.005m && custId.HasValue)
            {
                credited = await ApplyReturnRefundAsync(
                    request.EntityId, request.EntityType, custId.Value, overpayment,
                    request.UserId, request.UserName);
            }

            // Update SalesOrder fulfillment status if transfers were cancelled
            if (request.EntityType == "SalesOrder" && transfersCancelled > 0)
            {
                await _salesOrderTransferService.UpdateFulfillmentStatusAsync(request.EntityId);
            }

            // Create activity log entry
            await CreateReturnActivityLog(
                request.EntityId,
                request.EntityType,
                totalReturned,
                request.Reason,
                request.UserId,
                request.UserName,
                undeliveredReturned);

            // Nothing is persisted until this single save, so an exception anywhere above is
            // logged and returns a failure without partially saving tracked changes; calls to
            // other services may still have saved their own work.
            await _context.SaveChangesAsync();

            return new ReturnResult
            {
                Success = true,
                Message = BuildReturnMessage(totalReturned, serviceRefunded, refundedNames,
                    skippedService, credited, baseMessage: null,
                    undeliveredReturned: undeliveredReturned),
                ItemsReturned = totalReturned,
                TransfersCancelled = transfersCancelled,
                TotalAmountPaid = amtPaid,
                OverpaymentAmount = overpayment - credited,
                CustomerId = custId,
                StoreCreditIssued = credited,
                ServiceLinesRefunded = serviceRefunded,
                SkippedServiceLines = skippedService,
                UndeliveredReturned = undeliveredReturned
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error returning items for {EntityType} {EntityId}",
                request.EntityType, request.EntityId);
            return new ReturnResult
            {
                Success = false,
                Message = "An error occurred while processing the return."
            };
        }
    }

    /// <summary>
    /// Quick returns all items in a single transfer.
    /// </summary>
    public async Task<ReturnResult> QuickReturnTransferAsync(
        int transferId,
        string? reason,
        string? userId,
        string? userName,
        int? overrideLocationId = null,
        int? organizationId = null)
    {
        try
        {
            var transfer = await _context.LocationTransferLogs
                .Where(t => t.Id == transferId &&
                            t.Status == TransferStatus.Completed &&
                            (!organizationId.HasValue || t.OrganizationId == organizationId.Value))
                .Include(t => t.TransferItems)
                .Include(t => t.SourceLocation)
                .FirstOrDefaultAsync();

            if (transfer == null)
            {
                return new ReturnResult
                {
                    Success = false,
                    Message = "Transfer not found or is not in Completed status."
                };
            }

            var allItemIds = GetAllItemIdsFromTransfer(transfer);

            // Ignore filters: item was already returned (IsDeleted = true) or cross-org.
            var items = await _context.Items
                .IgnoreQueryFilters()
                .Where(i => allItemIds.Contains(i.Id) && i.OrganizationId == transfer.OrganizationId)
                .ToListAsync();

            // Determine entity type and compute stock deductions per Item.PK.
            var entityType = transfer.IsJobTransfer ? "Job" : "SalesOrder";
            // Non-null assertions assume a job transfer always has JobId and any other transfer
            // always has SalesOrderId; otherwise this throws and the catch reports failure.
            var entityId = transfer.IsJobTransfer ? transfer.JobId!.Value : transfer.SalesOrderId!.Value;
            var deductionMap = BuildItemToSourceItemMap(
                transfer.TransferItems.ToList(), allItemIds, entityType);

            // Process all tracked items through ReturnItemsToLocationAsync
            var returnedCount = await ReturnItemsToLocationAsync(
                allItemIds, overrideLocationId, transfer, items);

            // Also return any untracked lines on the transfer.
            returnedCount += await ReturnAllUntrackedOnTransferAsync(transfer, entityType, deductionMap);

            // Cancel the transfer itself — all items are being returned.
            transfer.Status = TransferStatus.Cancelled;
            transfer.UpdatedAt = DateTime.UtcNow;

            // Update JobItem or SalesOrderItem records (full return path).
            if (transfer.IsJobTransfer)
            {
                // The maps returned here replace deductionMap, so the invoice adjustment uses the
                // quantities these updates produce.
                deductionMap = await UpdateJobItemsAfterReturn(entityId, items, deductionMap);
            }
            else
            {
                deductionMap = await UpdateSalesOrderItemsAfterReturn(entityId, items, deductionMap);
                // Fulfillment status is refreshed for every sales-order quick return because the
                // transfer is always cancelled.
                await _salesOrderTransferService.UpdateFulfillmentStatusAsync(entityId);
            }

            await RecalculateEntityTotalsAsync(entityId, entityType);

            var (overpayment, custId, amtPaid) = await AdjustInvoicesAfterItemRemovalAsync(
                entityType, entityId, deductionMap, null);
            decimal credited = 0m;
            if (overpayment > 0.005m && custId.HasValue)
            {
                credited = await ApplyReturnRefundAsync(
                    entityId, entityType, custId.Value, overpayment, userId, userName);
            }

            // Create activity log
            await CreateReturnActivityLog(entityId, entityType, returnedCount, reason, userId, userName, 0);
            await _context.SaveChangesAsync();

            return new ReturnResult
            {
                Success = true,
                Message = BuildReturnMessage(returnedCount, 0,
                    new List<string>(), new List<string>(),
                    credited, baseMessage: $"Successfully returned {returnedCount} item(s) and cancelled the transfer.",
                    undeliveredReturned: 0),
                ItemsReturned = returnedCount,
                TransfersCancelled = 1,
                TotalAmountPaid = amtPaid,
                OverpaymentAmount = overpayment - credited,
                CustomerId = custId,
                StoreCreditIssued = credited
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error quick-returning transfer {TransferId}", transferId);
            return new ReturnResult
            {
                Success = false,
                Message = "An error occurred while processing the return."
            };
        }
    }
}

/*
 * Creates stock transfers through a staged pipeline and completes delivery of single transfer
 * items. CreateTransferAsync validates the request, then the picked items. It persists the
 * transfer, saves, and dispatches post-create notifications. Any non-cancellation failure is
 * wrapped in a StockTransferCreateException carrying the last stage reached.
 * CompleteTransferItemDeliveryAsync marks an item delivered and clears in-transit holds on its
 * items and their bundles. It only changes tracked entities and never saves, so the caller must
 * call SaveChangesAsync afterwards.
 */
using Flex.Models;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public sealed partial class StockTransferService : IStockTransferService
{
    /// <summary>
    /// Request-level failures return RequestInvalid and picked-item failures return
    /// ValidationFailed; both validators append to the same errors list, and its values are joined
    /// with "; " into Message.
    /// </summary>
    public async Task<StockTransferCreateResult> CreateTransferAsync(
        int organizationId,
        StockTransferCreateRequest request,
        ApplicationUser actor)
    {
        // Ensure the view-model collections are initialised so every downstream
        // step can assume non-null lists.
        request.Items            ??= new List<StockTransferCreateLine>();
        request.SelectedItemIds  ??= new List<int>();
        request.Waypoints        ??= new List<StockTransferWaypointRequest>();

        var user = actor;
        var errors = new List<KeyValuePair<string, string>>();

        // Stage tracking for diagnosing failures; carried by StockTransferCreateException.
        int stage = 2;
        var approvalNotificationDeferred = false;
        try
        {
            // Phase 1: Validate
            if (!ValidateCreate(organizationId, request, errors, user))
            {
                OnCreateValidationFailed(request, errors);
                return new StockTransferCreateResult
                {
                    Outcome  = StockTransferCreateOutcome.RequestInvalid,
                    Errors   = errors,
                    Message  = string.Join("; ", errors.Select(e => e.Value))
                };
            }

            // Collect picked items and validate them against the request
            var pickedItems = await ValidateAgainstRequestAsync(organizationId, request, errors, user);
            stage = 4;

            // Item1 is the success flag of the tuple from ValidateAgainstRequestAsync; the whole
            // tuple is then handed to PersistAndNotifyAsync.
            if (!pickedItems.Item1)
            {
                stage = 5;
                return new StockTransferCreateResult { Outcome = StockTransferCreateOutcome.ValidationFailed, Errors = errors, Message = $"Validation failed at stage {stage}: " + string.Join("; ", errors.Select(e => e.Value)) };
            }

            // Phase 2: Persist
            var transfer = await PersistAndNotifyAsync(organizationId, request, pickedItems, user);
            stage = 6;

            // Saving before notifications means they run only for a persisted transfer; if this
            // save throws, the exception reports stage 6 and no notifications are sent.
            await _context.SaveChangesAsync();
            stage = 7;

            var (shortageAlreadyCompleted, approvalRequested) =
                await DispatchPostCreateNotificationsAsync(transfer);

            stage = 8;
            return new StockTransferCreateResult
            {
                Outcome = StockTransferCreateOutcome.Created,
                Transfer = transfer,
                Message = GetCreationMessage(transfer),
                AutoCompletedAtCompletedJob = shortageAlreadyCompleted,
                ApprovalRequested = approvalRequested,
                ApprovalNotificationDeferred = approvalNotificationDeferred
            };
        }
        catch (OperationCanceledException)
        {
            // Rethrown unwrapped so callers observe cancellation itself rather than a
            // StockTransferCreateException.
            throw; // let cancellation propagate naturally
        }
        catch (Exception ex)
        {
            // The stage number locates the failure: a throw inside
            // DispatchPostCreateNotificationsAsync reports 7.
            throw new StockTransferCreateException(stage, ex);
        }
    }

    private async Task CompleteTransferItemDeliveryAsync(LocationTransferLog transfer, LocationTransferItem transferItem)
    {
        // Items in any other status keep their status and quantities, but their item and bundle
        // holds below are still released.
        if (transferItem.Status == TransferItemStatus.InTransit || transferItem.Status == TransferItemStatus.Pending)
        {
            transferItem.Status            = TransferItemStatus.Delivered;
            // For example, Quantity 10 with QuantityPicked 8 delivers 8, while a null
            // QuantityPicked delivers 10.
            transferItem.QuantityDelivered = transferItem.QuantityPicked ?? transferItem.Quantity;
            _context.Entry(transferItem).State = EntityState.Modified;
        }

        // Release in-transit items that are free or held by this transfer.
        var rowIds = GetAllItemIdsForTransferItem(transferItem);
        // Rows held by a different transfer are excluded, so another transfer's hold is never
        // cleared here.
        var items = await _context.Items
            .Where(i => rowIds.Contains(i.Id) && (i.ActiveTransferId == null || i.ActiveTransferId == transfer.Id))
            .ToListAsync();

        // A set, so several items in one bundle yield that bundle id once.
        var bundleIds = new HashSet<int>();
        foreach (var item in items)
        {
            item.IsInTransit               = false;
            item.ActiveTransferId          = null;
            item.ActiveTransferSyncId      = null;
            if (item.BundleId.HasValue) bundleIds.Add(item.BundleId.Value);
        }

        // Release parent bundles still in transit
        if (bundleIds.Count > 0)
        {
            // Bundles follow the same rule as items: only free ones or those held by this transfer
            // are released.
            var bundles = await _context.Bundles
                .Where(b => bundleIds.Contains(b.Id) && (b.ActiveTransferId == null || b.ActiveTransferId == transfer.Id))
                .ToListAsync();
            foreach (var bundle in bundles)
            {
                bundle.IsInTransit          = false;
                bundle.ActiveTransferId     = null;
                bundle.ActiveTransferSyncId = null;
            }
        }
    }
}

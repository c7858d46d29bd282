/*
 * Creates a stock transfer from a request, completes an existing auto-complete transfer, or stores
 * a bare header queued for a driver. The request is validated first, and the method then chooses
 * one path. If ExistingTransferId names a matching log, CompleteConsumeAsync runs. If
 * QueueForDriver is set, only the header is saved. Otherwise the full path runs: PrepareItemsAsync
 * resolves item ids and per-template quantities, SaveItemsAsync persists the log, approval and
 * geofence warnings are set, and CreateOrAddTransferAsync adds waypoints, items, collect jobs,
 * templates and work bills before queueing or completing. The local functions share vm, user,
 * organizationId, the errors list and _context, and they save often so that database-generated Ids
 * exist before later steps use them.
 */
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
  public sealed partial class StockTransferService : IStockTransferService
  {
    /// <summary>
    /// Returns a TransferResult holding a success flag, the transfer id (null when validation or
    /// item resolution fails) and the collected errors.
    /// </summary>
    public async Task<TransferResult> CreateOrUpdateTransferAsync(
        StockTransferCreateRequest vm,
        ApplicationUser? user,
        int organizationId)
    {
      // Each error is keyed by a request field name, or by an empty key for errors that concern
      // the whole request; the list is handed back in the TransferResult.
      var errors = new List<KeyValuePair<string, string>>();
      var approvalNotificationDeferred = false;

      void AddError(string key, string message)
      {
        errors.Add(new KeyValuePair<string, string>(key, message));
      }

      // All checks run before returning, so the caller sees every problem at once. Ids of zero
      // pass the negative check.
      bool Validate()
      {
        bool valid = true;

        // ── Basic validation ──
        if (vm.SourceLocationId < 0 || vm.DestinationLocationId < 0)
        {
          AddError(string.Empty, "Invalid location IDs");
          valid = false;
        }
        // The comparison applies only when both ids are positive, so a source of 0 and a
        // destination of 0 are not flagged here.
        if (vm.SourceLocationId > 0 && vm.DestinationLocationId > 0 &&
            vm.SourceLocationId == vm.DestinationLocationId)
        {
          AddError(nameof(vm.DestinationLocationId), "Source and destination cannot be the same");
          valid = false;
        }
        // Either explicit item rows or selected item ids satisfy this check.
        if (!vm.Items.Any() && !vm.SelectedItemIds.Any())
        {
          AddError(nameof(vm.Items), "At least one item must be selected");
          valid = false;
        }

        return valid;
      }

      void LogErrors()
      {
        // Produces one warning line per key. For example, two messages under the empty key become
        // "Validation error - : a, b".
        foreach (var group in errors.GroupBy(e => e.Key))
        {
          _logger.LogWarning("Validation error - " + group.Key + ": " +
              string.Join(", ", group.Select(e => e.Value)));
        }
      }

      // Resolves the items to move: directly selected ids that exist in Items, plus items of the
      // selected templates that sit on the request's job. The Valid element is true on every
      // return.
      async Task<(bool Valid, List<int> ItemIds, Dictionary<int, int> QtyByTemplate)> PrepareItemsAsync()
      {
        // ── Prepare item results ──
        var selectedItemIds = vm.SelectedItemIds.ToList();
        // SelectedTemplateIds is a comma-separated string, and a null value yields an empty list.
        // For example, "3, ,7" gives "3" and "7", because the blank entry trims to "" and is
        // dropped. A non-numeric entry makes int.Parse throw FormatException.
        var selectedTemplateIds = vm.SelectedTemplateIds?.Split(',')
            .Where(id => !string.IsNullOrEmpty(id))
            .Select(id => id.Trim())
            .Where(id => id != "")
            .ToList() ?? new();

        var selectedTemplateIdInts = selectedTemplateIds.Select(int.Parse).ToList();
        // Only Id and SyncId are loaded, because items are matched to templates by sync id, not by
        // template Id.
        var selectedTemplateItems = await _context.ItemTemplates
            .Where(t => selectedTemplateIdInts.Contains(t.Id))
            .Select(t => new { t.SyncId, t.Id })
            .ToListAsync();
        // The sync ids are turned into strings for the Contains match against
        // Item.ItemTemplateSyncId.
        var selectedTemplateSyncIds = selectedTemplateItems.Select(t => t.SyncId.ToString()).ToList();

        // Sums quantities per template over rows that have a real item, and drops template keys of
        // 0 or less. For example, rows (5, qty 2), (5, qty 3) and (0, qty 1) give {5: 5}.
        var qtyByTemplateId = vm.Items
            .Where(i => i.ItemId > 0)
            .GroupBy(i => i.TemplateId)
            .Where(g => g.Key > 0)
            .ToDictionary(g => g.Key, g => g.Sum(i => i.Quantity));

        // Matches only non-deleted, non-sales-order items that carry a job item on the request's
        // job.
        var matchingItemsByTemplateSyncIds = await _context.Items
            .AsNoTracking()
            .Where(i => !i.IsDeleted && !i.IsSalesOrder &&
                        i.ItemTemplateId != null &&
                        selectedTemplateSyncIds.Contains(i.ItemTemplateSyncId))
            .Where(i => i.JobItemId != null && i.JobId == vm.JobId)
            .Select(i => new
            {
              i.Id, ItemTemplateId = i.ItemTemplate!.Id,
              ItemTemplateSyncId = i.ItemTemplate.SyncId.ToString()
            })
            .ToListAsync();

        var itemsByTemplateSyncId = matchingItemsByTemplateSyncIds
            .GroupBy(i => i.ItemTemplateSyncId)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Id).ToList());

        // Maps each selected template Id to its item ids, or to null when none matched; the nulls
        // are filtered out below.
        var itemIdsByTemplate = selectedTemplateItems
            .ToDictionary(
                t => t.Id,
                t => itemsByTemplateSyncId.ContainsKey(t.SyncId.ToString())
                    ? itemsByTemplateSyncId[t.SyncId.ToString()]
                    : null);

        // Existence in Items is the only filter on directly selected ids.
        var itemIds = await _context.Items
            .Where(i => selectedItemIds.Contains(i.Id))
            .Select(i => i.Id)
            .ToListAsync();

        // Distinct keeps an item once when it is picked both directly and through a template. An
        // empty result stops the caller with an ITEM_BUSY error.
        var allItemIds = itemIds
            .Concat(itemIdsByTemplate.Values.Where(ids => ids != null).SelectMany(ids => ids!))
            .Distinct()
            .ToList();

        return (true, allItemIds, qtyByTemplateId);
      }

      // Builds and saves the log header. LocationTransferTemplate joins the quantity-map keys, so
      // {5: 5, 9: 1} becomes "5,9".
      async Task<LocationTransferLog> SaveItemsAsync((bool Valid, List<int> ItemIds, Dictionary<int, int> QtyByTemplate) items)
      {
        var qtyByTemplateId = items.QtyByTemplate;

        var transfer = new LocationTransferLog();
        // The entity is tracked from here, so the property assignments below are written at the
        // next SaveChanges.
        _context.LocationTransferLogs.Add(transfer);

        transfer.SourceLocationId = vm.SourceLocationId;
        transfer.DestinationLocationId = vm.DestinationLocationId;
        transfer.ActualDeliveryLocationId = vm.DestinationLocationId;
        // Description must be non-null because Trim is called on it; Notes may be null.
        transfer.Description = vm.Description.Trim();
        transfer.Notes = vm.Notes?.Trim();
        // ProcessOnCreation marks the transfer Completed at once; otherwise it starts as Raised.
        transfer.Status = vm.ProcessOnCreation ? StockTransferStatus.Completed : StockTransferStatus.Raised;
        transfer.ProcessedInSameRun = vm.ProcessOnCreation;
        transfer.AssignToJob = vm.AssignToJob;
        // A non-numeric JobId makes int.Parse throw FormatException.
        transfer.JobId = vm.JobId != null ? int.Parse(vm.JobId.Trim()) : null;
        transfer.UpdateJobItem = vm.UpdateJobItem;
        transfer.CreateJob = vm.CreateJob;
        transfer.ScheduledCollectionDate = vm.ScheduledCollectionDate;
        transfer.LocationTransferTemplate = string.Join(",", qtyByTemplateId.Select(kv => kv.Key));

        await _syncIdGenerator.EnsureSyncIdsAsync(_context);
        // This save assigns transfer.Id, which the template updates below need.
        await _context.SaveChangesAsync();

        // ExecuteUpdate writes directly to the database outside the change tracker. The extra
        // condition skips templates that already point at this transfer.
        foreach (var (id, quantity) in qtyByTemplateId)
        {
          _context.ItemTemplates
              .Where(t => id == t.Id && t.LastCompletedTransferId != transfer.Id)
              .ExecuteUpdate(s => s.SetProperty(e => e.LastCompletedTransferId, transfer.Id));
        }

        await _syncIdGenerator.EnsureSyncIdsAsync(_context);
        await _context.SaveChangesAsync();

        return transfer;
      }

      // Adds everything that hangs off the saved header. It returns (true, true) only when
      // approval is pending and ProcessOnCreation is set; every other return is (false, false).
      async Task<(bool EmailQueued, bool DeferredEmail)> CreateOrAddTransferAsync(LocationTransferLog transfer)
      {
        await _context.SaveChangesAsync();

        // ── Build TransferWaypoint rows for ProcessOnCreation transfers ──────
        // These represent the pre-planned journey stops the user configured in
        // the UI.  They are only applied when ProcessOnCreation == true.
        int? firstWaypointId = null;
        // Waypoints are built only for ProcessOnCreation and only when at least one waypoint has a
        // positive location.
        if (vm.ProcessOnCreation && vm.SelectedWaypointLocations.Any(w => w.LocationId > 0))
        {
          // Rows are renumbered after sorting by WaypointOrder. For example, UI orders 3, 7 and 5
          // sort to 3, 5, 7 and become 0, 1 and 2.
          var waypointRows = vm.SelectedWaypointLocations
              .Where(w => w.LocationId > 0)
              .OrderBy(w => w.WaypointOrder)
              .Select((w, index) => new TransferWaypoint
              {
                LocationTransferLogId = transfer.Id,
                LocationId = w.LocationId,
                WaypointOrder = index,   // always 0-based, ordered by UI position
                Status = WaypointStatus.Pending,
                ScheduledTime = w.ScheduledTime,
                Notes = null
              })
              .ToList();

          await _context.Set<TransferWaypoint>().AddRangeAsync(waypointRows);
          await _context.SaveChangesAsync();
          // The lowest-ordered waypoint gets its Id from the save above, and every transfer item
          // then targets it.
          firstWaypointId = waypointRows.FirstOrDefault()?.Id;
        }

        // Rows with an ItemId of 0 or less are skipped, matching the quantity map built in
        // PrepareItemsAsync.
        foreach (var item in vm.Items.Where(i => i.ItemId > 0))
        {
          var ltItem = new LocationTransferItem
          {
            LocationTransferLogId = transfer.Id,
            ItemId = item.ItemId,
            AssetReference = item.AssetReference?.Trim(),
            Quantity = item.Quantity,
            // If multi-waypoint, the item's stop is the first waypoint stop.
            DestinationWaypointId = firstWaypointId.HasValue
                ? firstWaypointId
                : item.DestinationWaypointId,
            Status = ProcessingStatusValues.Pending,
            JobItemId = item.JobItemId,
            SalesOrderItemId = item.SalesOrderItemId
          };


          _context.LocationTransferItems.Add(ltItem);
        }

        // Create TransferJob entities for collect transfers (ProcessOnCreation with CreateJob)
        if (vm.ProcessOnCreation && vm.CreateJob)
        {
          // Group transfer items that have JobIds
          var jobGroups = transfer.TransferItems
              .Where(ti => ti.JobItemId != null)
              .GroupBy(ti => ti.JobItem != null ? ti.JobItem.JobId : 0)
              .Where(g => g.Key > 0);

          // CreateJobId must hold an integer, or int.Parse throws. Only the group for that job id
          // is used.
          var createJobId = int.Parse(vm.CreateJobId.Trim());
          var jobItemGroup = jobGroups.FirstOrDefault(g => g.Key == createJobId);
          var job = jobItemGroup == null ? null : await _context.Jobs.FindAsync(jobItemGroup.Key);

          // This lookup keeps a second TransferJob from being created for the same transfer and
          // job.
          var existingTransferJob = job == null ? null : await _context.TransferJobs
              .Where(tj => tj.LocationTransferLogId == transfer.Id && tj.JobId == job.Id)
              .FirstOrDefaultAsync();

          if (jobItemGroup != null && job != null && existingTransferJob == null && vm.CreateCollectJob)
          {
            // Defaults to the parent job's type when no collect-like sibling type is found.
            int? collectJobTypeId = job.JobTypeId;

            if (job.JobTypeId.HasValue)
            {
              var jobType = await _context.JobTypes.Include(jt => jt.Phase).FirstOrDefaultAsync(jt => jt.Id == job.JobTypeId.Value);
              if (jobType != null)
              {
                // Searches the parent type's phase for another type whose name contains a
                // candidate word, ignoring case. For example, a parent "Delivery" with a sibling
                // "Site Collection" matches "Collection".
                var phaseTypes = await _context.JobTypes.Where(jt => jt.PhaseId == jobType.PhaseId).ToListAsync();
                var candidates = new[] { "Collect", "Collection", "Pick Up", "Pickup" };
                var matched = phaseTypes.FirstOrDefault(jt => jt.Id != job.JobTypeId && candidates.Any(candidate => jt.Name.ToLower().Contains(candidate.ToLower())));
                collectJobTypeId = matched?.Id ?? job.JobTypeId;
              }
            }

            // The collect job copies the parent's job number. A ScheduledCollectionDate of
            // unspecified kind is treated as local time.
            var collectJob = new Job
            {
              OrganizationId = organizationId,
              ParentJobId = job.Id,
              JobTypeId = collectJobTypeId,
              JobNumber = job.JobNumber,
              JobDate = vm.ScheduledCollectionDate.Kind == DateTimeKind.Unspecified
                    ? DateTime.SpecifyKind(vm.ScheduledCollectionDate, DateTimeKind.Local)
                    : vm.ScheduledCollectionDate,
              Description = vm.Description,
              Status = JobStatus.Active,
              JobConditionId = 1
            };
            _context.Jobs.Add(collectJob);
            // This save assigns collectJob.Id, which the TransferJob and the job items reference.
            await _context.SaveChangesAsync();

            var transferJob = new TransferJob
            {
              LocationTransferLogId = transfer.Id,
              JobId = job.Id,
              JobSyncId = job.SyncId,
              TransferDirection = TransferJobDirection.Collect,
              CollectJobId = collectJob.Id,
              ScheduledCollectionDate = vm.ScheduledCollectionDate
            };
            _context.TransferJobs.Add(transferJob);

            // Link collect job to job items in this group
            var itemIds = transfer.TransferItems
              .Where(ti => jobItemGroup.Any(g2 => g2.ItemId == ti.ItemId))
              .Select(ti => ti.JobItemId)
              .Where(id => id != null)
              .Distinct()
              .ToList();

            foreach (var jobItemId in itemIds)
            {
              var jobItem = await _context.JobItems.FindAsync(jobItemId);
              if (jobItem != null)
                jobItem.CollectJobId = collectJob.Id;
            }
          }
        }

        // Create ItemTemplate records if no existing template was linked
        if (string.IsNullOrEmpty(vm.SelectedTemplateIds) && vm.NewTemplates?.Any() == true)
        {
          // Runs only when no template ids were selected. One label-create command runs per item
          // of each named new template, matched through TemplateId, and templates with blank names
          // are skipped.
          foreach (var newTemplate in vm.NewTemplates.Where(t => !string.IsNullOrWhiteSpace(t.Name)))
          {
            var templateItems = vm.Items.Where(i => i.TemplateId == newTemplate.TemplateId && i.ItemId > 0).Select(i => i.ItemId).ToList();
            foreach (var itemId in templateItems)
            {
              var item = await _context.Items.FindAsync(itemId);
              if (item != null)
              {
                new ItemTemplateLabelCreateCommand(_context, createPrintLabel: false).ExecuteAsync(new ItemTemplateLabelCreateRequest(
                    organizationId: item.OrganizationId,
                    name: newTemplate.Name,
                    destinationLocationId: vm.DestinationLocationId,
                    transferLogId: transfer.Id,
                    itemId: item.Id)).GetAwaiter().GetResult();
              }
            }

          }
        }

        // Propagate assigned templates to ItemTemplateId field on LocationTransferItems
        if (!string.IsNullOrEmpty(vm.SelectedTemplateIds))
        {
          // Every transfer item without a template gets the first selected id, so "7,3" assigns 7
          // throughout. int.Parse accepts the surrounding spaces.
          var selectedTemplateIdsList = vm.SelectedTemplateIds.Split(',').Where(id => id.Trim() != "").ToList();
          var selectedTemplateIdInts = selectedTemplateIdsList.Select(int.Parse).ToList();
          if (selectedTemplateIdInts.Any())
          {
            await _context.LocationTransferItems
                .Where(ti => ti.LocationTransferLogId == transfer.Id && ti.ItemTemplateId == null)
                .ExecuteUpdateAsync(s => s.SetProperty(ti => ti.ItemTemplateId, selectedTemplateIdInts.First()));
          }
        }

        // Determine ApprovalStatus for outgoing transfer.
        // An outgoing transfer is raised from the source team and must be approved
        // by a member of the destination (incoming) team.
        // Skip approval when ApprovalOverride is explicitly set.
        if (vm.ApprovalOverride)
        {
          // ApprovalOverride takes precedence. With a destination of 0 and no override, the status
          // set by the caller is left unchanged.
          transfer.ApprovalStatus = TransferApprovalStatus.NotRequired;
        }
        else if (vm.DestinationLocationId > 0)
        {
          // This recomputes the status set on the full path, so the value saved here is the one
          // checked further down.
          bool needsApproval = await RequiresTransferApprovalAsync(
              vm.SourceLocationId, vm.DestinationLocationId, organizationId);
          transfer.ApprovalStatus = needsApproval
              ? TransferApprovalStatus.PendingApproval
              : TransferApprovalStatus.NotRequired;
        }

        await _context.SaveChangesAsync();

        // ── Geofence validation on transfer creation ──────────────────
        var warnings = await CheckGeofenceRulesAsync(
            vm.DestinationLocationId > 0 ? vm.DestinationLocationId : vm.SourceLocationId,
            transfer.Id);

        // Geofence rules are checked against the destination, or against the source when the
        // destination is 0.
        transfer.Warnings = warnings;
        await _context.SaveChangesAsync();

        // Normalises the selected ids, so " 4, ,9 " becomes "4,9". The result is used only as a
        // non-empty test.
        var linkedTemplateIdList = string.Join(",",
            (vm.SelectedTemplateIds ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        if (!string.IsNullOrWhiteSpace(linkedTemplateIdList))
        {
          // Templates actually linked to this transfer's items get LastCompletedTransferId through
          // tracked entities this time.
          var linkedTemplateIds = await _context.LocationTransferItems
              .Where(ti => ti.LocationTransferLogId == transfer.Id && ti.ItemTemplateId != null)
              .Select(ti => ti.ItemTemplateId!.Value)
              .Distinct()
              .ToListAsync();
          foreach (var templateId in linkedTemplateIds)
          {
            var template = await _context.ItemTemplates.FindAsync(templateId);
            if (template != null)
              template.LastCompletedTransferId = transfer.Id;
          }
        }

        await _syncIdGenerator.EnsureSyncIdsAsync(_context);
        await _context.SaveChangesAsync();


        // ── Create WorkBill (with BillItems) when the transfer contains collect/scheduled service items ──
        if (transfer.TransferItems.Any(ti => ti.ItemId > 0) && vm.WorkBillFromTransfer)
        {
          // A WorkBill is created only when it is requested and at least one item exists.
          // CustomerId falls back to 0, and the work type is 99 only for the exact text "Go &
          // Collect", otherwise 1.
          var workBill = new WorkBill
          {
            LocationTransferLogId = transfer.Id,
            CustomerId = vm.WorkBillCustomerId ?? 0,
            StockRoundEquipmentPickupWorkItem = true,
            StockRoundEquipmentPickupWorkType =
                vm.WorkBillWorkType == "Go & Collect" ? 99 : 1,
            Status = WorkBillStatus.Draft
          };
          _context.WorkBills.Add(workBill);
          await _context.SaveChangesAsync();

          // Link each collect/service item to the WorkBill via BillItems
          foreach (var ti in transfer.TransferItems.Where(ti => ti.ItemId > 0))
          {
            // Adds one bill item per transfer item with quantity 1 and a tax rate of 20. When
            // Notes is null, the description names the source location, and a missing location
            // interpolates as empty text.
            _context.BillItems.Add(new BillItem
            {
              LocationTransferItemId = ti.Id,
              WorkBillId = workBill.Id,
              Description = ti.Notes ??
                            $"Collection: {vm.Description} -> {_context.Locations.Find(vm.SourceLocationId)?.Name}",
              Quantity = 1,
              TaxRate = 20m
            });
          }

          await _context.SaveChangesAsync();
        }

        // ── Queue for driver: store as Pending, driver confirms when ready to leave ──
        if (!vm.ProcessOnCreation)
        {
          // Without ProcessOnCreation, the status becomes QueuedForDriver whatever the approval
          // status is, and the method returns (false, false).
          var qTransfer = await _context.LocationTransferLogs
                .FirstOrDefaultAsync(t => t.Id == transfer.Id);
          if (qTransfer != null)
          {
            qTransfer.Status = StockTransferStatus.QueuedForDriver;

          }

          await _context.SaveChangesAsync();
          return (false, false);
        }

        // A pending approval leaves the transfer Raised and returns (true, true); otherwise
        // CompleteTransferAsync runs for the user.
        var requiresApproval = transfer.ApprovalStatus == TransferApprovalStatus.PendingApproval;
        if (!requiresApproval)
          await CompleteTransferAsync(transfer, user);
        else
        {
          transfer.Status = requiresApproval ? StockTransferStatus.Raised : StockTransferStatus.Completed;
          await _context.SaveChangesAsync();
          return (requiresApproval, true);
        }

        return (false, false);
      }

      // Completes an existing transfer: it marks the log Completed, delivers each item and
      // soft-deletes the underlying items at the destination. It returns false only when the
      // reload finds no log.
      async Task<bool> CompleteConsumeAsync(LocationTransferLog transfer)
      {
        transfer.Status = TransferStatus.Completed;
        transfer.CompletedById = user?.Id;
        await _context.SaveChangesAsync();

        // The log is reloaded with its items and their Item records, because the loop below reads
        // both.
        var reloaded = await _context.LocationTransferLogs
            .Include(t => t.TransferItems)
            .ThenInclude(ti => ti.Item)
            .FirstOrDefaultAsync(t => t.Id == transfer.Id);

        if (reloaded == null)
          return false;

        foreach (var ti in reloaded.TransferItems)
        {
          // The delivered quantity is the picked quantity when set, else the requested one; for
          // example, picked null with quantity 4 gives 4. Returned and Failed items keep their
          // status.
          ti.QuantityDelivered = ti.QuantityPicked ?? ti.Quantity;
          if (ti.Status != TransferItemStatus.Returned && ti.Status != TransferItemStatus.Failed)
            ti.Status = TransferItemStatus.Delivered;

          var itemIds = GetAllItemIdsForTransferItem(ti);
          // Only non-deleted items are changed, so running this again does not append the consumed
          // note a second time.
          var consumedItems = await _context.Items
              .Where(i => itemIds.Contains(i.Id) && !i.IsDeleted)
              .ToListAsync();

          foreach (var i in consumedItems)
          {
            i.IsDeleted = true;
            i.LocationId = reloaded.DestinationLocationId;
            i.ActiveTransferId = null;
            i.ActiveTransferSyncId = null;
            i.Description += $" [AUTO-CONSUMED at completed job {DateTime.UtcNow:yyyy-MM-dd}]";
          }
        }

        // Sub-unit lines are fulfilled with a note naming the user, or "System" when there is
        // none.
        await _subUnits.FulfillSubUnitLinesAsync(reloaded,
            $"[CONSUMED on {DateTime.UtcNow:yyyy-MM-dd HH:mm} by {user?.UserName ?? "System"} - Sub-units, auto-consumed at completed job]");
        await _context.SaveChangesAsync();
        return true;
      }

      // A validation failure returns without an id and before anything is saved.
      if (!Validate())
      {
        LogErrors();
        return new TransferResult(false, null, errors);
      }

      // ── Dispatch ──
      if (vm.ExistingTransferId.HasValue)
      {
        // Only a log with AutoCompleteItems set matches; otherwise the request falls through to
        // the creation paths.
        var existing = await _context.LocationTransferLogs
            .Where(l => l.Id == vm.ExistingTransferId && l.AutoCompleteItems)
            .FirstOrDefaultAsync();

        // Requests with AssignToJob also fall through to creation, even when the log exists.
        if (existing != null && !vm.AssignToJob)
        {
          var consumeResultValid = true;
          if (!await CompleteConsumeAsync(existing))
            consumeResultValid = false;

          if (!consumeResultValid)
            AddError(string.Empty, "Transfer log not found for existing transfer ID");

          // existing.Id is returned even when the reload inside CompleteConsumeAsync failed.
          return new TransferResult(consumeResultValid, existing.Id, errors);
        }
      }

      // ── Queue for driver ──
      if (vm.QueueForDriver)
      {
        // The driver-queue path writes only the header, with no items, templates, approval or
        // geofence steps.
        var newTransfer = new LocationTransferLog();
        _context.LocationTransferLogs.Add(newTransfer);
        newTransfer.SourceLocationId = vm.SourceLocationId;
        newTransfer.DestinationLocationId = vm.DestinationLocationId;
        newTransfer.ActualDeliveryLocationId = vm.DestinationLocationId;
        newTransfer.Description = vm.Description.Trim();
        newTransfer.Notes = vm.Notes?.Trim();
        newTransfer.Status = StockTransferStatus.QueuedForDriver;
        newTransfer.ProcessedInSameRun = false;
        newTransfer.AssignToJob = vm.AssignToJob;
        newTransfer.JobId = vm.JobId != null ? int.Parse(vm.JobId.Trim()) : null;
        newTransfer.UpdateJobItem = vm.UpdateJobItem;
        newTransfer.CreateJob = vm.CreateJob;
        newTransfer.ScheduledCollectionDate = vm.ScheduledCollectionDate;

        await _syncIdGenerator.EnsureSyncIdsAsync(_context);
        await _context.SaveChangesAsync();

        // Errors are returned as null on this path, not as an empty list.
        return new TransferResult(true, newTransfer.Id, null);
      }

      // ── Full transfer path ──
      var transferItems = await PrepareItemsAsync();
      var allItemIds = transferItems.ItemIds;

      // Nothing has been saved yet, so returning here leaves no partial transfer.
      if (!allItemIds.Any())
      {
        AddError("ITEM_BUSY",
            "No items selected. Please check the checkbox for each item you want to transfer.");
        return new TransferResult(false, null, errors);
      }

      var transfer2 = await SaveItemsAsync(transferItems);

      // ── Approval gating ──
      var needApproval = await RequiresTransferApprovalAsync(
          vm.SourceLocationId, vm.DestinationLocationId, organizationId);

      // The checks run in order. Pending applies when approval is needed, there is no override and
      // real item rows exist. An override then gives NotRequired, and otherwise RequestApproval
      // decides. If no branch applies, the status is left unchanged.
      if (needApproval && !vm.ApprovalOverride && vm.Items.Any(i => i.ItemId > 0))
      {
        transfer2.ApprovalStatus = TransferApprovalStatus.PendingApproval;
      }
      else if (vm.ApprovalOverride)
      {
        transfer2.ApprovalStatus = TransferApprovalStatus.NotRequired;
      }
      else if (needApproval || vm.RequestApproval)
      {
        transfer2.ApprovalStatus = vm.RequestApproval
            ? TransferApprovalStatus.PendingApproval
            : TransferApprovalStatus.NotRequired;
      }

      await _context.SaveChangesAsync();

      // Valid comes from PrepareItemsAsync, which sets it to true.
      if (transferItems.Valid)
      {
        var warnings = await CheckGeofenceRulesAsync(
            transfer2.DestinationLocationId > 0 ? transfer2.DestinationLocationId : transfer2.SourceLocationId,
            transfer2.Id);
        transfer2.Warnings = warnings;
        await _syncIdGenerator.EnsureSyncIdsAsync(_context);
        await _context.SaveChangesAsync();

        (_, approvalNotificationDeferred) = await CreateOrAddTransferAsync(transfer2);
      }

      // Success is reported with the new id; the errors list is empty on this path.
      return new TransferResult(true, transfer2.Id, errors);
    }
  }
}

/*
 * Two CreateBatch actions: the GET shows the batch-transfer form, and the POST records a batch of
 * location-to-location item transfers and raises approvals where lines meet configured thresholds.
 * The POST first rejects lines whose from or to location is outside the caller's accessible set.
 * It then writes one LocationTransferLog with a LocationTransferItem per line and saves. Next it
 * checks every line against the thresholds of its source location, and any hit attaches a
 * TransferApprovalItem to one shared pending TransferApproval per batch. On validation failure or
 * an exception, both actions rebuild the same location and item lists and render the form again.
 */
using Flex.Authorization;
using Flex.Enums;
using Flex.Hubs;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Flex.Services;

namespace Flex.Controllers
{
    [Authorize(Policy = "ManageTransfers")]
    public partial class LocationTransfersController : Controller
    {
        /// <summary>
        /// Fills the form's drop-downs. Locations are limited to active ones the current user may
        /// access, and items to active ones, each sorted by name.
        /// </summary>
        public async Task<IActionResult> CreateBatch()
        {
            var viewModel = new CreateBatchTransferViewModel();
            var user = await _userManager.GetUserAsync(User);
            // When no user record is found, Guid.Empty is passed as the id, and the result then
            // rests on the claims principal alone.
            var accessibleLocationIds = await _context.GetUserAccessibleLocationIdsAsync(user?.Id ?? Guid.Empty, User);
            viewModel.AvailableLocations = await _context.Locations
                .Where(l => l.IsActive && accessibleLocationIds.Contains(l.Id))
                .OrderBy(l => l.Name)
                .ToListAsync();
            viewModel.AvailableItems = await _context.Items
                .Where(i => i.IsActive)
                .OrderBy(i => i.Name)
                .ToListAsync();
            return View(viewModel);
        }

        /// <summary>
        /// Handles the posted batch. On success it redirects to Details for the new log. Otherwise
        /// it falls through to the form-rebuilding code at the end.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CreateBatch(CreateBatchTransferViewModel viewModel)
        {
            var requestingUser = await _userManager.GetUserAsync(User);
            var permittedLocationIds = await _context.GetUserAccessibleLocationIdsAsync(requestingUser?.Id ?? Guid.Empty, User);
            // The comparison with true makes a null Lines collection skip this check. Any single
            // line with either endpoint outside the permitted ids adds one model-level error,
            // which makes ModelState invalid below.
            if (viewModel.Lines?.Any(l => !permittedLocationIds.Any(id => id == l.FromLocationId)
                                          || !permittedLocationIds.Any(id => id == l.ToLocationId)) == true)
            {
                ModelState.AddModelError("", "One or more selected locations are not available to you.");
            }

            if (ModelState.IsValid)
            {
                try
                {
                    var user = await _userManager.GetUserAsync(User);

                    // Create locations dictionary
                    var locations = await _context.Locations
                        .Where(l => viewModel.LocationIds.Contains(l.Id))
                        .ToDictionaryAsync(l => l.Id, l => l.Name);

                    // Create items dictionary
                    var items = await _context.Items
                        .Where(i => viewModel.ItemIds.Contains(i.Id))
                        .ToDictionaryAsync(i => i.Id, i => i.Name);

                    // Create log entry for the batch
                    var log = new LocationTransferLog
                    {
                        Id = Guid.NewGuid(),
                        Timestamp = DateTime.UtcNow,
                        FromLocationId = null, // We're tracking individual lines
                        ToLocationId = null,
                        UserId = user.Id,
                        LocationsJson = System.Text.Json.JsonSerializer.Serialize(locations),
                        ItemsJson = System.Text.Json.JsonSerializer.Serialize(items)
                    };

                    // The log and all its lines go to the database together in the
                    // SaveChangesAsync call after the loop. Each line references the log through
                    // LocationTransferLogId.
                    _context.LocationTransferLogs.Add(log);

                    // Add transfer lines
                    foreach (var line in viewModel.Lines)
                    {
                        var transferLine = new LocationTransferItem
                        {
                            Id = Guid.NewGuid(),
                            Timestamp = DateTime.UtcNow,
                            LocationTransferLogId = log.Id,
                            FromLocationId = line.FromLocationId,
                            ToLocationId = line.ToLocationId,
                            ItemId = line.ItemId,
                            Quantity = line.Quantity,
                            UserId = user.Id,
                            Reference = line.Reference,
                            Notes = line.Notes
                        };

                        _context.LocationTransferItems.Add(transferLine);
                    }

                    // The batch is saved here, before any approval work. The approval loop then
                    // reads the lines back through the log's LocationTransferItems navigation.
                    await _context.SaveChangesAsync();
                    _auditService.LogDataChange("LocationTransferBatch", log.Id, "Created",
                        $"Created Location Transfer Batch with {viewModel.Lines.Count} lines");

                    // Check approval thresholds for each line and create TransferApproval records
                    var lineItems = log.LocationTransferItems.ToList();
                    // Holds the id of the single approval shared by all threshold hits in this
                    // batch. The first hit creates it and every later hit reuses it.
                    Guid? batchApprovalId = null; // Track if we've created a batch-level approval

                    // Thresholds are looked up by each line's FromLocationId, so the source
                    // location decides whether approval is needed.
                    foreach (var lineItem in lineItems)
                    {
                        // Get the ApprovalThresholdForLocation for the FROM location
                        var approvalThresholds = await _context.ApprovalThresholdForLocations
                            .Where(t => t.LocationId == lineItem.FromLocationId)
                            .Include(t => t.ApprovalRequirement)
                                .ThenInclude(ar => ar!.ApprovalRole)
                            .ToListAsync();

                        // Check each threshold
                        foreach (var threshold in approvalThresholds)
                        {
                            // A threshold with no loaded ApprovalRequirement is skipped, since its
                            // Name is needed for the notes and the audit text.
                            if (threshold.ApprovalRequirement == null)
                                continue;

                            // Check value threshold
                            bool valueExceeded = false;
                            // The value check runs only when a currency is set and MinimumValue is
                            // positive. Example: quantity 5 and DefaultValue 20 give 100, which
                            // meets a MinimumValue of 100 because the test is inclusive.
                            if (threshold.Currency != null && threshold.MinimumValue > 0)
                            {
                                // A line whose Item is null counts as value 0, so for it only the
                                // quantity check can trigger.
                                var lineValue = lineItem.Quantity * (lineItem.Item?.DefaultValue ?? 0);
                                valueExceeded = lineValue >= threshold.MinimumValue;
                            }

                            // Check quantity threshold (if set)
                            bool quantityExceeded = false;
                            // The quantity check is also inclusive: a MinimumQuantity of 10 is met
                            // by a line of quantity 10.
                            if (threshold.MinimumQuantity.HasValue)
                            {
                                quantityExceeded = lineItem.Quantity >= threshold.MinimumQuantity.Value;
                            }

                            // If either threshold is exceeded, create or find approval for this batch
                            if (valueExceeded || quantityExceeded)
                            {
                                // Get or create approval for this batch
                                // If we already created one for this batch, reuse it
                                TransferApproval approval;
                                
                                // FindAsync returns the approval tracked earlier in this request.
                                // A line that exceeds several thresholds gets one
                                // TransferApprovalItem per threshold, all under this same
                                // approval.
                                if (batchApprovalId.HasValue)
                                {
                                    // Reuse the existing batch approval
                                    approval = await _context.TransferApprovals.FindAsync(batchApprovalId.Value) 
                                        ?? throw new InvalidOperationException("Batch approval not found");
                                }
                                else
                                {
                                    // Create new approval for the batch (only once per batch)
                                    var numberConfig = await _context.ApprovalRequirementNumbers
                                        .FirstOrDefaultAsync(n => n.ApprovalRequirementId == threshold.ApprovalRequirementId);

                                    // Numbering settings are kept per ApprovalRequirement. The
                                    // requirement of the first threshold hit in a batch therefore
                                    // decides the prefix and counter used for the batch's approval
                                    // number.
                                    if (numberConfig == null)
                                    {
                                        // Create default the very first time, only for this requirement
                                        numberConfig = new ApprovalRequirementNumber
                                        {
                                            Id = Guid.NewGuid(),
                                            ApprovalRequirementId = threshold.ApprovalRequirementId,
                                            Prefix = "APR",
                                            CurrentNumber = 1,
                                            NumberWidth = 4
                                        };
                                        // The new numbering row is saved at once, so the counter
                                        // update below changes a row that already exists.
                                        _context.ApprovalRequirementNumbers.Add(numberConfig);
                                        await _context.SaveChangesAsync();
                                    }

                                    // Get next number
                                    var nextNumber = numberConfig.CurrentNumber;
                                    // The counter advance is saved by the next SaveChangesAsync.
                                    // Example: Prefix APR, CurrentNumber 1 and width 4 give
                                    // APR0001 followed by any suffix, and the counter moves to 2.
                                    numberConfig.CurrentNumber = nextNumber + 1;
                                    numberConfig.UpdatedDate = DateTime.UtcNow;

                                    // Build approval number
                                    var approvalNumber = $"{numberConfig.Prefix}{nextNumber.ToString().PadLeft(numberConfig.NumberWidth, '0')}{numberConfig.Suffix}";

                                    // Create Approval for the batch
                                    approval = new TransferApproval
                                    {
                                        Id = Guid.NewGuid(),
                                        Timestamp = DateTime.UtcNow,
                                        Status = ApprovalStatus.Pending,
                                        StatusDate = DateTime.UtcNow,
                                        UserId = user.Id,
                                        ReferenceNumber = approvalNumber,
                                        Reference = $"Batch: {viewModel.Reference}",
                                        Notes = $"Requires approval: {threshold.ApprovalRequirement.Name}. Batch contains items exceeding thresholds.",
                                        UniqueIdentifier = transferService.GenerateUniqueIdentifier("Transfer"),
                                    };

                                    // Reference carries the batch-level reference from the form,
                                    // not the reference of any single line.
                                    _context.TransferApprovals.Add(approval);
                                    await _context.SaveChangesAsync(); // Save to get ID
                                    
                                    // Generate QR code for the batch approval (reuse UniqueIdentifier)
                                    var qrCodeUrl = Url.Action("ReceiveTransfer", "TransferApprovals",
                                        new { id = approval.Id, tagId = approval.UniqueIdentifier },
                                        protocol: Request.Scheme);
                                    // The QR code encodes an absolute ReceiveTransfer URL built
                                    // from the approval id and its UniqueIdentifier. It is set
                                    // after the earlier save and persisted by the final
                                    // SaveChangesAsync. A null URL is turned into an empty string
                                    // before encoding.
                                    approval.QrCode = transferService.GenerateQrCodeImage(qrCodeUrl ?? string.Empty);
                                    
                                    // From here on, further threshold hits in this batch take the
                                    // reuse branch.
                                    batchApprovalId = approval.Id; // Remember this batch approval ID
                                }

                                // Create TransferApprovalItem to link this line to the approval
                                var approvalItem = new TransferApprovalItem
                                {
                                    Id = Guid.NewGuid(),
                                    Timestamp = DateTime.UtcNow,
                                    TransferApprovalId = approval.Id,
                                    LocationTransferItemId = lineItem.Id,
                                    ApprovalRequirementId = threshold.ApprovalRequirementId,
                                    LocationId = lineItem.FromLocationId,
                                    ItemId = lineItem.ItemId,
                                    Quantity = lineItem.Quantity,
                                    QuantityReceived = 0,
                                    QuantityValidated = 0
                                };

                                // Approval items are queued and saved in one call after both loops
                                // finish. QuantityReceived and QuantityValidated start at zero.
                                _context.TransferApprovalItems.Add(approvalItem);

                                // This audit entry is written once per threshold hit, so a shared
                                // approval can show several Created entries.
                                _auditService.LogDataChange("TransferApproval", approval.Id, "Created",
                                    $"Approval {approval.ReferenceNumber} created for threshold: {threshold.ApprovalRequirement.Name}");
                            }
                        }
                    }

                    // Persists the approval items, the QR code and the counter changes made since
                    // the last save.
                    await _context.SaveChangesAsync();

                    // Redirects to Details with the log id, which is also the id used for the
                    // batch audit entry.
                    return RedirectToAction(nameof(Details), new { id = log.Id });
                }
                catch (Exception ex)
                {
                    // Any exception is reported as one generic form error, and the action then
                    // redisplays the form. The batch audit failure record uses Guid.Empty because
                    // no reliable batch id can be assumed here.
                    ModelState.AddModelError("", "An error occurred while creating the batch transfer");
                    _auditService.LogDataChange("LocationTransferBatch", Guid.Empty, "CreationFailed",
                        $"Failed to create Location Transfer Batch: {ex.Message}");
                }
            }
            else
            {
                // Map ModelState errors
                foreach (var kvp in ModelState.Where(x => x.Value?.Errors.Count > 0))
                {
                    // Adds each key's first error message again under the same key before the form
                    // is redisplayed.
                    ModelState.AddModelError(kvp.Key, kvp.Value!.Errors.First().ErrorMessage);
                }
            }

            // Reached after invalid input or a caught exception. The drop-down lists are not
            // posted back, so they are reloaded with the same filters as the GET action.
            var currentUser = await _userManager.GetUserAsync(User);
            var accessibleLocationIds = await _context.GetUserAccessibleLocationIdsAsync(currentUser?.Id ?? Guid.Empty, User);
            viewModel.AvailableLocations = await _context.Locations
                .Where(l => l.IsActive && accessibleLocationIds.Contains(l.Id))
                .OrderBy(l => l.Name).ToListAsync();
            viewModel.AvailableItems = await _context.Items
                .Where(i => i.IsActive)
                .OrderBy(i => i.Name)
                .ToListAsync();
            // Returns the posted view model so the entered lines stay on the form next to the
            // errors.
            return View(viewModel);
        }
    }
}

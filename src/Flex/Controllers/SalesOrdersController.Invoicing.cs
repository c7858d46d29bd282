using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Microsoft.AspNetCore.Identity;

namespace Flex.Controllers
{
    public partial class SalesOrdersController : Controller
    {
        [Authorize(Policy = "ManageInvoices")]
        public async Task<IActionResult> GenerateInvoice(int? id)
        {
            if (id == null)
                return NotFound();

            var organizationIdClaim = User.FindFirst("OrganizationId")?.Value;
            if (string.IsNullOrEmpty(organizationIdClaim))
                return Unauthorized();
            int organizationId = int.Parse(organizationIdClaim);

            var salesOrder = await _context.SalesOrders
                .Include(so => so.Customer)
                .Include(so => so.DeliveryAddress)
                .Include(so => so.Items)
                    .ThenInclude(i => i.ItemTemplate)
                .Include(so => so.Organization)
                .FirstOrDefaultAsync(so => so.Id == id && so.OrganizationId == organizationId);

            if (salesOrder == null)
                return NotFound();

            // Check for existing invoices for this sales order
            var existingInvoices = await _context.Invoices
                .Where(i => i.SalesOrderId == salesOrder.Id)
                .OrderBy(i => i.InvoiceSequenceNumber ?? 1)
                .ToListAsync();

            bool isSupplementalInvoice = false;
            decimal previouslyInvoicedTotal = 0;
            decimal previouslyInvoicedSubtotal = 0;

            // Determine subtotal/tax/shipping for the invoice
            decimal subtotal;
            decimal shippingCost;
            decimal taxRate;

            if (existingInvoices.Any())
            {
                // More than 1 draft invoice shouldn't exist, so
                // redirect to details page for editing. 
                bool hasOnlyOneDraftInvoice = existingInvoices.All(i =>
                    i.Status == InvoiceStatus.Draft);
                if(hasOnlyOneDraftInvoice)
                {
                    TempData["Info"] = "A draft invoice already exists for this sales order. You can edit it below.";
                    return RedirectToAction("Details", "Invoices", new { id = existingInvoices.First().Id });
                }

                // There are already invoices - calculate what's been invoiced
                var activeInvoices = existingInvoices.Where(i =>
                    i.Status == InvoiceStatus.Sent ||
                    i.Status == InvoiceStatus.Viewed ||
                    i.Status == InvoiceStatus.Outstanding ||
                    i.Status == InvoiceStatus.Consolidated ||
                    i.Status == InvoiceStatus.PartiallyPaid ||
                    i.Status == InvoiceStatus.Paid ||
                    i.Status == InvoiceStatus.Overdue
                ).ToList();

                decimal totalInvoiced = activeInvoices.Sum(i => i.Total);            // Previous Invoice total
                decimal invoicedSubtotal = activeInvoices.Sum(i => i.Subtotal);      // Previous invoice subtotal
                decimal soTotalAmount = salesOrder.TotalAmount;                        // Sales Order Total Amount
                decimal uninvoicedAmount = soTotalAmount - totalInvoiced;              // Uninvoiced amount (should be > 0 in all cases)

                if (uninvoicedAmount <= 0)
                {
                    TempData["Info"] = $"This sales order is fully invoiced ({totalInvoiced:C}). " +
                                      $"There is no uninvoiced amount remaining.";
                    // Only direct to invoice get if there is exactly 1 floating invoice.
                    if (existingInvoices.Count == 1)
                    {
                        return RedirectToAction("Details", "Invoices", new { id = existingInvoices.First().Id });
                    }

                    // If we have more than one invoice, just direct to SO details -> Invoices Tab
                    return RedirectToAction("Details", "SalesOrders", new { id = salesOrder.Id, active = "invoices" });
                }

                TempData["Info"] = $"Creating supplemental invoice #{existingInvoices.Count + 1}. " +
                                  $"Previous invoices total: {totalInvoiced:C}. " +
                                  $"Uninvoiced amount: {uninvoicedAmount:C}.";

                // Calculate remaining amount based on proportions from SO
                subtotal = salesOrder.SubTotal + salesOrder.ShippingCost - invoicedSubtotal;
                shippingCost = 0; // Shipping already included in uninvoicedAmount
                taxRate = salesOrder.TaxRate;

                // Flag the model as supplemental invoice
                isSupplementalInvoice = true;
                previouslyInvoicedTotal = totalInvoiced;
                previouslyInvoicedSubtotal = invoicedSubtotal;
            }
            else
            {
                // First invoice - use entire sales order amounts
                subtotal = salesOrder.SubTotal;
                shippingCost = salesOrder.ShippingCost;
                taxRate = salesOrder.TaxRate;
            }

            // Generate invoice number based on sales order number
            int sequenceNumber = existingInvoices.Any() ? existingInvoices.Count + 1 : 1;
            string invoiceNumber = sequenceNumber == 1
                ? $"INV-{salesOrder.OrderNumber}"  // INV-SO-20251210-001
                : $"INV-{salesOrder.OrderNumber}-{sequenceNumber}";  // INV-SO-20251210-001-2, -3, etc.

            // Fetch Org Settings for Payment Instructions
            var orgSettings = await _context.OrganizationSettings
                .FirstOrDefaultAsync(s => s.OrganizationId == organizationId);

            var viewModel = new GenerateSalesOrderInvoiceViewModel
            {
                SalesOrderId = salesOrder.Id,
                SalesOrder = salesOrder,
                InvoiceNumber = invoiceNumber,
                InvoiceDate = DateTime.Today,
                DueDate = GetDueDateFromPaymentTerms(DateTime.Today,
                    salesOrder.Customer != null ? GetPaymentTermsString(salesOrder.Customer.PaymentTerms) : salesOrder.PaymentTerms),
                Subtotal = subtotal,
                TaxRate = taxRate,
                ShippingCost = shippingCost,
                Terms = salesOrder.Customer != null ? GetPaymentTermsString(salesOrder.Customer.PaymentTerms) : salesOrder.PaymentTerms,
                PaymentInstructions = orgSettings?.DefaultPaymentInstructions ?? string.Empty,
                IsSupplementalInvoice = isSupplementalInvoice,
                PreviouslyInvoicedTotal = previouslyInvoicedTotal,
                PreviouslyInvoicedSubtotal = previouslyInvoicedSubtotal,
                InvoiceSequenceNumber = sequenceNumber
            };

            // Set store credit info from customer if available
            if (salesOrder.Customer != null)
            {
                viewModel.StoreCreditAvailable = salesOrder.Customer.StoreCreditBalance;
                viewModel.StoreCreditToApply = 0;
            }

            return View(viewModel);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInvoices")]
        public async Task<IActionResult> GenerateInvoice(GenerateSalesOrderInvoiceViewModel model)
        {
            var organizationIdClaim = User.FindFirst("OrganizationId")?.Value;
            if (string.IsNullOrEmpty(organizationIdClaim))
                return Unauthorized();
            int organizationId = int.Parse(organizationIdClaim);

            if (!ModelState.IsValid)
            {
                // Reload SO for validation errors
                model.SalesOrder = await _context.SalesOrders
                    .Include(so => so.Customer)
                    .Include(so => so.Items)
                        .ThenInclude(i => i.ItemTemplate)
                    .FirstOrDefaultAsync(so => so.Id == model.SalesOrderId && so.OrganizationId == organizationId);
                return View(model);
            }

            var user = await _userManager.GetUserAsync(User);

            var salesOrder = await _context.SalesOrders
                .Include(so => so.Items)
                .FirstOrDefaultAsync(so => so.Id == model.SalesOrderId && so.OrganizationId == organizationId);

            if (salesOrder == null)
                return NotFound();

            // Get sequence number for this invoice
            int existingInvoiceCount = await _context.Invoices
                .CountAsync(i => i.SalesOrderId == salesOrder.Id);
            int sequenceNumber = existingInvoiceCount + 1;

            var invoice = new Invoice
            {
                InvoiceNumber = model.InvoiceNumber,
                SalesOrderId = model.SalesOrderId,
                CustomerId = salesOrder.CustomerId,
                InvoiceDate = model.InvoiceDate,
                DueDate = model.DueDate,
                Status = InvoiceStatus.Draft,
                Subtotal = model.Subtotal + model.ShippingCost,
                TaxRate = model.TaxRate,
                Terms = model.Terms,
                Notes = model.Notes,
                PaymentInstructions = model.PaymentInstructions,
                OrganizationId = organizationId,
                CreatedBy = user.Email,
                InvoiceSequenceNumber = sequenceNumber
            };

            // Quantities already billed on earlier invoices (drafts and cancelled ones aside), so a
            // supplemental invoice bills only the remainder.
            var invoicedQuantities = await _context.InvoiceLineItems
                .Where(li => li.Invoice!.SalesOrderId == salesOrder.Id && li.SalesOrderItemId != null
                    && li.Invoice.Status != InvoiceStatus.Draft && li.Invoice.Status != InvoiceStatus.Cancelled)
                .GroupBy(li => li.SalesOrderItemId!.Value)
                .ToDictionaryAsync(g => g.Key, g => g.Sum(li => li.Quantity));

            // Add line items from sales order, excluding deleted items
            int sortOrder = 0;
            foreach (var soItem in salesOrder.Items)
            {
                // Skip deleted/removed items and items already fully invoiced
                var quantity = soItem.QuantityOrdered - invoicedQuantities.GetValueOrDefault(soItem.Id);
                if (soItem.IsDeleted || quantity <= 0)
                    continue;

                var lineItem = new InvoiceLineItem
                {
                    Invoice = invoice,
                    Description = soItem.Description,
                    Quantity = quantity,
                    UnitPrice = soItem.UnitPrice,
                    ItemType = InvoiceLineItemType.Material,
                    SortOrder = sortOrder++,
                    SalesOrderItemId = soItem.Id,
                    SalesOrderItemSyncId = soItem.SyncId
                };
                invoice.LineItems.Add(lineItem);
            }

            // Add shipping as a line item if applicable
            if (model.ShippingCost > 0)
            {
                var shippingLineItem = new InvoiceLineItem
                {
                    Invoice = invoice,
                    Description = "Shipping & Handling",
                    Quantity = 1,
                    UnitPrice = model.ShippingCost,
                    ItemType = InvoiceLineItemType.Service,
                    SortOrder = sortOrder++
                };
                invoice.LineItems.Add(shippingLineItem);
            }

            // Apply store credit if requested
            if (model.ApplyStoreCredit && model.StoreCreditToApply > 0 && salesOrder.CustomerId > 0)
            {
                var customer = await _context.Customers.FindAsync(salesOrder.CustomerId);
                if (customer != null && customer.StoreCreditBalance >= model.StoreCreditToApply)
                {
                    var creditToApply = Math.Min(model.StoreCreditToApply, invoice.Total);
                    invoice.StoreCreditApplied = creditToApply;
                    customer.StoreCreditBalance -= creditToApply;
                    customer.ModifiedDate = DateTime.UtcNow;
                    customer.ModifiedBy = user.Email;
                    customer.IsPendingSync = true;
                }
            }

            _context.Add(invoice);

            var userName = (user.FirstName + " " + user.LastName).Trim();

            // Track the update in sales order updates
            AddSOUpdateEntry(salesOrder.Id,
                             SalesOrderUpdateType.PaymentUpdate,
                             $"Invoice {model.InvoiceNumber} generated",
                             user.Email,
                             userName);

            // Update sales order payment status to Invoiced (if not cancelled)
            if (salesOrder.Status != "Cancelled")
            {
                var previousPaymentStatus = salesOrder.PaymentStatus;
                salesOrder.PaymentStatus = "Invoiced";
                salesOrder.IsPendingSync = true;

                // Track payment status change in sales order updates
                if (previousPaymentStatus != "Invoiced")
                {
                    AddSOUpdateEntry(salesOrder.Id,
                                     SalesOrderUpdateType.PaymentUpdate,
                                     $"Payment status changed to Invoiced (was {previousPaymentStatus})",
                                     user.Email,
                                     userName);
                }
            }

            salesOrder.UpdatedById = user.Id;
            salesOrder.UpdatedDate = DateTime.UtcNow;

            try
            {
                await _context.SaveChangesAsync();
                TempData["Success"] = "Invoice generated successfully!";
                return RedirectToAction("Details", "Invoices", new { id = invoice.Id });
            }
            catch (Exception)
            {
                ModelState.AddModelError("", "An error occurred while generating the invoice.");
                model.SalesOrder = await _context.SalesOrders
                    .Include(so => so.Customer)
                    .Include(so => so.Items)
                        .ThenInclude(i => i.ItemTemplate)
                    .FirstOrDefaultAsync(so => so.Id == model.SalesOrderId && so.OrganizationId == organizationId);
                return View(model);
            }
        }

        // Helper methods for GenerateInvoice
        private DateTime GetDueDateFromPaymentTerms(DateTime invoiceDate, string paymentTerms)
        {
            return paymentTerms switch
            {
                "Net 15" => invoiceDate.AddDays(15),
                "Net 30" => invoiceDate.AddDays(30),
                "Net 45" => invoiceDate.AddDays(45),
                "Net 60" => invoiceDate.AddDays(60),
                "COD" => invoiceDate, // COD due immediately
                "Due on Receipt" => invoiceDate, // Due immediately
                _ => invoiceDate // Default to due immediately
            };
        }

        private string GetPaymentTermsString(PaymentTerms paymentTerms)
        {
            return paymentTerms switch
            {
                PaymentTerms.DueOnReceipt => "Due on Receipt",
                PaymentTerms.Net15 => "Net 15",
                PaymentTerms.Net30 => "Net 30",
                PaymentTerms.Net45 => "Net 45",
                PaymentTerms.Net60 => "Net 60",
                PaymentTerms.COD => "COD",
                PaymentTerms.Prepaid => "Prepaid",
                _ => "Due on Receipt"
            };
        }

        /// <summary>
        /// Removes transfer items for deleted sales order items from open transfers
        /// </summary>
        private async Task RemoveItemsFromTransferForSalesOrder(int salesOrderId, List<int> removedItemTemplateIds)
        {
            if (!removedItemTemplateIds.Any())
            {
                return;
            }

            // Get all NOT-DELIVERED and cancelled transfers
            // Items from delivered transfers CANNOT be removed
            // Cancelled transfers don't need item removal
            var activeTransfers = await _context.LocationTransferLogs
                .Include(t => t.TransferItems)
                    .ThenInclude(ti => ti.Item)
                .Where(t => t.SalesOrderId == salesOrderId && 
                         t.Status != TransferStatus.Delivered &&
                         t.Status != TransferStatus.Cancelled &&
                         t.Status != TransferStatus.Received)
                .ToListAsync();

            if (!activeTransfers.Any())
            {
                return;
            }

            foreach (var transfer in activeTransfers)
            {
                foreach (var templateId in removedItemTemplateIds)
                {
                    // Get all transfer items of this template from this transfer
                    var transferItemsToRemove = transfer.TransferItems
                        .Where(ti => ti.Item?.TemplateId == templateId)
                        .ToList();

                    if (transferItemsToRemove.Any())
                    {
                        // Get location priority list for this sales order
                        var locationPriority = await _context.SalesOrderSourceLocations
                            .Where(sl => sl.SalesOrderId == salesOrderId)
                            .OrderBy(sl => sl.Priority)
                            .Select(sl => sl.LocationId)
                            .ToListAsync();

                        // Get the highest priority location for this sales order
                        int primaryLocationId = locationPriority.FirstOrDefault();

                        // Get all child locations of the primary location
                        List<int> primaryLocationChildIds;
                        if (primaryLocationId > 0)
                        {
                            var childIds = await GetAllChildLocationIds(primaryLocationId);
                            primaryLocationChildIds = childIds;
                        }
                        else
                        {
                            primaryLocationChildIds = new List<int>();
                        }

                        // Remove in REVERSE of smart selection priority:
                        // SMART SELECTION PREFERS: Item at primary location OR in child of primary location
                        // REVERSE PRIORITY: Items from other locations > box items > child location items > primary location items
                        var prioritizedForRemoval = transferItemsToRemove
                            .OrderByDescending(ti =>
                            {
                                // Prefer to remove items NOT from primary location and NOT from primary's children
                                bool isAtOrNearPrimaryLocation = ti.Item.LocationId == primaryLocationId ||
                                                                 primaryLocationChildIds.Contains(ti.Item.LocationId ?? 0);

                                // Items with BundleId should be removed last
                                bool hasBundleId = ti.Item.BundleId != null;

                                // Sort order (higher number = remove first):
                                // 3 = Not primary location AND no bundle (best to remove)
                                // 2 = Not primary location but has bundle
                                // 1 = Primary location but no bundle
                                // 0 = Primary location with bundle (keep if possible)
                                if (!isAtOrNearPrimaryLocation && !hasBundleId)
                                    return 3;
                                if (!isAtOrNearPrimaryLocation && hasBundleId)
                                    return 2;
                                if (isAtOrNearPrimaryLocation && !hasBundleId)
                                    return 1;
                                return 0;
                            })
                            .ThenByDescending(ti => ti.Id) // Tie-breaker: prefer newest items by ID
                            .ToList();

                        _logger.LogInformation("Removing {Count} items of template {TemplateId} from transfer {TransferId} in reverse smart-selection order",
                            prioritizedForRemoval.Count, templateId, transfer.Id);

                        foreach (var transferItem in prioritizedForRemoval)
                        {
                            // Release the item from the transfer
                            if (transferItem.Item != null)
                            {
                                transferItem.Item.ActiveTransferId = null;
                                _context.Items.Update(transferItem.Item);
                            }

                            // Remove the transfer item record
                            _context.LocationTransferItems.Remove(transferItem);

                            _logger.LogDebug("Removed transfer item {TransferItemId} (Item {ItemId}) from transfer {TransferId}",
                                transferItem.Id, transferItem.ItemId, transfer.Id);
                        }
                    }
                }
            }

            await _context.SaveChangesAsync();
        }
    }
}

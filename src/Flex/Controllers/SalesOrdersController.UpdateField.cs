/*
 * Applies a single-field inline edit to a sales order in the caller's organization and answers
 * with JSON that holds a display string and the order's totals. The order is looked up through the
 * OrganizationId claim, and orders that are cancelled or complete are refused. Each field case
 * validates its value and assigns it. Tax rate and shipping cost changes also recompute the
 * totals, refresh PaymentStatus and rewrite invoices with status 0. One SaveChangesAsync call
 * commits the order and invoice changes together.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;

namespace Flex.Controllers
{
 public partial class SalesOrdersController : Controller
 {
 // POST: SalesOrders/UpdateField
 [Authorize(Policy = "ManageSalesOrders")]
 [HttpPost]
 public async Task<IActionResult> UpdateField([FromBody] UpdateSalesOrderFieldRequest request)
 {
 var organizationIdClaim = User.FindFirst("OrganizationId")?.Value;
 if (string.IsNullOrEmpty(organizationIdClaim))
 return Json(new { success = false, message = "Unauthorized" });

 int organizationId = int.Parse(organizationIdClaim);
 var user = await _userManager.GetUserAsync(User);

 // Matching on both Id and OrganizationId makes an order owned by another organization look
 // exactly like a missing one.
 var salesOrder = await _context.SalesOrders
 .FirstOrDefaultAsync(so => so.Id == request.Id && so.OrganizationId == organizationId);

 if (salesOrder == null)
 return Json(new { success = false, message = "Sales order not found" });

 if (salesOrder.Status == "Cancelled" || salesOrder.Status == "Complete")
 return Json(new { success = false, message = "Cannot edit a cancelled or completed order" });

 // Terms are compared exactly after trimming, so "net 30" is rejected while " Net 30 " is
 // accepted.
 var validPaymentTerms = new[] { "Due on Receipt", "Net 15", "Net 30", "Net 45", "Net 60", "COD", "Prepaid" };

 switch (request.Field)
 {
 case "OrderNumber":
 var orderNumberValue = request.Value?.Trim();
 if (string.IsNullOrWhiteSpace(orderNumberValue))
 return Json(new { success = false, message = "Order number cannot be empty" });
 if (orderNumberValue.Length > 50)
 return Json(new { success = false, message = "Order number cannot exceed 50 characters" });
 salesOrder.OrderNumber = orderNumberValue;
 break;

 case "CustomerPONumber":
 var poNumberValue = request.Value?.Trim();
 if (poNumberValue != null && poNumberValue.Length > 100)
 return Json(new { success = false, message = "Customer PO cannot exceed 100 characters" });
 // A blank or whitespace-only PO number clears the field to null rather than storing an empty
 // string.
 salesOrder.CustomerPONumber = string.IsNullOrWhiteSpace(poNumberValue) ? null : poNumberValue;
 break;

 case "PaymentTerms":
 var termsValue = request.Value?.Trim();
 // An empty value skips the whitelist check and clears the terms.
 if (!string.IsNullOrEmpty(termsValue) && !validPaymentTerms.Contains(termsValue))
 return Json(new { success = false, message = "Invalid payment terms" });
 salesOrder.PaymentTerms = string.IsNullOrWhiteSpace(termsValue) ? null : termsValue;
 break;

 case "RequestedDeliveryDate":
 if (string.IsNullOrWhiteSpace(request.Value))
 {
 salesOrder.RequestedDeliveryDate = null;
 }
 else if (DateTime.TryParse(request.Value, out var dateValue))
 {
 salesOrder.RequestedDeliveryDate = dateValue;
 }
 else
 {
 return Json(new { success = false, message = "Invalid date format" });
 }
 break;

 case "Notes":
 salesOrder.Notes = string.IsNullOrWhiteSpace(request.Value) ? null : request.Value;
 break;

 case "TaxRate":
 if (!decimal.TryParse(request.Value, out var taxRateValue))
 return Json(new { success = false, message = "Invalid tax rate" });
 if (taxRateValue < 0 || taxRateValue > 100)
 return Json(new { success = false, message = "Tax rate must be between 0 and 100" });

 // Fetch the associated customer to evaluate the tax exempt status
 var associatedCustomer = await _context.Customers.FindAsync(salesOrder.CustomerId);
 if (associatedCustomer != null && associatedCustomer.IsTaxExempt == true && taxRateValue > 0)
 {
 return Json(new { success = false, message = "This customer is tax-exempt. Tax rate must remain at 0%." });
 }

 salesOrder.TaxRate = taxRateValue;
 // With SubTotal 200, a rate of 7.5 and shipping of 10, TaxAmount becomes 15 and TotalAmount
 // becomes 225. Tax is computed on SubTotal only, never on shipping.
 salesOrder.TaxAmount = salesOrder.SubTotal * (taxRateValue / 100);
 salesOrder.TotalAmount = salesOrder.SubTotal + salesOrder.TaxAmount + salesOrder.ShippingCost;
 break;

 case "ShippingCost":
 if (!decimal.TryParse(request.Value, out var shippingCostValue))
 return Json(new { success = false, message = "Invalid shipping cost" });
 if (shippingCostValue < 0)
 return Json(new { success = false, message = "Shipping cost cannot be negative" });
 salesOrder.ShippingCost = shippingCostValue;
 // The existing TaxAmount is reused here because a shipping change does not alter the tax.
 salesOrder.TotalAmount = salesOrder.SubTotal + salesOrder.TaxAmount + salesOrder.ShippingCost;
 break;

 default:
 return Json(new { success = false, message = "Unknown field" });
 }

 salesOrder.UpdatedById = user.Id;
 salesOrder.UpdatedDate = DateTime.UtcNow;
 salesOrder.IsPendingSync = true;

 if (request.Field == "TaxRate" || request.Field == "ShippingCost")
 {
 // PaymentStatus is only rewritten when something has been paid. With AmountPaid 100 and a new
 // total of 120, it becomes "Partial".
 if (salesOrder.AmountPaid > 0)
 {
 salesOrder.PaymentStatus = salesOrder.AmountPaid >= salesOrder.TotalAmount ? "Paid" : "Partial";
 }

 // Synchronize the linked invoices of the sales order
 var linkedInvoices = await _context.Invoices
 .Include(i => i.LineItems)
 .Where(i => i.SalesOrderId == salesOrder.Id && i.Status == 0)
 .ToListAsync();

 // The shipping line is recognised only by the Service type together with the exact description. A
 // line under any other wording is not matched, so a second line would be added.
 foreach (var invoice in linkedInvoices)
 {
 var shippingLine = invoice.LineItems.FirstOrDefault(li =>
 li.ItemType == InvoiceLineItemType.Service &&
 li.Description == "Shipping & Handling");

 if (salesOrder.ShippingCost > 0)
 {
 if (shippingLine != null)
 {
 shippingLine.UnitPrice = salesOrder.ShippingCost;
 shippingLine.IsPendingSync = true;
 }
 else
 {
 // Using the current count as SortOrder places the new line after all existing lines.
 invoice.LineItems.Add(new InvoiceLineItem
 {
 Description = "Shipping & Handling",
 Quantity = 1,
 UnitPrice = salesOrder.ShippingCost,
 ItemType = InvoiceLineItemType.Service,
 SortOrder = invoice.LineItems.Count,
 IsPendingSync = true
 });
 }
 }
 else if (shippingLine != null)
 {
 // When shipping drops to 0, the matching line is flagged and then deleted.
 shippingLine.IsPendingSync = true;
 _context.InvoiceLineItems.Remove(shippingLine);
 }

 // Unlike the order's SubTotal, the invoice subtotal includes shipping. Only the rate is copied to
 // the invoice, not a tax amount.
 invoice.Subtotal = salesOrder.SubTotal + salesOrder.ShippingCost;
 invoice.TaxRate = salesOrder.TaxRate;
 invoice.ModifiedBy = user.Email;
 invoice.ModifiedDate = DateTime.UtcNow;
 invoice.IsPendingSync = true;
 }
 }

 // Every validation failure returns before this point, so a rejected value leaves nothing saved.
 await _context.SaveChangesAsync();

 // Null fields are shown as "-" and empty notes as a prompt. The "d" and "C" formats follow the
 // current culture.
 string displayValue = request.Field switch
 {
 "OrderNumber" => salesOrder.OrderNumber,
 "CustomerPONumber" => salesOrder.CustomerPONumber ?? "-",
 "PaymentTerms" => salesOrder.PaymentTerms ?? "-",
 "RequestedDeliveryDate" => salesOrder.RequestedDeliveryDate?.ToString("d") ?? "-",
 "Notes" => salesOrder.Notes ?? "Click to add notes...",
 "TaxRate" => salesOrder.TaxRate.ToString("F2"),
 "ShippingCost" => salesOrder.ShippingCost.ToString("C"),
 _ => request.Value ?? ""
 };

 return Json(new
 {
 success = true,
 value = displayValue,
 totals = new
 {
 subtotal = salesOrder.SubTotal,
 taxAmount = salesOrder.TaxAmount,
 shippingCost = salesOrder.ShippingCost,
 totalAmount = salesOrder.TotalAmount,
 amountPaid = salesOrder.AmountPaid,
 balanceDue = salesOrder.BalanceDue
 }
 });
 }
 }
}

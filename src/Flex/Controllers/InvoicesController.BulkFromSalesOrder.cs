/*
 * Assembles a proposed invoice for a sales order and returns it as JSON; the shown code saves
 * nothing. It loads the order, scoped to the user's organization, with its customer, items and
 * earlier invoices. It refuses cancelled orders and orders whose invoices are all drafts, then
 * chooses a sequence number and amounts. The first invoice carries the order subtotal plus
 * shipping. Each later one carries what remains of subtotal plus shipping after earlier invoice
 * subtotals. Tax, due date, terms, notes and line items complete the response.
 */
using Flex.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

public partial class InvoicesController : Controller
{
    public async Task<IActionResult> CreateBulkFromSalesOrder(int salesOrderId)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null) return Unauthorized();

        // The organization filter makes an order belonging to another organization come back as
        // NotFound.
        var salesOrder = await _context.SalesOrders
            .Include(s => s.Customer)
            .Include(s => s.Items).ThenInclude(i => i.ItemTemplate)
            .Include(s => s.Invoices)
            .FirstOrDefaultAsync(s => s.Id == salesOrderId && s.OrganizationId == user.OrganizationId);

        if (salesOrder is null) return NotFound();

        if (salesOrder.Status == "Cancelled")
            return Json(new { success = false, message = "Cannot generate invoices for cancelled sales orders." });

        // Invoices with no sequence number sort as 1. The order only matters for picking First
        // below.
        var existingInvoices = salesOrder.Invoices?.OrderBy(i => i.InvoiceSequenceNumber ?? 1).ToList()
                               ?? new List<Invoice>();

        if (existingInvoices.Any())
        {
            // When every earlier invoice is still a draft, the caller gets the first one's id
            // instead of a new invoice. A single non-draft lets a new one be built.
            if (existingInvoices.All(i => i.Status == InvoiceStatus.Draft))
                return Json(new { success = false, message = "draftExists", existingInvoiceId = existingInvoices.First().Id });
        }

        // The count sets the sequence: with two earlier invoices this is 3, giving
        // INV-{OrderNumber}-3. The first invoice has no suffix.
        var nextSeq = existingInvoices.Any() ? existingInvoices.Count + 1 : 1;
        var invoiceNumber = nextSeq == 1 ? $"INV-{salesOrder.OrderNumber}" : $"INV-{salesOrder.OrderNumber}-{nextSeq}";

        var isSequential = existingInvoices.Any();
        var invoicedAmount = existingInvoices.Sum(i => i.Total);

        decimal materialSubtotal;
        decimal shippingSubtotal;

        if (isSequential)
        {
            var invoicedMaterial = existingInvoices.Sum(i => i.Subtotal);
            // Shipping is folded into the remainder. With subtotal 1000, shipping 50 and earlier
            // subtotals of 600, this gives 450, and no separate shipping line is added.
            materialSubtotal = salesOrder.SubTotal + salesOrder.ShippingCost - invoicedMaterial;
            shippingSubtotal = 0;

            // Zero or less means earlier invoices already cover subtotal plus shipping.
            if (materialSubtotal <= 0)
                return Json(new { success = false, message = "fullyInvoiced" });
        }
        else
        {
            materialSubtotal = salesOrder.SubTotal;
            shippingSubtotal = salesOrder.ShippingCost;
        }

        // Tax-exempt customers get a zero rate whatever rate the order holds.
        var taxRate = salesOrder.Customer?.IsTaxExempt == true ? 0m : salesOrder.TaxRate;
        // Tax rate is a percentage; 450 at 8 gives 36. Tax applies only to the part of the material
        // figure within the order subtotal, so shipping is untaxed on every invoice.
        var taxAmount = Math.Min(materialSubtotal, salesOrder.SubTotal) * (taxRate / 100m);

        var org = await _context.OrganizationSettings
            .FirstOrDefaultAsync(s => s.OrganizationId == user.OrganizationId);

        // The customer's terms win. Without a customer, the order's own text is used, or else the
        // default.
        var paymentTermsStr = salesOrder.Customer is not null
            ? GetPaymentTermsString(salesOrder.Customer.PaymentTerms)
            : salesOrder.PaymentTerms ?? "Due on Receipt";

        // The due date counts from today, not from the order date.
        var dueDate = GetDueDateFromPaymentTerms(DateTime.Today, salesOrder.Customer?.PaymentTerms ?? PaymentTerms.DueOnReceipt);

        var items = new List<object>();
        // Soft-deleted items are skipped. Each remaining item is listed at its full ordered
        // quantity, even on a sequential invoice.
        foreach (var item in salesOrder.Items?.Where(i => !i.IsDeleted) ?? Enumerable.Empty<SalesOrderItem>())
        {
            items.Add(new
            {
                name = item.ItemTemplate?.Name ?? item.Description ?? "Item",
                description = "Material",
                quantity = item.QuantityOrdered,
                rate = item.UnitPrice,
                amount = item.QuantityOrdered * item.UnitPrice
            });
        }

        // Only the first invoice gets a shipping line, since sequential invoices set this to zero.
        if (shippingSubtotal > 0)
        {
            items.Add(new
            {
                name = "Shipping & Handling",
                description = "Shipping",
                quantity = 1m,
                rate = shippingSubtotal,
                amount = shippingSubtotal
            });
        }

        // invoicedAmount sums earlier totals, tax included, while the remainder above uses their
        // subtotals.
        return Json(new
        {
            success = true,
            invoiceNumber = invoiceNumber,
            invoiceDate = DateTime.Today.ToString("yyyy-MM-dd"),
            dueDate = dueDate.ToString("yyyy-MM-dd"),
            paymentTerms = paymentTermsStr,
            subtotal = materialSubtotal + shippingSubtotal,
            taxRate = taxRate,
            taxAmount = taxAmount,
            total = materialSubtotal + shippingSubtotal + taxAmount,
            notes = org?.DefaultPaymentInstructions ?? "",
            isSequential = isSequential,
            invoicedAmount = invoicedAmount,
            invoiceSequenceNumber = nextSeq,
            customerCreditBalance = salesOrder.Customer?.StoreCreditBalance ?? 0,
            customerName = salesOrder.Customer?.Name,
            customerIsTaxExempt = salesOrder.Customer?.IsTaxExempt ?? false,
            items = items,
            shippingCost = shippingSubtotal
        });
    }
}

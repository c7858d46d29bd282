using Flex.Models;
using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels.SalesOrders;

/// <summary>
/// View model for adding a new sales order update.
/// </summary>
public class AddSalesOrderUpdateViewModel
{
    [Required]
    public int SalesOrderId { get; set; }

    [Required]
    [Display(Name = "Update Type")]
    public SalesOrderUpdateType UpdateType { get; set; }

    [Required]
    [Display(Name = "Description")]
    [StringLength(2000)]
    public string Description { get; set; } = string.Empty;

    [Display(Name = "Internal Note")]
    public bool IsInternal { get; set; }
}

/// <summary>
/// View model for the invoices panel.
/// </summary>
public class SalesOrderInvoicesViewModel
{
    public int SalesOrderId { get; set; }
    public string SalesOrderStatus { get; set; } = string.Empty;
    public decimal SalesOrderTotal { get; set; }
    public bool CanManageInvoices { get; set; }
    public List<Invoice> Invoices { get; set; } = new();

    // Summary totals
    public decimal TotalInvoiced { get; set; }
    public decimal TotalPaid { get; set; }
    public decimal TotalStoreCreditApplied { get; set; }
    /// <summary>
    /// These totals are supplied precomputed and are not derived from Invoices inside this class,
    /// so they must be kept consistent wherever they are set.
    /// </summary>
    public decimal TotalOutstanding { get; set; }
    /// <summary>
    /// Part of SalesOrderTotal not yet covered by any invoice.
    /// </summary>
    public decimal UninvoicedAmount { get; set; }

    // For proactive invoicing
    public string? CustomerEmail { get; set; }
}

/// <summary>
/// View model for the timeline panel.
/// </summary>
public class SalesOrderTimelineViewModel
{
    public int SalesOrderId { get; set; }
    public List<SalesOrderUpdate> Updates { get; set; } = new();
    public bool CanAddUpdate { get; set; }
}

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

/// <summary>
/// One movement of an invoice's paid amount or credit, or of a customer's store credit balance.
/// Exactly one of InvoiceSyncId and CustomerSyncId names the document. Entries are append-only;
/// SyncId is their stable identity.
/// </summary>
public class InvoiceLedgerEntry
{
    public long Id { get; set; }

    public Guid SyncId { get; set; }

    public int OrganizationId { get; set; }

    public Guid? InvoiceSyncId { get; set; }
    public Guid? CustomerSyncId { get; set; }

    /// <summary>The payment that moved the balance, when one did.</summary>
    public Guid? PaymentSyncId { get; set; }

    public InvoiceLedgerKind Kind { get; set; }
    public InvoiceLedgerSource Source { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal PaidDelta { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal CreditDelta { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal CustomerCreditDelta { get; set; }

    [StringLength(500)]
    public string? Note { get; set; }

    public DateTime CreatedDate { get; set; }
}

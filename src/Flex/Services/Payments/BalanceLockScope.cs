using System;
using System.Collections.Generic;

namespace Flex.Services.Payments;

/// <summary>
/// Which accounting records must share the balance caller's write lock.
/// </summary>
public sealed class BalanceLockScope
{
    /// <summary>
    /// Whether customer records as a whole are included.
    /// </summary>
    public bool IncludeCustomers { get; init; }

    /// <summary>
    /// Invoices whose balance, identity or total-derived tax is read.
    /// </summary>
    public IReadOnlyCollection<int> InvoiceIds { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Jobs whose completion status or billable quantities are read.
    /// </summary>
    public IReadOnlyCollection<int> JobIds { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Sales orders whose item-status gate is read.
    /// </summary>
    public IReadOnlyCollection<int> SalesOrderIds { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Customers whose internal-credit balance is read.
    /// </summary>
    public IReadOnlyCollection<int> CustomerIds { get; init; } = Array.Empty<int>();
}

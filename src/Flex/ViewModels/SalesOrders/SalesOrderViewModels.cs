using Flex.Models;
using Flex.Services;

namespace Flex.ViewModels.SalesOrders;

// Result of a sales-order write.
public sealed class SalesOrderWriteResult
{
    public SalesOrderWriteOutcome Outcome { get; init; }

    /// <summary>
    /// Derived from Outcome alone. Setting Message or SalesOrder does not make a result succeed.
    /// </summary>
    public bool Success => Outcome == SalesOrderWriteOutcome.Success;

    public SalesOrder? SalesOrder { get; init; }

    public string? Message { get; init; }

    /// <summary>
    /// Only Invalid fills this, with exactly one entry.
    /// </summary>
    public List<(string Field, string Message)> ValidationErrors { get; init; } = new();

    // Callers that need NewStatus / TransferId / AddedCount can carry them back
    // from success calls without a follow-up reload. Optional.
    public string? NewStatus { get; init; }

    public int? TransferId { get; init; }

    /// <summary>
    /// 0 on every failure and whenever Ok is called without a count.
    /// </summary>
    public int AddedCount { get; init; }

    // The underlying exception, for diagnostics; never surfaced in a user message.
    public Exception? Error { get; init; }

    // The affected line, for in-place patching.
    public SalesOrderItem? Line { get; init; }

    public static SalesOrderWriteResult Ok(
        SalesOrder salesOrder,
        string? message = null,
        string? status = null,
        int? transferId = null,
        int itemsAdded = 0)
    {
        return new SalesOrderWriteResult
        {
            Outcome = SalesOrderWriteOutcome.Success,
            SalesOrder = salesOrder,
            Message = message,
            NewStatus = status,
            TransferId = transferId,
            AddedCount = itemsAdded
        };
    }

    /// <summary>
    /// The message shown to users is passed separately from the exception, which stays in Error.
    /// </summary>
    public static SalesOrderWriteResult Fail(SalesOrderWriteOutcome outcome, string message, Exception? error = null)
    {
        return new SalesOrderWriteResult
        {
            Outcome = outcome,
            Message = message,
            Error = error
        };
    }

    /// <summary>
    /// The same message is used both as Message and as the single field error.
    /// </summary>
    public static SalesOrderWriteResult Invalid(string field, string message)
    {
        return new SalesOrderWriteResult
        {
            Outcome = SalesOrderWriteOutcome.ValidationFailed,
            Message = message,
            ValidationErrors = new List<(string, string)> { (field, message) }
        };
    }
}

// ----- Manual status transitions -----

// Business-rule sets for sales-order status, kept in one place so the status
// picker cannot drift from the enforced transitions.
public static class SalesOrderStatusRules
{
    // Every canonical sales-order status. Single definition — do not
    // re-hardcode in views/tests.
    public static readonly IReadOnlyList<string> All = new[]
    {
        "Pending",
        "Picking",
        "Packed",
        "Shipped",
        "Delivered",
        "Complete",
        "Cancelled"
    };

    /// <summary>
    /// Exact, case-sensitive comparison, so "complete" is not terminal.
    /// </summary>
    public static bool IsTerminal(string status)
    {
        return status == "Complete" || status == "Cancelled";
    }

    // From any non-terminal status an order may move to Picking or Cancelled;
    // Complete is only reachable from Delivered.
    public static bool IsValidManualTransition(string currentStatus, string newStatus)
    {
        // Nothing leaves Complete or Cancelled.
        if (IsTerminal(currentStatus))
            return false;

        // Allowed from any non-terminal status, including Picking itself and from Shipped or
        // Delivered.
        if (newStatus == "Picking")
            return true;

        if (newStatus == "Cancelled")
            return true;

        // Packed, Shipped, Delivered and Pending are never manual targets. Delivered→Complete is
        // true; Shipped→Complete is false.
        return newStatus == "Complete" && currentStatus == "Delivered";
    }
}

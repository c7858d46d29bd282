/*
 * Init-only records of invoice and customer fields. Status, Name and CustomerType must be set in
 * the initializer, since their null! default otherwise leaves them null.
 */
namespace Flex.Services;

public sealed record InvoiceWebhookData
{
    public int Id { get; init; }
    public string? InvoiceNumber { get; init; }
    public int? JobId { get; init; }
    public int? CustomerId { get; init; }
    public string Status { get; init; } = null!;
    public decimal Total { get; init; }
    public decimal AmountPaid { get; init; }
}

public sealed record CustomerWebhookData
{
    public int Id { get; init; }
    public string Name { get; init; } = null!;
    public string? Email { get; init; }
    public string CustomerType { get; init; } = null!;
}

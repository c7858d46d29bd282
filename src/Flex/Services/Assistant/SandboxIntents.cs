/*
 * Holds nine intent keys for the sandbox organisation as string constants, so every user of a key
 * shares one spelling; each value is a lower-case snake_case word.
 */
namespace Flex.Services.Assistant;

/// <summary>Intent keys used for the sandbox organisation.</summary>
public static class SandboxIntents
{
    public const string PurchaseOrder = "purchase_order";
    public const string Estimates = "estimates";
    public const string Invoices = "invoices";
    public const string LowStock = "low_stock";
    public const string Transfers = "transfers";
    public const string Schedule = "schedule";
    public const string Jobs = "jobs";
    public const string Customers = "customers";
    public const string Help = "help";
}

using System.ComponentModel;
namespace Flex.Mcp;

/// <summary>Customer shape returned to MCP tools. It is a projection of the full customer record:
/// internal-only fields are omitted, and each field carries a <see cref="DescriptionAttribute"/>
/// so the assistant knows what each value means.</summary>
[Description("A Flex customer — a B2B trade-account entity. Companies carry an ACH-style " +
    "credit limit and current balance; residential customers typically carry store credit. " +
    "Customers are referenced from jobs and invoices; customer-statement emails are sent on " +
    "the dedicated finance inbox (CustomerStatement preference).")]
public sealed record McpCustomer(
    [property: Description("Unique customer id.")] int Id,
    [property: Description("Full name for residential customers, or the contact's name for companies.")] string Name,
    [property: Description("Legal business name. Set for companies; null for residential customers.")] string? CompanyName,
    [property: Description("Company | Residential.")] string CustomerType,
    [property: Description("Primary contact name for companies — null for residential.")] string? PrimaryContact,
    [property: Description("Primary email — used for job confirmations, invoices, and statements.")] string? Email,
    [property: Description("Office phone number.")] string? Phone,
    [property: Description("Mobile phone number.")] string? MobilePhone,
    [property: Description("First-line street address.")] string? Address,
    [property: Description("Second-line address (suite, apartment, etc.).")] string? Address2,
    [property: Description("City.")] string? City,
    [property: Description("State or region.")] string? State,
    [property: Description("Postal / ZIP code.")] string? PostalCode,
    [property: Description("Country.")] string? Country,
    [property: Description("Tax identification number (EIN for companies, SSN/ITIN for residential).")] string? TaxId,
    [property: Description("True if the customer is exempt from sales tax on invoices.")] bool? IsTaxExempt,
    [property: Description("Prospect | Active | Inactive.")] string Status,
    [property: Description("Maximum unpaid balance Flex will extend revenue against.")] decimal CreditLimit,
    [property: Description("Current unpaid balance summed across open invoices.")] decimal CurrentBalance,
    [property: Description("Issued credit, applicable to future purchases (residential) — separate from " +
        "the customer's contractual CreditLimit. Adjusted via CustomerService.AdjustStoreCreditAsync.")] decimal StoreCreditBalance,
    [property: Description("False if the customer has been soft-deleted; Status is the operational signal.")] bool IsActive,
    [property: Description("UTC timestamp when the row was inserted.")] System.DateTime CreatedAt,
    [property: Description("UTC timestamp when the row was last saved. Null until first edit.")] System.DateTime? UpdatedAt);

using System;
using System.Text.Json.Serialization;
using Flex.Dispatch.Interfaces;

namespace Flex.Mcp;

/// <summary>
/// A physical site for a customer, exposed to AI callers.
/// </summary>
[AiDescription(
    Purpose = "A customer physical site topped to AI callers. Customers can carry more than one site — installation address, mailing address, branch, service depot. The geocoded LocationId only lives on site_visit, so these rows are the AI's surface for resolving an address string to a specific customer site.",
    KeyFields = "Id (int — pass as customerLocationId on create_site_visit to scope a visit to a specific site), Name, Address/City/State/PostalCode, IsPrimary",
    Example = "find_customer_locations(customerId: 43, uniqueId: \"sch_1A2B3C4D5E\", search: \"Pesaro\")"
)]
public sealed record McpCustomerLocation(
    int Id,
    int CustomerId,
    string Name,
    string? Address,
    string? Address2,
    string? City,
    string? State,
    string? PostalCode,
    string? Country,
    bool IsMailingAddress,
    bool IsActive,
    string? Notes,
    DateTime CreatedAt,
    DateTime? UpdatedAt,
    [property: AiOptional] bool IsPrimary = false);

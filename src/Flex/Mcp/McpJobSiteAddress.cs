/*
 * Immutable value record for a job site's address, where only Id and Name are non-nullable.
 */
namespace Flex.Mcp;

public sealed record McpJobSiteAddress(
    int Id,
    string Name,
    string? Address,
    string? Address2,
    string? City,
    string? State,
    string? PostalCode,
    string? Country);

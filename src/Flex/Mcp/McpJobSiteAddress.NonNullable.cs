/*
 * Immutable record holding an integer id, a name and postal address fields, compared by value.
 */
namespace Flex.Mcp
{
    public sealed record McpJobSiteAddress(int Id, string Name, string Address, string Address2, string City, string State, string PostalCode, string Country);
}

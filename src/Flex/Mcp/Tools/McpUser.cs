/*
 * User details with role, permissions and a message.
 */
namespace Flex.Mcp.Tools;

public sealed record McpUser(string Id, string Email, string FirstName, string LastName, bool IsActive, string Role, IReadOnlyList<int> CustomRoleIds, IReadOnlyList<string> Permissions, string Message);

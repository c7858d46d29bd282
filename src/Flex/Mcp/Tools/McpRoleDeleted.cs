/*
 * Result returned after a role is deleted.
 */
namespace Flex.Mcp.Tools;

public sealed record McpRoleDeleted(int RoleId, int UnassignedUserCount, string Message);

namespace Flex.Mcp;

/// <summary>
/// A module in the capability-enforcement taxonomy together with whether it
/// is active for the caller's organization; returned by
/// <c>get_org_capabilities</c>.
/// </summary>
public sealed record McpModuleInfo(string Key, string Name, bool Active);

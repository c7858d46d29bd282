namespace Flex.Mcp;

/// <summary>
/// The capabilities the presented API key grants on its organization: every
/// module with its Active flag, plus the permissions granted to the key.
/// </summary>
public sealed record McpOrgCapabilities(
    IReadOnlyList<McpModuleInfo> Modules,
    IReadOnlyList<string> Permissions);

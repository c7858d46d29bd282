/*
 * Immutable records pairing a list of modules, each with key, name and active flag, with
 * permission strings.
 */
namespace Flex.Mcp;

public sealed record McpOrgCapabilities(
    IReadOnlyList<McpModuleInfo> Modules,
    IReadOnlyList<string> Permissions
);

public sealed record McpModuleInfo(
    string Key,
    string Name,
    bool Active
);

/*
 * Immutable record holding an industry's display details and its default modules.
 */
namespace Flex.Modules;

public sealed record FlexIndustry(
    string Key,
    string Name,
    string Description,
    string Icon,
    IReadOnlyList<string> DefaultModules
    );

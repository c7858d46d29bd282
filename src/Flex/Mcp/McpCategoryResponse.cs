namespace Flex.Mcp;

/// <summary>
/// MCP-trimmed category. Preserves parentCategoryId so an LLM can build its own breadcrumb
/// if it wants the lineage.
/// </summary>
public sealed record McpCategory(
    int Id,
    string Name,
    string? Description,
    int? ParentCategoryId,
    bool IsTemplateBuilderCategory,
    DateTime CreatedAt,
    DateTime? UpdatedAt);

/// <summary>
/// Category property schema. IsInherited / OverridesParent flags on properties pulled from
/// ancestor categories are preserved — those signals matter when the AI is deciding where a
/// new property value should live.
/// </summary>
public sealed record McpCategoryProperty(
    int Id,
    int CategoryId,
    string Name,
    string DataType,
    string? DefaultValue,
    IReadOnlyList<string> Options,
    bool IsRequired,
    int DisplayOrder,
    bool IsInherited,
    bool OverridesParent);

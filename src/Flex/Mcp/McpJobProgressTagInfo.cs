using System.Text.Json.Serialization;

namespace Flex.Mcp;

/// <summary>
/// The minimal per-row tag info attached to job progress responses — just enough to colour the
/// chip and tooltip against. The full grouped catalogue lives on the tag resource so it isn't
/// re-sent on every job read.
/// </summary>
public sealed record McpJobProgressTag(int Id, string Name, string GroupName, string ColorHex);

/// <summary>
/// One row in the tag catalogue: the persisted metadata tag plus its grouping, colour, ordering,
/// availability, and the job-lifecycle transition it registers for auto-apply (when non-null).
/// </summary>
public sealed record McpJobProgressTagDefinition(
    int Id,
    string Name,
    string GroupName,
    string ColorHex,
    int DisplayOrder,
    bool IsActive,
    string? AutoApplyOn);

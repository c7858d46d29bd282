using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels.Api.V1.JobProgressTags;

/// <summary>
/// A progress tag: the name/colour/display order to render, its active flag,
/// <c>AutoApplyOn</c> (null when not set) and <c>UpdatedAt</c>.
/// </summary>
public sealed class JobProgressTagDto
{
    public int Id { get; set; }
    public Guid SyncId { get; set; }
    public string Name { get; set; } = "";
    public string? GroupName { get; set; }
    public string? ColorHex { get; set; }
    public int DisplayOrder { get; set; }
    public bool IsActive { get; set; }
    public string? AutoApplyOn { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// Minimal progress-tag shape for embedding in other DTOs.
/// </summary>
public sealed class JobProgressTagRefDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? GroupName { get; set; }
    public string? ColorHex { get; set; }
}

/// <summary>
/// Neither field is required, so a body with both null passes validation.
/// </summary>
public sealed class SetJobProgressTagRequest
{
    public int? ProgressTagId { get; set; }
    /// <summary>
    /// Names longer than 50 characters fail; null passes this check.
    /// </summary>
    [StringLength(50)]
    public string? ProgressTagName { get; set; }
}

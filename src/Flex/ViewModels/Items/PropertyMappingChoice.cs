/*
 * Holds a request that pairs one item template with one Template Builder and a list of
 * per-property mapping choices, plus the response carrying success, counts and optional error and
 * warning lists.
 */
using System.Collections.Generic;

namespace Flex.ViewModels.Items;

public class PropertyMappingChoice
{
    public int ItemPropertyId { get; set; }
    public int? TBPropertyId { get; set; }
    public int? TBOptionId { get; set; }
    public string? NewOptionValue { get; set; }
    public string? DesignateAs { get; set; }
}

public class AssignToTemplateBuilderRequest
{
    public int ItemTemplateId { get; set; }
    public int TemplateBuilderId { get; set; }
    public bool OverwriteName { get; set; } = false;
    /// <summary>
    /// Starts as an empty list, not null, so it can be enumerated without a null check.
    /// </summary>
    public List<PropertyMappingChoice> Mappings { get; set; } = new List<PropertyMappingChoice>();
}

public class AssignToTemplateBuilderResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int UpdatedInventoryCount { get; set; }
    public int NewOptionsCreated { get; set; }
    /// <summary>
    /// Null unless set, unlike Mappings.
    /// </summary>
    public List<string>? Errors { get; set; }
    public List<string>? Warnings { get; set; }
}

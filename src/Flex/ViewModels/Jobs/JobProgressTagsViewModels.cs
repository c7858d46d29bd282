using System.ComponentModel.DataAnnotations;
using Flex.Models;

namespace Flex.ViewModels.Jobs;

/// <summary>
/// View-model for the JobProgressTags page (manage the tenant's progress tags).
/// Mirrors JobCustomFieldsViewModel: a list plus a nested form (NewTag).
/// </summary>
public class JobProgressTagsIndexViewModel
{
    public List<JobProgressTag> Tags { get; set; } = new();

    /// <summary>Create/edit form posted back to the page (nested-property binding).</summary>
    public JobProgressTagFormViewModel NewTag { get; set; } = new();

    /// <summary>
    /// Existing group names, so the form's Group field can suggest them. The
    /// form echoes the posted list back when validation fails, so this stays
    /// complete across the round trip.
    /// </summary>
    public List<string> GroupNames { get; set; } = new();
}

/// <summary>Form binding for creating/editing a progress tag (reused for inline rows).</summary>
public class JobProgressTagFormViewModel
{
    /// <summary>
    /// A non-nullable int binds to 0 when the post omits Id, so a missing id lands in the create
    /// path.
    /// </summary>
    public int Id { get; set; } // 0 = create

    /// <summary>
    /// Required rejects an empty or whitespace-only name as well as a missing one.
    /// </summary>
    [Required, StringLength(50)]
    [Display(Name = "Name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Seven characters fits a "#rrggbb" value like the default. The format itself isn't checked
    /// here.
    /// </summary>
    [StringLength(7)]
    [Display(Name = "Color")]
    public string ColorHex { get; set; } = "#475569";

    /// <summary>Optional section heading; unlike Unit/Tab it needn't exist yet.</summary>
    [StringLength(50)]
    [Display(Name = "Group")]
    public string GroupName { get; set; }

    /// <summary>
    /// Progress item name (select list of the choices the group defines) the
    /// backend applies this tag on automatically; blank = off.
    /// </summary>
    [Display(Name = "Apply automatically when")]
    public string AutoApplyOn { get; set; }

    /// <summary>
    /// New tags start active.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>So the form, echoed back on a validation failure, keeps its complete list.</summary>
    public List<string> GroupNames { get; set; } = new();
}

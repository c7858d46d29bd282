using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Flex.ViewModels.Jobs;

/// <summary>
/// "Edit Job structure > Job types screen add description when adding new
/// type", and "editing of a type could increase > maximum length".
///
/// Binds the add/edit job-type dialog. Always carries the description: the "add" dialog used to
/// omit it, so a freshly created type could never get one.
/// </summary>
public sealed class JobTypeFormViewModel
{
    public int Id { get; set; }

    /// <summary>
    /// Name carries no Required or length attribute, so this model sets no limit on it, and an
    /// empty or missing field binds as null.
    /// </summary>
    [Display(Name = "Name")]
    public string? Name { get; set; }

    [Display(Name = "Description")]
    public string? Description { get; set; }

    /// <summary>
    /// The type's name as loaded, for the edit dialog. Lets the service recognise a re-save of
    /// an unchanged name on a grandfathered type rather than rejecting it.
    /// </summary>
    public string? OriginalName { get; set; }

    /// <summary>How many Jobs use the type — drives whether an edit must confirm a cascade.</summary>
    public int JobCount { get; set; }

    /// <summary>
    /// Set only by the edit dialog, when record matching flagged the submitted
    /// name as a likely retirement of an inactive type. Not bound from the form — see
    /// <see cref="BindNeverAttribute"/>. Resending it with
    /// <c>ConfirmReactivateInactiveMatch</c> confirms the reactivation; leaving it unsent
    /// re-prompts.
    /// </summary>
    [BindNever]
    public int? InactiveMatchId { get; set; }

    /// <summary>
    /// Only Name and Description reach the request. Id, OriginalName, JobCount and InactiveMatchId
    /// stay on this model for whatever code needs them.
    /// </summary>
    public JobTypeWriteRequest ToRequest() => new()
    {
        Name = Name,
        Description = Description,
    };
}

/*
 * Builds the model for a lead-source dropdown, filling defaults for the field name, id and CSS
 * class. For a signed-in user it loads the user's organization's lead sources and keeps the
 * options to show. LeadSourceSelectModel carries these values to the view.
 */
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace Flex.ViewComponents;

/// <summary>
/// Renders the organization's lead-source dropdown: its active options, plus the
/// currently selected one even when it is no longer active.
/// </summary>
public class LeadSourceSelectViewComponent : ViewComponent
{
    private readonly ILeadSourceService _leadSources;
    private readonly UserManager<ApplicationUser> _users;

    public LeadSourceSelectViewComponent(
        ILeadSourceService leadSources,
        UserManager<ApplicationUser> users)
    {
        _leadSources = leadSources;
        _users = users;
    }
    
    public async Task<IViewComponentResult> InvokeAsync(
        string name,
        string? id = null,
        int? selectedId = null,
        string? cssClass = null)
    {
        // Id falls back to name, so name "LeadSourceId" with no id gives id "LeadSourceId".
        var model = new LeadSourceSelectModel
        {
            Name = name,
            Id = id ?? name,
            SelectedId = selectedId,
            CssClass = cssClass ?? "form-select",
        };

        var user = await _users.GetUserAsync(HttpContext.User);
        if (user != null)
        {
            var catalogue = await _leadSources.ListAsync(user.OrganizationId, true);
            // With selectedId 7, inactive option 7 stays so the current value still shows, while
            // other inactive options drop.
            model.Options = catalogue
                .Where(o => o.IsActive || o.Id == selectedId)
                .ToList();
        }

        return View(model);
    }
}

public sealed class LeadSourceSelectModel
{
    public string Name { get; set; } = "LeadSourceId";
    public string Id { get; set; } = "LeadSourceId";
    public int? SelectedId { get; set; }
    public string CssClass { get; set; } = "form-select";

    /// <summary>
    /// An empty default means the view gets no options, never null, when no user is found.
    /// </summary>
    public IReadOnlyList<ViewModels.Customers.LeadSourceOption> Options { get; set; }
        = Array.Empty<ViewModels.Customers.LeadSourceOption>();
}

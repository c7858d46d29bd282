/*
 * Renders a role-display element as a span with class role-display. Its text is the name the role
 * display service returns for the role-name attribute, and an empty role name removes the element
 * and its content from the page.
 */
using Flex.Services;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace Flex.Services;

/// <summary>
/// Tag helper for displaying role names with friendly formatting
/// Usage: <role-display role-name="OperationsManager"></role-display>
/// </summary>
[HtmlTargetElement("role-display", TagStructure = TagStructure.NormalOrSelfClosing)]
public class RoleDisplayTagHelper : TagHelper
{
    private readonly IRoleDisplayService _roleDisplayService;

    public RoleDisplayTagHelper(IRoleDisplayService roleDisplayService)
    {
        _roleDisplayService = roleDisplayService;
    }

    [HtmlAttributeName("role-name")]
    public string RoleName { get; set; } = string.Empty;

    public override async Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
    {
        if (string.IsNullOrEmpty(RoleName))
        {
            // Nothing is emitted, not even the tag, and the service is not called.
            output.SuppressOutput();
            return;
        }

        var displayName = await _roleDisplayService.GetRoleDisplayNameAsync(RoleName);
        
        output.TagName = "span";
        // Forces an explicit end tag so a self-closing usage still gets its text content.
        output.TagMode = TagMode.StartTagAndEndTag;
        output.Attributes.SetAttribute("class", "role-display");
        output.Content.SetContent(displayName);
        
        await base.ProcessAsync(context, output);
    }
}

using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Flex.Filters;

/// <summary>
/// Short-circuits the request to render a uniform "Coming Soon" placeholder, so any controller
/// endpoint can be shown without the underlying functionality being built yet. Put it on a controller
/// class and opt specific actions out through the <see cref="Except"/> property:
///
///     [ComingSoon("Reports", Except = new[] { nameof(Current) })]   // only Current stays live
///     public class SettingsController : Controller { ... }
///
/// It can also be placed on single actions. The placeholder is the "ComingSoon" view, with the
/// FeatureName passed through ViewData.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public class ComingSoonAttribute : ActionFilterAttribute
{
    /// <summary>
    /// Shown verbatim in the title suffix and the banner; null yields " (coming soon)" as the
    /// title.
    /// </summary>
    public string FeatureName { get; }

    /// <summary>Action names (as they appear in the route — case-insensitive) that bypass this filter.
    /// Used at the controller class level to opt specific endpoints out of the placeholder.</summary>
    public string[] Except { get; set; } = Array.Empty<string>();

    public ComingSoonAttribute(string featureName)
    {
        FeatureName = featureName;
    }

    public override void OnActionExecuting(ActionExecutingContext context)
    {
        // Skip when this action is excluded — the action then runs normally.
        string? actionName = context.ActionDescriptor.RouteValues.TryGetValue("action", out var val) ? val : null;
        // Except is matched against the route's action value, not the method name; actions renamed
        // with [ActionName] must be listed under the route name.
        if (actionName is not null && Except.Contains(actionName, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        // Render the uniform placeholder. ViewData's Title is suffixed with "(coming soon)" so the layout's
        // <title> reads e.g. "Companies (coming soon)"; ViewData["Feature"] feeds the banner text.
        if (context.Controller is Controller controller)
        {
            controller.ViewData["Title"] = FeatureName + " (coming soon)";
            controller.ViewData["Feature"] = FeatureName;

            // Setting Result here short-circuits the pipeline, so the action body never runs while
            // the attribute applies.
            context.Result = new ViewResult
            {
                ViewName = "ComingSoon",
                ViewData = controller.ViewData,
                TempData = controller.TempData,
            };
        }
        else
        {
            // Without an MVC Controller there is no ViewData to fill or view to render, so the
            // request answers 404 instead of running the action.
            context.Result = new NotFoundResult();
        }
    }
}

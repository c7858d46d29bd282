using System;
using System.Linq;
using System.Threading.Tasks;
using Flex.Api;
using Flex.Modules;
using Flex.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace Flex.Filters;

/// <summary>
/// Guards an endpoint (controller or action) behind a module: the request is let through only when the
/// current organization has the module active. Like <see cref="ComingSoonAttribute"/>, specific actions
/// can be opted out through <see cref="Except"/> when the attribute is placed on a controller class.
///
/// A request without an organization is blocked as well.
///
/// When blocked, requests under /api/v1 get a 403 problem response, AJAX and JSON callers get a 403 JSON
/// answer, and browser navigations are redirected to the Modules page.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class RequiresModuleAttribute : Attribute, IAsyncActionFilter
{
    /// <summary>ModuleCatalog key the owning organization must have active.</summary>
    public string ModuleKey { get; }

    /// <summary>Action names (as they appear in the route — case-insensitive) that pass through without
    /// the check. Used at the controller class level to leave specific endpoints reachable while the rest
    /// of the controller is locked behind the module.</summary>
    public string[] Except { get; set; } = Array.Empty<string>();

    public RequiresModuleAttribute(string moduleKey)
    {
        ModuleKey = moduleKey;
    }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // Skip when this action is excluded — the action then runs normally.
        string? actionName = context.ActionDescriptor.RouteValues.TryGetValue("action", out var val) ? val : null;
        // Because AllowMultiple is true, each stacked attribute checks its own Except list; an
        // action exempted by one is still blocked by another.
        if (actionName is not null && Except.Contains(actionName, StringComparer.OrdinalIgnoreCase))
        {
            await next();
            return;
        }

        HttpContext http = context.HttpContext;
        ITenantContext? tenant = http.RequestServices.GetService<ITenantContext>();
        IModuleService modules = http.RequestServices.GetRequiredService<IModuleService>();

        int? organizationId = tenant?.OrganizationId;
        // A missing tenant service or a null OrganizationId leaves organizationId empty, so the
        // request is blocked without asking the module service.
        if (organizationId.HasValue && await modules.IsActiveAsync(organizationId.Value, ModuleKey, http.RequestAborted))
        {
            await next();
            return;
        }

        // An unknown key still blocks; the raw key then stands in for the display name in
        // messages.
        FlexModule? module = ModuleCatalog.FindModule(ModuleKey);
        string moduleName = module?.Name ?? ModuleKey;

        // The /api/v1 surface answers with a problem document, never a redirect.
        if (http.Request.Path.StartsWithSegments("/api/v1"))
        {
            context.Result = ApiProblem.Result(http, StatusCodes.Status403Forbidden, "Forbidden",
                "The " + moduleName + " module is not active for this organization.");
            return;
        }

        // MVC AJAX calls want a JSON answer they can read, not an HTML page to throw away.
        if (WantsJson(http))
        {
            context.Result = new ObjectResult(new
            {
                success = false,
                message = "The " + moduleName + " module is not active for this organization.",
                code = ModuleKey
            })
            {
                StatusCode = StatusCodes.Status403Forbidden
            };
            return;
        }

        // A full navigation: redirect to the Modules page, passing the required module along.
        if (context.Controller is Controller controller)
        {
            // TempData survives the redirect, letting the Modules page know which module was
            // required.
            controller.TempData["ModuleRequired"] = ModuleKey;
        }

        // The module key also travels as a query string value, so the target page gets it even
        // where TempData is not set.
        context.Result = new RedirectToActionResult("Index", "Modules", new { module = ModuleKey });
    }

    /// <summary>True for AJAX calls and clients that prefer JSON over HTML.</summary>
    private static bool WantsJson(HttpContext http)
    {
        if (http.Request.Headers.TryGetValue("X-Requested-With", out var requestedWith)
            && requestedWith == "XMLHttpRequest")
        {
            return true;
        }

        string accept = http.Request.Headers.Accept.ToString();
        // Browsers often list JSON alongside HTML in Accept; requiring text/html to be absent
        // keeps normal navigations on the redirect path.
        return accept.Contains("application/json", StringComparison.OrdinalIgnoreCase)
            && !accept.Contains("text/html", StringComparison.OrdinalIgnoreCase);
    }
}

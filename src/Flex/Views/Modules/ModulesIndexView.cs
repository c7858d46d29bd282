/*
 * Renders the Modules page by writing HTML straight to the output. ExecuteAsync sets the title and
 * resolves the current industry once from ModuleCatalog. It then writes the header, the industry
 * card and one card per entry in Model.Modules. The resolved industry, which may be null, is
 * passed down so module cards can name it in the "Recommended for" badge. Model.CanManage decides
 * whether posted forms (industry picker, turn on/off) or read-only text appear, and each form
 * carries an antiforgery token.
 */
using Flex.Models;
using Flex.Modules;
using Flex.Services;
using Flex.ViewModels;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Razor.Internal;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Flex.Views.Modules;

/// <summary>
/// The Modules page: the organization's industry and every optional module,
/// with its status, pricing and the switch to turn it on or off.
/// </summary>
internal sealed class ModulesIndexView : RazorPage<ModulesIndexViewModel>
{
    /// <summary>
    /// Set by the Razor page activator; builds the Settings link and every form action URL.
    /// </summary>
    [RazorInject]
    public IUrlHelper Url { get; private set; } = default!;

    /// <summary>
    /// Used only to emit the antiforgery token inside each posted form.
    /// </summary>
    [RazorInject]
    public IHtmlHelper<ModulesIndexViewModel> Html { get; private set; } = default!;

    public override Task ExecuteAsync()
    {
        ViewData["Title"] = "Modules";
        // The result is nullable; later code shows "Not set" and skips the description and icon
        // line when it is null.
        FlexIndustry? industry = ModuleCatalog.FindIndustry(Model.CurrentIndustry);

        WriteHeader();
        WriteIndustryCard(industry);

        // Cards appear in the order Model.Modules yields them, all inside one Bootstrap row.
        WriteLiteral("<div class=\"row g-3\">\n");
        foreach (ModuleStatusView status in Model.Modules)
            WriteModuleCard(status, industry);
        WriteLiteral("</div>\n");

        // All output is written synchronously, so an already completed task is returned.
        return Task.CompletedTask;
    }

    private void WriteHeader()
    {
        WriteLiteral("\n<div class=\"d-flex justify-content-between align-items-center mb-3\">\n    <div>\n        <h2 class=\"mb-0\"><i class=\"fas fa-puzzle-piece\"></i> Modules</h2>\n        <div class=\"text-muted\">Optional add-ons for your organization. Turn on what you need; turn off what you don't.</div>\n    </div>\n    ");
        WriteLiteral("<a class=\"btn btn-outline-secondary btn-sm\" href=\"");
        // Write HTML-encodes the generated URL before it lands in the href attribute.
        Write(Url.Action("Index", "Settings"));
        WriteLiteral("\">\n        <i class=\"fas fa-cog\"></i> Settings\n    </a>");
        WriteLiteral("\n</div>\n\n");

        // Exact, case-sensitive comparison; any other provider key shows no banner.
        if (Model.BillingProviderKey == "sandbox")
        {
            WriteLiteral("    <div class=\"alert alert-info py-2\">\n        <i class=\"fas fa-flask\"></i>\n        <strong>Sandbox billing.</strong> Activations are approved instantly and nothing is charged yet. Prices shown are the planned add-on pricing.\n    </div>\n");
        }
    }

    private void WriteIndustryCard(FlexIndustry? industry)
    {
        WriteLiteral("\n<div class=\"card mb-4\">\n    <div class=\"card-header bg-secondary text-white\">\n        <h5 class=\"mb-0\"><i class=\"fas fa-industry\"></i> Your industry</h5>\n    </div>\n    <div class=\"card-body\">\n        <p class=\"text-muted mb-2\">\n            Your industry decides which modules are recommended and turned on by default. Changing it never turns modules off.\n        </p>\n");

        // Managers get a form that posts the new industry; everyone else sees only its name.
        if (Model.CanManage)
        {
            WriteLiteral("            ");
            WriteLiteral("<form class=\"row g-2 align-items-center\" action=\"");
            Write(Url.Action("UpdateIndustry"));
            WriteLiteral("\" method=\"post\">");
            WriteLiteral("\n                <div class=\"col-md-5\">\n                    <select name=\"industry\" class=\"form-select\">\n                        ");
            // The empty-valued option lets a manager submit no industry at all.
            WriteLiteral("<option value=\"\">— Not set —</option>");
            WriteLiteral("\n");
            foreach (FlexIndustry ind in Model.Industries)
            {
                WriteLiteral("                            <option value=\"");
                Write(ind.Key);
                WriteLiteral("\"");
                // Only the option whose key equals Model.CurrentIndustry exactly is preselected;
                // if none match, the browser shows the first option, "— Not set —".
                if (ind.Key == Model.CurrentIndustry)
                    WriteLiteral(" selected=\"selected\"");
                WriteLiteral(">");
                Write(ind.Name);
                WriteLiteral("</option>\n");
            }
            // The checkbox and hidden field share the name applyDefaults. When the box is checked,
            // both "true" and "false" are posted, and ASP.NET Core bool binding takes the first,
            // so the checkbox must come before the hidden field. When it is unchecked, only
            // "false" is sent, so the value is never missing.
            WriteLiteral("                    </select>\n                </div>\n                <div class=\"col-md-4 form-check ms-2\">\n                    <input class=\"form-check-input\" type=\"checkbox\" name=\"applyDefaults\" value=\"true\" id=\"applyDefaults\" checked />\n                    <input type=\"hidden\" name=\"applyDefaults\" value=\"false\" />\n                    <label class=\"form-check-label\" for=\"applyDefaults\">Turn on this industry's default modules</label>\n                </div>\n                <div class=\"col-md-2\">\n                    <button type=\"submit\" class=\"btn btn-primary\">Save</button>\n                </div>\n            ");
            // The token goes inside the form so it is posted along with the industry change.
            Write(Html.AntiForgeryToken());
            WriteLiteral("</form>");
            WriteLiteral("\n");
        }
        else
        {
            WriteLiteral("            <div><strong>");
            // Write skips null, so the fallback text is what appears when no industry was
            // resolved.
            Write(industry?.Name ?? "Not set");
            WriteLiteral("</strong></div>\n");
        }

        // The icon and description are shown to all users, but only when the industry was found.
        if (industry is not null)
        {
            WriteLiteral("            <div class=\"text-muted small mt-2\"><i class=\"fas ");
            Write(industry.Icon);
            WriteLiteral("\"></i> ");
            Write(industry.Description);
            WriteLiteral("</div>\n");
        }

        WriteLiteral("    </div>\n</div>\n\n");
    }

    private void WriteModuleCard(ModuleStatusView status, FlexIndustry? industry)
    {
        FlexModule mod = status.Module;
        // The match ignores case, so a highlight key in any letter case still outlines the card.
        // The id "module-{key}" written below uses the key as stored.
        bool highlighted = string.Equals(Model.HighlightModuleKey, mod.Key, StringComparison.OrdinalIgnoreCase);
        OrganizationModule? activation = status.Activation;

        WriteLiteral("        <div class=\"col-md-6 col-xl-4\">\n            <div class=\"card h-100 ");
        Write(highlighted ? "border-primary shadow" : "");
        WriteLiteral("\" id=\"module-");
        Write(mod.Key);
        WriteLiteral("\">\n                <div class=\"card-body d-flex flex-column\">\n                    <div class=\"d-flex justify-content-between align-items-start mb-2\">\n                        <h5 class=\"card-title mb-0\"><i class=\"fas ");
        Write(mod.Icon);
        WriteLiteral(" text-primary\"></i> ");
        Write(mod.Name);
        WriteLiteral("</h5>\n");

        // Only one badge is shown, chosen in this order. For example, a coming-soon module that is
        // also active still shows "Coming soon". "Off" covers no activation record and any status
        // not listed here.
        if (mod.IsComingSoon)
            WriteLiteral("                            <span class=\"badge bg-primary\"><i class=\"fas fa-clock\"></i> Coming soon</span>\n");
        else if (status.IsActive)
            WriteLiteral("                            <span class=\"badge bg-success\">Active</span>\n");
        else if (activation is not null && activation.Status == ModuleActivationStatus.PendingPayment)
            WriteLiteral("                            <span class=\"badge bg-warning text-dark\">Pending payment</span>\n");
        else if (activation is not null && activation.Status == ModuleActivationStatus.PastDue)
            WriteLiteral("                            <span class=\"badge bg-danger\">Past due</span>\n");
        else
            WriteLiteral("                            <span class=\"badge bg-secondary\">Off</span>\n");

        WriteLiteral("                    </div>\n                    <p class=\"card-text text-muted flex-grow-1\">");
        Write(mod.Description);
        WriteLiteral("</p>\n\n                    <div class=\"mb-2\">\n");

        // Pricing text follows its own precedence: coming soon first, then the Included tier, then
        // Enterprise, and only otherwise the monthly price.
        if (mod.IsComingSoon)
        {
            WriteLiteral("                            <span class=\"fw-semibold\">Pricing to be announced</span>\n");
        }
        else if (mod.PricingTier == ModulePricingTier.Included)
        {
            WriteLiteral("                            <span class=\"fw-semibold\">Included</span> <span class=\"text-muted\">with your subscription</span>\n");
        }
        else if (mod.PricingTier == ModulePricingTier.Enterprise)
        {
            WriteLiteral("                            <span class=\"fw-semibold\">Custom pricing</span> <span class=\"text-muted\">— contact us</span>\n");
        }
        else
        {
            WriteLiteral("                            <span class=\"fw-semibold\">$");
            // The "0" format drops the cents and rounds, so a price of 29.99 shows as $30.
            Write(mod.MonthlyPrice.ToString("0"));
            WriteLiteral("</span> <span class=\"text-muted\">/ month</span>\n");
        }

        // If industry is null, Write emits nothing and the badge reads "Recommended for " with no
        // name.
        if (status.IsRecommended)
        {
            WriteLiteral("                            <span class=\"badge bg-info text-dark ms-2\">Recommended for ");
            Write(industry?.Name);
            WriteLiteral("</span>\n");
        }

        WriteLiteral("                    </div>\n\n");

        // Dates appear only for active modules that have an activation record.
        if (activation is not null && status.IsActive)
        {
            WriteLiteral("                        <div class=\"small text-muted mb-2\">\n                            Active since ");
            // ToLocalTime converts to the server's time zone, not the viewer's, and the month name
            // follows the current culture. A missing activation time shows a dash.
            Write(activation.ActivatedUtc?.ToLocalTime().ToString("MMM d, yyyy") ?? "—");
            WriteLiteral("\n");
            if (activation.NextBillingUtc.HasValue)
            {
                WriteLiteral("· next billing ");
                Write(activation.NextBillingUtc.Value.ToLocalTime().ToString("MMM d, yyyy"));
            }
            WriteLiteral("                        </div>\n");
        }

        WriteLiteral("\n");
        // The action area is written last, after the dates.
        WriteModuleActions(status, mod);
        WriteLiteral("                </div>\n            </div>\n        </div>\n");
    }

    private void WriteModuleActions(ModuleStatusView status, FlexModule mod)
    {
        // Coming-soon modules get a disabled button and, if any, their dependencies. The early
        // return means no forms are shown, even to managers.
        if (mod.IsComingSoon)
        {
            WriteLiteral("                        <button type=\"button\" class=\"btn btn-outline-secondary btn-sm w-100\" disabled>\n                            <i class=\"fas fa-clock\"></i> Coming soon\n                        </button>\n");
            if (mod.DependsOn.Count > 0)
            {
                WriteLiteral("                            <div class=\"small text-muted mt-1\">\n                                Will require ");
                // Each dependency key is shown by its catalog name, falling back to the raw key
                // when FindModule finds nothing.
                Write(string.Join(", ", mod.DependsOn.Select(d => ModuleCatalog.FindModule(d)?.Name ?? d)));
                WriteLiteral("\n                            </div>\n");
            }
            return;
        }

        // Only optional modules can be toggled. The choice rests on IsActive alone, so a
        // pending-payment or past-due module offers "Turn on".
        if (Model.CanManage && mod.IsOptional)
        {
            WriteLiteral("                            ");
            if (status.IsActive)
            {
                WriteLiteral("<form action=\"");
                Write(Url.Action("Deactivate"));
                // If the browser confirm dialog is dismissed, the form does not submit.
                WriteLiteral("\" method=\"post\" onsubmit=\"return confirm('Turn off ");
                Write(mod.Name);
                WriteLiteral("? Its pages will be hidden but no data is deleted.');\">");
                WriteLiteral("\n                                <input type=\"hidden\" name=\"moduleKey\" value=\"");
                Write(mod.Key);
                WriteLiteral("\" />\n                                <button type=\"submit\" class=\"btn btn-outline-danger btn-sm w-100\">\n                                    <i class=\"fas fa-power-off\"></i> Turn off\n                                </button>\n                            ");
            }
            else
            {
                WriteLiteral("<form action=\"");
                Write(Url.Action("Activate"));
                WriteLiteral("\" method=\"post\">");
                WriteLiteral("\n                                <input type=\"hidden\" name=\"moduleKey\" value=\"");
                Write(mod.Key);
                WriteLiteral("\" />\n                                <button type=\"submit\" class=\"btn btn-primary btn-sm w-100\">\n                                    <i class=\"fas fa-plus-circle\"></i> Turn on\n                                </button>\n                            ");
            }
            // This token and closing tag serve whichever of the two forms was opened above.
            Write(Html.AntiForgeryToken());
            WriteLiteral("</form>");
            WriteLiteral("\n");
            return;
        }

        // Non-managers see this hint only for inactive optional modules. Non-optional modules, and
        // active ones seen by non-managers, get no action content.
        if (!Model.CanManage && mod.IsOptional && !status.IsActive)
        {
            WriteLiteral("                        <div class=\"small text-muted\">Ask an organization admin to turn this on.</div>\n");
        }
    }
}

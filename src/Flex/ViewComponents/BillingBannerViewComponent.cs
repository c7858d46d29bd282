using Flex.Extensions;
using Flex.Middleware;
using Flex.Services.Billing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Flex.ViewComponents;

/// <summary>
/// Renders the org-level billing-state banner on every page (wired as a
/// _Layout view-component). Derivation is the single seam in
/// <see cref="OrgBillingRules"/>; presentation (severity/copy) is the
/// single seam in <see cref="BillingBanner"/> — both shared with the
/// enforcement middleware so a page's banner is exactly what the org
/// sees/hits. Unauthenticated/unattributable requests render no banner.
/// </summary>
public class BillingBannerViewComponent : ViewComponent
{
    private readonly IOrgBillingStatusService _billing;
    private readonly IConfiguration _configuration;

    public BillingBannerViewComponent(IOrgBillingStatusService billing, IConfiguration configuration)
    {
        _billing = billing;
        _configuration = configuration;
    }

    public async Task<IViewComponentResult> InvokeAsync()
    {
        // Zero or a negative id means no org could be attributed to the caller, so no banner is
        // rendered.
        var orgId = BillingStatusMiddleware.OrganizationIdOf(HttpContext.User);
        if (orgId <= 0)
            return View((BillingBannerModel?)null);

        var snapshot = await _billing.GetAsync(orgId, HttpContext.RequestAborted);
        // A missing Billing:GraceDays setting falls back to 14 days; the same value feeds the
        // past-due window.
        var graceDays = _configuration.GetValue<int?>("Billing:GraceDays") ?? 14;
        // The current UTC time is passed in rather than read inside the rules, so derivation stays
        // deterministic for a given instant.
        var banner = OrgBillingRules.Banner(
            snapshot.Status, snapshot.TrialEndsUtc, snapshot.PastDueSinceUtc,
            DateTime.UtcNow, graceDays);

        // A null banner means the org's state needs no notice on this page.
        if (banner is null)
            return View((BillingBannerModel?)null);

        // Only callers with ManageOrganizations get the manage variant; everyone else sees the
        // banner without it.
        var canManage = HttpContext.User.HasPermission("ManageOrganizations");
        return View(new BillingBannerModel(banner, canManage));
    }
}

/// <summary>View model for the billing banner; holds only the server-computed render variant.</summary>
public sealed record BillingBannerModel(BillingBanner Banner, bool CanManage);

/*
 * Shows an organization's subscription state and hands users off to a hosted payment page. Index
 * reads the organization row, counts active users and lists the active priced modules, then builds
 * a view model with trial and grace countdowns and, when rates are configured, a monthly estimate.
 * On return from checkout or the portal, Index first pulls sync changes. StartSubscription and
 * ManageBilling both go through RedirectToStripeAsync, which posts to the sync backend with the
 * device's API token and redirects to the URL it returns. Failures are written to TempData under a
 * shared key, and Index reads them back on the next request.
 */
using System.Net.Http.Json;
using Flex.Data;
using Flex.Models;
using Flex.Modules;
using Flex.Services;
using Flex.Services.Billing;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

/// <summary>
/// The subscription status page. Surfaces the billing state written back for the
/// organization and hands off to the hosted checkout and customer portal for payment.
/// </summary>
[Authorize(Policy = "ManageOrganizations")]
public class BillingController : Controller
{
    /// <summary>
    /// RedirectToStripeAsync writes this key and Index reads it, so both must use the same value or
    /// the error banner never appears.
    /// </summary>
    private const string ErrorKey = "BillingError";

    private readonly ApplicationDbContext _context;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IConfiguration _configuration;
    private readonly IDeviceRegistrationService _deviceRegistrationService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<BillingController> _logger;
    /// <summary>
    /// Optional dependency. When it is null, Index skips the post-checkout pull and shows whatever
    /// state is already stored.
    /// </summary>
    private readonly ISyncService? _syncService;

    public BillingController(
        ApplicationDbContext context,
        UserManager<ApplicationUser> userManager,
        IConfiguration configuration,
        IDeviceRegistrationService deviceRegistrationService,
        IHttpClientFactory httpClientFactory,
        ILogger<BillingController> logger,
        ISyncService? syncService = null)
    {
        _context = context;
        _userManager = userManager;
        _configuration = configuration;
        _deviceRegistrationService = deviceRegistrationService;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _syncService = syncService;
    }

    /// <summary>
    /// The backend's JSON reply. The Error code picks the message shown to the user, and Url is the
    /// redirect target.
    /// </summary>
    private sealed class BillingLinkResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public string? Url { get; set; }
    }

    /// <summary>
    /// The read-only notice shows when either this parameter is true or a "readonly" query key is
    /// present.
    /// </summary>
    public async Task<IActionResult> Index(bool readonlyNotice = false)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        // Returning from Stripe Checkout / the customer portal: pull the latest state
        // so the banner flips without waiting for the device's sync timer.
        var checkout = Request.Query["checkout"].ToString();
        // Only the presence of the "portal" key matters; its value is ignored.
        var portalReturn = Request.Query.ContainsKey("portal");
        // The pull only runs on a registered device. A failure is logged and swallowed, so the
        // page still renders, possibly with stale billing state.
        if ((checkout == "success" || portalReturn) && _syncService != null && _deviceRegistrationService.IsDeviceRegistered())
        {
            try { await _syncService.PullChangesAsync(user.OrganizationId, user.Id); }
            catch (Exception ex) { _logger.LogWarning(ex, "Billing: post-checkout pull failed"); }
        }

        var org = await _context.Organizations.AsNoTracking()
            .FirstOrDefaultAsync(o => o.Id == user.OrganizationId);
        if (org == null)
        {
            return NotFound();
        }

        // Active users = non-deactivated users; extra seats = the overage beyond the included seats.
        var activeUsers = await _context.Users.CountAsync(u => u.OrganizationId == org.Id && u.IsActive);

        // Only non-deleted, active modules are loaded. Free modules are filtered out later, after
        // the catalog lookup.
        var moduleLines = await _context.OrganizationModules.AsNoTracking()
            .Where(m => m.OrganizationId == org.Id && !m.IsDeleted && m.Status == ModuleActivationStatus.Active)
            .Select(m => new { m.ModuleKey, m.MonthlyPrice })
            .ToListAsync();

        var now = DateTime.UtcNow;
        // Falls back to 14 days when the setting is absent.
        var graceDays = _configuration.GetValue<int?>("Billing:GraceDays") ?? 14;

        var viewModel = new BillingIndexViewModel
        {
            Status = org.BillingStatus,
            StatusLabel = OrgBillingRules.Label(org.BillingStatus),
            IsReadOnly = OrgBillingRules.IsReadOnly(org.BillingStatus),
            TrialEndsUtc = org.TrialEndsUtc,
            PastDueSinceUtc = org.PastDueSinceUtc,
            GraceDays = graceDays,
            TrialDaysLeft = OrgBillingRules.DaysUntil(org.TrialEndsUtc, now),
            GraceDaysLeft = OrgBillingRules.DaysUntil(org.PastDueSinceUtc?.AddDays(graceDays), now),
            IncludedSeats = org.IncludedSeats,
            ActiveUsers = activeUsers,
            ExtraSeats = OrgBillingRules.ExtraSeats(activeUsers, org.IncludedSeats),
            BaseMonthlyPrice = _configuration.GetValue<decimal?>("Billing:BaseMonthlyPrice"),
            SeatMonthlyPrice = _configuration.GetValue<decimal?>("Billing:SeatMonthlyPrice"),
            BillingProvider = org.BillingProvider,
            BillingEmail = org.BillingEmail,
            CanManage = true,
            ShowReadOnlyNotice = readonlyNotice || Request.Query.ContainsKey("readonly"),
            OnlineBillingAvailable = _deviceRegistrationService.IsDeviceRegistered(),
            HasSubscription = !string.IsNullOrEmpty(org.BillingSubscriptionId),
            CheckoutOutcome = string.IsNullOrEmpty(checkout) ? null : checkout,
            ErrorMessage = TempData[ErrorKey] as string,
            Modules = moduleLines
                .Select(m =>
                {
                    // An unknown module key falls back to displaying the raw key as its name.
                    var module = ModuleCatalog.FindModule(m.ModuleKey);
                    return new BillingModuleLine
                    {
                        Key = m.ModuleKey,
                        Name = module?.Name ?? m.ModuleKey,
                        MonthlyPrice = m.MonthlyPrice,
                    };
                })
                .Where(m => m.MonthlyPrice > 0)
                .OrderBy(m => m.Name)
                .ToList(),
        };

        // Only estimate when we have the rates to hand and the org actually owes something.
        if (viewModel.BaseMonthlyPrice.HasValue
            && viewModel.SeatMonthlyPrice.HasValue
            && !OrgBillingRules.IsExemptFromBilling(org.BillingStatus))
        {
            // For example, a base of 50, a seat price of 10 with 2 extra seats, and modules at 15
            // and 5 give 50 + 20 + 20 = 90. If either rate is missing or the status is exempt,
            // EstimatedMonthly keeps its default.
            viewModel.EstimatedMonthly = viewModel.BaseMonthlyPrice.Value
                + viewModel.SeatMonthlyPrice.Value * viewModel.ExtraSeats
                + viewModel.Modules.Sum(m => m.MonthlyPrice);
        }

        return View(viewModel);
    }

    /// <summary>
    /// Start subscribing: ask the Flex Sync backend for a Stripe Checkout session tied to this
    /// organization and send the operator there.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public Task<IActionResult> StartSubscription() => RedirectToStripeAsync("checkout-link");

    /// <summary>Open Stripe's hosted subscription-management page (update card, cancel).</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public Task<IActionResult> ManageBilling() => RedirectToStripeAsync("portal-link");

    /// <summary>
    /// Shared handoff for the checkout and portal buttons. Both need the device's registration
    /// token and both return a Stripe URL; they differ only in which backend endpoint to ask.
    /// Failures flash a friendly message rather than throwing.
    /// </summary>
    private async Task<IActionResult> RedirectToStripeAsync(string endpoint)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        var org = await _context.Organizations.AsNoTracking()
            .FirstOrDefaultAsync(o => o.Id == user.OrganizationId);
        if (org == null)
        {
            return NotFound();
        }

        // Without a registration token, no network call is made; the user is sent back to Index
        // with an explanation.
        var registration = _deviceRegistrationService.GetRegistrationInfo();
        if (registration == null || string.IsNullOrEmpty(registration.ApiToken))
        {
            TempData[ErrorKey] = "This device isn't connected to Flex Sync, so online billing isn't available from here.";
            return RedirectToAction(nameof(Index));
        }

        // An absolute URL with scheme and host is built so the external page can link back to this
        // site.
        var returnUrl = Url.Action(nameof(Index), "Billing", null, Request.Scheme, Request.Host.Value)!;

        try
        {
            // The named "SyncApi" client is used, and the bearer token is set on this client
            // instance.
            var client = _httpClientFactory.CreateClient("SyncApi");
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", registration.ApiToken);

            // The endpoint value is "checkout-link" or "portal-link", depending on which action
            // called this method.
            var url = $"{SyncEndpoint.BaseUrl}/api/sync/billing/{endpoint}";
            // The organization is identified to the backend by its SyncId, not its local Id.
            using var response = await client.PostAsJsonAsync(
                url, new { accountEmail = user.Email, organizationId = org.SyncId, returnUrl });

            BillingLinkResponse? body = null;
            // A body that cannot be parsed as JSON leaves body null, which falls through to the
            // generic message below.
            try { body = await response.Content.ReadFromJsonAsync<BillingLinkResponse>(); }
            catch { /* non-JSON body; treated as a generic failure below */ }

            // The redirect happens only when both the status code indicates success and a
            // non-empty URL came back.
            if (response.IsSuccessStatusCode && !string.IsNullOrEmpty(body?.Url))
            {
                return Redirect(body!.Url!);
            }

            _logger.LogWarning("Billing {Endpoint} for org {OrgId} returned {Status}: {Error}",
                endpoint, org.Id, (int)response.StatusCode, body?.Error);
            // The known backend error codes map to specific messages. A null or unrecognized code
            // gets the generic message.
            TempData[ErrorKey] = body?.Error switch
            {
                "billing_not_configured" => "Online payments aren't switched on yet — contact Flex Support to start your subscription.",
                "no_subscription" => "There's no subscription to manage yet — start one first.",
                "comped" => "Your plan is complimentary; there's nothing to pay.",
                _ => "Couldn't reach the billing service. Please try again in a moment or contact Flex Support.",
            };
        }
        catch (Exception ex)
        {
            // Network errors and other exceptions from the call produce the same generic message
            // as an unrecognized error code.
            _logger.LogWarning(ex, "Billing {Endpoint} for org {OrgId} failed", endpoint, org.Id);
            TempData[ErrorKey] = "Couldn't reach the billing service. Please try again in a moment or contact Flex Support.";
        }

        // Every failure path ends here, and Index shows the stored message.
        return RedirectToAction(nameof(Index));
    }
}

/*
 * Relays assistant chat questions and "are you sure?" confirmations to AssistantChatService and
 * returns its replies as JSON. It also manages the organization's assistant balance and
 * auto-top-up through an optional IAssistantBalanceClient, which is looked up on each request. The
 * top-up actions share one flow: resolve the gateway and the signed-in member, look up the
 * organization's SyncId with OrgSyncIdAsync, call the gateway, then store a one-time message in
 * TempData["AssistantMessage"]. They then redirect to Settings, which is where that message is
 * shown. When the gateway or member is missing, those actions redirect without a message, and
 * Settings renders an unavailable view.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Extensions;
using Flex.Filters;
using Flex.Models;
using Flex.Services.Assistant;
using Flex.ViewModels.Assistant;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Flex.Controllers
{
    /// <summary>
    /// The optional "Flex AI assistant" module. It is available only on the hosted service.
    /// POST endpoints return JSON the page's script renders.
    /// </summary>
    [Authorize]
    [RequiresModule("ai-assistant")]
    public class AssistantController : Controller
    {
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly ApplicationDbContext _context;
        /// <summary>
        /// The chat service decides whether the assistant is available here and handles all
        /// questions and confirmations. The controller only adds the member and a permission check.
        /// </summary>
        private readonly AssistantChatService _chat;

        public AssistantController(
            UserManager<ApplicationUser> userManager,
            ApplicationDbContext context,
            AssistantChatService chat)
        {
            _userManager = userManager;
            _context = context;
            _chat = chat;
        }

        /// <summary>The assistant page; tells the view whether the assistant is available here.</summary>
        public IActionResult Index()
        {
            ViewBag.Available = _chat.IsAvailable;
            return View();
        }

        /// <summary>
        /// Relays one staff message to the assistant and returns its reply. The signed-in
        /// member's identity and permission check are passed along.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Ask([FromForm] string? question, [FromForm] string? conversationId, CancellationToken ct)
        {
            // Availability is checked before any user lookup, so nothing else runs when the
            // assistant is off. The failure still goes out as an AssistantChatReply, so the page
            // script handles it the same way as any other reply.
            if (!_chat.IsAvailable)
            {
                return Json(AssistantChatReply.Fail(
                    "The AI assistant runs on the hosted service and isn't available on this device."));
            }

            var user = await _userManager.GetUserAsync(User);
            // GetUserAsync gives null when the cookie principal no longer matches a stored user.
            // The action answers in JSON instead of redirecting, because the caller is script, not
            // a page navigation.
            if (user == null)
            {
                return Json(AssistantChatReply.Fail("Your session has expired. Please sign in again."));
            }

            // User.HasPermission is passed as a delegate, so the service can check permissions
            // against the current principal when it needs to. The question and conversationId are
            // passed as posted, and either may be null.
            var reply = await _chat.AskAsync(user, User.HasPermission, question, conversationId, ct);
            return Json(reply);
        }

        /// <summary>
        /// Confirms or declines a pending action — the member's "are you sure?" click.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Confirm([FromForm] string? pendingId, [FromForm] bool approve, CancellationToken ct)
        {
            if (!_chat.IsAvailable)
            {
                return Json(AssistantChatReply.Fail(
                    "The AI assistant runs on the hosted service and isn't available on this device."));
            }

            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Json(AssistantChatReply.Fail("Your session has expired. Please sign in again."));
            }

            // If approve is missing from the form, model binding gives false, so a bare post
            // counts as a decline. A null pendingId is passed through for the service to handle.
            var reply = await _chat.ConfirmAsync(user, User.HasPermission, pendingId, approve, ct);
            return Json(reply);
        }

        // -----------------------------------------------------------------
        // Auto-top-up settings
        // -----------------------------------------------------------------

        /// <summary>Minimum a member can enter as a top-up amount.</summary>
        private const decimal MinimumTopUpUsd = 10m;

        /// <summary>
        /// The organization's top-up settings, balance and the end date of a module that is
        /// running out its paid period. Requires the ManageOrganizations policy.
        /// </summary>
        [Authorize(Policy = "ManageOrganizations")]
        public async Task<IActionResult> Settings(CancellationToken ct)
        {
            // The gateway is resolved here rather than injected through the constructor, so this
            // action still works when no client is registered; it renders Available = false. The
            // other top-up actions use the same lookup.
            var gateway = HttpContext.RequestServices.GetService<IAssistantBalanceClient>();
            var user = await _userManager.GetUserAsync(User);
            if (gateway == null || user == null)
            {
                return View(new AssistantSettingsViewModel { Available = false });
            }

            var syncId = await OrgSyncIdAsync(user, ct);
            // A member with no email on record is sent as an empty string rather than null.
            var balance = await gateway.GetBalanceAsync(syncId, user.Email ?? string.Empty, ct);
            var now = DateTime.UtcNow;
            // This finds a row that is still active and not deleted but has a deactivation time in
            // the future, meaning the module is switched off but its paid period has not run out.
            // If no row matches, the result is the type's default, and the view receives that
            // value.
            var endsUtc = await _context.OrganizationModules.AsNoTracking()
                .Where(m => m.OrganizationId == user.OrganizationId
                    && m.ModuleKey == "ai-assistant"
                    && !m.IsDeleted
                    && m.Status == ModuleActivationStatus.Active
                    && m.DeactivatedUtc > now)
                .Select(m => m.DeactivatedUtc)
                .FirstOrDefaultAsync(ct);

            // The balance is passed to the view even when it is not Ok, but Available is true only
            // for a non-null result whose Ok is set.
            return View(new AssistantSettingsViewModel
            {
                Available = balance != null && balance.Ok,
                Balance = balance,
                EndsUtc = endsUtc,
            });
        }

        /// <summary>Saves the auto-top-up settings the organization sets by hand.</summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageOrganizations")]
        public async Task<IActionResult> SaveSettings(
            [FromForm] bool autoTopUpEnabled,
            [FromForm] bool requireApproval,
            [FromForm] decimal topUpAmountUsd,
            [FromForm] decimal autoTopUpMonthlyCapUsd,
            CancellationToken ct)
        {
            var gateway = HttpContext.RequestServices.GetService<IAssistantBalanceClient>();
            var user = await _userManager.GetUserAsync(User);
            if (gateway == null || user == null)
            {
                return RedirectToAction(nameof(Settings));
            }

            // Keep the amount at or above the minimum and the cap non-negative.
            if (topUpAmountUsd < MinimumTopUpUsd)
            {
                // For example, an entered amount of 5 is saved as 10, and 25 is saved unchanged.
                topUpAmountUsd = MinimumTopUpUsd;
            }
            // For example, a cap of -3 is saved as 0. The cap has no upper bound here.
            if (autoTopUpMonthlyCapUsd < 0m)
            {
                autoTopUpMonthlyCapUsd = 0m;
            }

            var syncId = await OrgSyncIdAsync(user, ct);
            var result = await gateway.UpdateSettingsAsync(
                syncId, user.Email ?? string.Empty,
                autoTopUpEnabled, requireApproval, topUpAmountUsd, autoTopUpMonthlyCapUsd, ct);

            // TempData keeps the message across the redirect, and Settings reads it once.
            TempData["AssistantMessage"] = result != null && result.Ok
                ? "Top-up settings saved."
                : "Couldn't save the settings right now. Please try again.";
            return RedirectToAction(nameof(Settings));
        }

        /// <summary>Approves the pending top-up request and reports the outcome.</summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageOrganizations")]
        public async Task<IActionResult> ApproveTopUp(CancellationToken ct)
        {
            var gateway = HttpContext.RequestServices.GetService<IAssistantBalanceClient>();
            var user = await _userManager.GetUserAsync(User);
            if (gateway == null || user == null)
            {
                return RedirectToAction(nameof(Settings));
            }

            var syncId = await OrgSyncIdAsync(user, ct);
            var result = await gateway.ApproveTopUpAsync(syncId, user.Email ?? string.Empty, ct);
            // The arms are tried in order, so a result with Charged set is reported as charged
            // even if it also carries an Error. A null result matches none of the property
            // patterns and falls through to the generic message, as does any unlisted error code.
            TempData["AssistantMessage"] = result switch
            {
                { Charged: true } => "Top-up approved and charged.",
                { Error: "charge_failed" } => "The card couldn't be charged. Try a manual top-up.",
                { Error: "auto_topup_cap" } => "That would exceed this month's auto-top-up cap.",
                { Error: "auto_topup_limit" } => "This month's automatic top-up limit has been reached.",
                { Error: "no_customer" } => "No saved payment method — start a subscription or buy a top-up manually.",
                { Error: "module_ending" } => "The AI assistant has been turned off and is running out the period already paid for, so top-ups aren't available.",
                _ => "Couldn't approve the top-up right now. Please try again.",
            };
            return RedirectToAction(nameof(Settings));
        }

        /// <summary>Dismisses the pending top-up request — nothing is charged.</summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageOrganizations")]
        public async Task<IActionResult> DismissTopUp(CancellationToken ct)
        {
            var gateway = HttpContext.RequestServices.GetService<IAssistantBalanceClient>();
            var user = await _userManager.GetUserAsync(User);
            if (gateway == null || user == null)
            {
                return RedirectToAction(nameof(Settings));
            }

            var syncId = await OrgSyncIdAsync(user, ct);
            var result = await gateway.DismissTopUpAsync(syncId, user.Email ?? string.Empty, ct);
            TempData["AssistantMessage"] = result != null && result.Ok
                ? "Top-up request dismissed."
                : "Couldn't dismiss the request right now. Please try again.";
            return RedirectToAction(nameof(Settings));
        }

        /// <summary>
        /// Starts a one-off top-up checkout for the given amount and redirects there; on failure
        /// reports why and returns to the settings page.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageOrganizations")]
        public async Task<IActionResult> BuyTopUp([FromForm] decimal? amountUsd, CancellationToken ct)
        {
            var gateway = HttpContext.RequestServices.GetService<IAssistantBalanceClient>();
            var user = await _userManager.GetUserAsync(User);
            if (gateway == null || user == null)
            {
                return RedirectToAction(nameof(Settings));
            }

            var syncId = await OrgSyncIdAsync(user, ct);
            // The return URL is absolute, built from this request's scheme and host, so the
            // external checkout page can send the member back to Settings. The null-forgiving
            // operator assumes the route always resolves.
            var returnUrl = Url.Action(nameof(Settings), "Assistant", null, Request.Scheme, Request.Host.Value)!;
            // amountUsd is passed as entered, possibly null, and is not clamped the way
            // SaveSettings clamps its amount. The gateway's invalid_amount error covers that case.
            var result = await gateway.BuyTopUpAsync(syncId, user.Email ?? string.Empty, amountUsd, returnUrl, ct);
            // The action leaves for checkout only when the result is Ok and carries a URL. An Ok
            // result with an empty URL falls through to the message below.
            if (result != null && result.Ok && !string.IsNullOrEmpty(result.Url))
            {
                return Redirect(result.Url!);
            }

            // When result is null, result?.Error is null and the generic message is used. In the
            // invalid_amount message, MinimumTopUpUsd is formatted with "0", so 10m prints as
            // "$10".
            TempData["AssistantMessage"] = result?.Error switch
            {
                "billing_not_configured" => "Online payments aren't switched on yet — contact Flex Support.",
                "invalid_amount" => $"The top-up must be at least ${MinimumTopUpUsd:0}.",
                "fixed_limit" => "This organization has a fixed monthly AI assistant limit, so top-ups aren't available.",
                "module_ending" => "The AI assistant has been turned off and is running out the period already paid for, so top-ups aren't available. Turn it back on under Modules to top up.",
                _ => "Couldn't start the top-up right now. Please try again.",
            };
            return RedirectToAction(nameof(Settings));
        }

        /// <summary>
        /// This reads only the SyncId column of the member's own organization, which is the key
        /// every gateway call uses. If no organization row matches, FirstOrDefaultAsync returns
        /// default(Guid), and callers pass that on without checking it.
        /// </summary>
        private async Task<Guid> OrgSyncIdAsync(ApplicationUser user, CancellationToken ct)
            => await _context.Organizations
                .Where(o => o.Id == user.OrganizationId)
                .Select(o => o.SyncId)
                .FirstOrDefaultAsync(ct);
    }
}

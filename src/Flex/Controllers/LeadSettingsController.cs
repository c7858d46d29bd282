using System.Net.Http;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Flex.Filters;
using Flex.Models;
using Flex.Services;

namespace Flex.Controllers;

/// <summary>
/// Google Local Services Ads lead connection for this organization.
///
/// This app holds none of it. It asks the Flex Sync server (through
/// OrgAdminApiClient) for Google's consent link, for the account list,
/// to save the selection, to refresh the list and to disconnect.
/// </summary>
[Authorize(Policy = "ManageOrganizations")]
[RequiresModule("google-lsa-leads")]
public class LeadSettingsController : Controller
{
    /// <summary>
    /// Web defaults match JSON property names without regard to case, so sync's camelCase "url" or
    /// "customerId" fills Url and CustomerId.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IOrgAdminApiClient _server;
    private readonly ILogger<LeadSettingsController> _logger;

    public LeadSettingsController(
        UserManager<ApplicationUser> userManager,
        IOrgAdminApiClient server,
        ILogger<LeadSettingsController> logger)
    {
        _userManager = userManager;
        _server = server;
        _logger = logger;
    }

    /// <summary>
    /// The Google connection, the accounts of this organization and the
    /// module's poll state. The pending/cancelled/error flags arrive back
    /// from the Google consent screen; a pending grant is confirmed with sync.
    /// </summary>
    public async Task<IActionResult> Index(string? lsa = null, string? grant = null)
    {
        // Any lsa value redirects to a bare Index, which drops the query string. A reload then
        // can't send the same grant to "confirm" again. Unknown values, and "pending" without a
        // grant, redirect with no message.
        if (lsa is not null)
        {
            switch (lsa)
            {
                case "pending" when !string.IsNullOrWhiteSpace(grant):
                    var confirmed = await CallAsync<object>(
                        "confirm", new { grant });
                    if (confirmed.Error is null)
                        TempData["Success"] = "Google is connected. Check the accounts below: leads from the ticked ones appear in the inbox within a few minutes.";
                    else
                        TempData["Error"] = confirmed.Error;
                    break;

                case "cancelled":
                    TempData["Error"] = "Google sign-in was cancelled; nothing changed.";
                    break;

                case "error":
                    TempData["Error"] = "Google sign-in didn't complete. Try Connect again, signing in with a Google account that can see your Local Services Ads account.";
                    break;
            }

            return RedirectToAction(nameof(Index));
        }

        // If the status call fails, the page still renders from an empty LsaStatus, and the
        // failure appears through ServiceError.
        var status = await CallAsync<LsaStatus>("status", new { });
        ViewData["ServiceError"] = status.Error;
        return View(status.Body ?? new LsaStatus());
    }

    /// <summary>
    /// Starts the Google sign-in. Sync answers with Google's consent URL,
    /// which returns to this page when done.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Connect()
    {
        // An absolute URL built from this request, so the Google consent round trip comes back to
        // the scheme and host the admin is using. Sync may refuse it with "invalid_return_url".
        var returnUrl = Url.Action(nameof(Index), "LeadSettings", null, Request.Scheme, Request.Host.Value);
        var result = await CallAsync<LinkResponse>(
            "connect-link", new { returnUrl });
        // Redirect rather than LocalRedirect, because the consent URL is on another host. A
        // missing or empty Url counts as failure even when the call succeeded.
        if (!string.IsNullOrEmpty(result.Body?.Url))
            return Redirect(result.Body.Url);

        TempData["Error"] = result.Error ?? "Couldn't start the Google sign-in.";
        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Saves the accounts to read, submitted as the <c>customerIds</c> list from the
    /// checkbox table (one per ticked account; nothing ticked pauses Google leads).
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveAccounts(List<string>? customerIds)
    {
        // When nothing is ticked, no customerIds field is posted and the binder gives null.
        // Sending an empty list tells sync to select no accounts, which pauses Google leads.
        var result = await CallAsync<object>(
            "accounts", new { customerIds = customerIds ?? new List<string>() });
        if (result.Error is null)
            TempData["Success"] = (customerIds?.Count ?? 0) == 0
                ? "No accounts selected: Google leads are paused."
                : "Accounts saved.";
        else
            TempData["Error"] = result.Error;
        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Asks sync to list the accounts again without disconnecting.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> RefreshAccounts()
    {
        var result = await CallAsync<object>("refresh-accounts", new { });
        if (result.Error is null)
            TempData["Success"] = "Account list refreshed from Google.";
        else
            TempData["Error"] = result.Error;
        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Disconnects Google for the organization; leads already in the
    /// inbox stay there.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Disconnect()
    {
        var result = await CallAsync<object>("disconnect", new { });
        if (result.Error is null)
            TempData["Success"] = "Google disconnected. Leads already in Flex stay.";
        else
            TempData["Error"] = result.Error;
        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Error is null exactly when sync answered OK and, for a typed T, the JSON parsed. Body can
    /// still be null on success if sync sent no body or "null", so callers fall back on a default.
    /// </summary>
    private async Task<(T? Body, string? Error)> CallAsync<T>(string endpoint, object body)
        where T : class
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
            return (null, "Your account isn't linked to an organization.");

        var response = await _server.SendAsync(
            HttpMethod.Post, "org/lsa/" + endpoint, user.Email!, body);
        if (response.Ok)
        {
            // Callers passing object only need success or failure. The answer is not parsed, and a
            // non-null placeholder is returned.
            if (typeof(T) == typeof(object)) return (new object() as T, null);
            try { return (JsonSerializer.Deserialize<T>(response.Json ?? "null", JsonOptions), null); }
            catch (JsonException) { return (null, "The Flex sync service sent an unexpected answer. Please try again."); }
        }

        // The raw status, code and server error are logged before they are turned into a friendly
        // message the user sees.
        _logger.LogWarning("LSA {Endpoint} for org {OrgId} returned {Status} {Code}: {Error}",
            endpoint, user.OrganizationId, response.StatusCode, response.ErrorCode, response.ServerError);

        // A session problem reported by the shared helper takes precedence over every message
        // below.
        var sessionMessage = UserAdministrationService.UserSessionMessage(response);
        if (sessionMessage is not null)
            return (null, sessionMessage);

        // Transport state is checked first. Only an answer that actually came back from sync is
        // matched on its error code, and unknown codes fall back to the generic "couldn't reach"
        // text.
        var message = response.Status switch
        {
            OrgAdminApiStatus.NotConnected => "This device isn't connected to Flex Sync, so Google can't be connected from here.",
            OrgAdminApiStatus.Unreachable => "Couldn't reach the Flex sync service. Please try again in a moment.",
            _ => response.ServerError switch
            {
                "lsa_not_configured" => "Google LSA isn't switched on for this Flex server yet. Contact Flex Support.",
                "module_inactive" => "Turn on the Google LSA Leads module first.",
                "not_connected" => "Google isn't connected.",
                "grant_invalid" => "That Google sign-in can't be used (it expired, was already used, or was started by someone else). Press Connect Google again.",
                "unknown_account" => "That account isn't visible to the connected Google user. Refresh the list and try again.",
                "google_access_revoked" => "Google no longer allows Flex to read this account. Connect again.",
                "google_quota" => "Google's limit for Flex was reached. Try again later.",
                "invalid_return_url" => "This Flex address can't receive the Google sign-in. Use the Flex web app or a desktop install.",
                { } otherError when otherError.Contains(
                    "OrganizationAdmin", StringComparison.OrdinalIgnoreCase) =>
                    "Connecting Google needs an Organization Admin.",
                _ => "Couldn't reach the Flex sync service. Please try again in a moment."
            }
        };
        return (null, message);
    }

    private sealed class LinkResponse
    {
        public string? Url { get; set; }
    }

    /// <summary>What sync reports about its LSA connection and module.</summary>
    public sealed class LsaStatus
    {
        public bool Configured { get; set; }
        public bool Connected { get; set; }
        public string? ConnectedBy { get; set; }
        public DateTime? ConnectedAt { get; set; }

        /// <summary>When sync last polled the LSA leads.</summary>
        public DateTime? LastPolledUtc { get; set; }
        public string? LastError { get; set; }

        /// Why LSA polling is disabled; null when it isn't.
        public string? DisabledReason { get; set; }

        /// <summary>When the cached account listing was fetched from Google, null before the first.</summary>
        public DateTime? AvailableRefreshedAt { get; set; }

        /// <summary>
        /// How often sync polls the LSA inbox, in seconds.
        /// </summary>
        public int PollIntervalSeconds { get; set; }

        /// The accounts selected for reading.
        public List<Account> SelectedAccounts { get; set; } = new();

        /// <summary>Every account the connected Google user can read.</summary>
        public List<Account> AvailableAccounts { get; set; } = new();
    }

    public sealed class Account
    {
        /// <summary>
        /// DisplayId splits any ten-character id, e.g. "1234567890" becomes "123-456-7890". Ids of
        /// other lengths, including the empty default, are shown as they are.
        /// </summary>
        public string CustomerId { get; set; } = "";
        public string Name { get; set; } = "";
        public string? LoginCustomerId { get; set; }
        public string? TimeZone { get; set; }

        /// <summary>Whether the account has Local Services.</summary>
        public bool HasLocalServices { get; set; }

        /// Ten-digit ids are shown as 123-456-7890.
        public string DisplayId => CustomerId.Length == 10
            ? $"{CustomerId[..3]}-{CustomerId[3..6]}-{CustomerId[6..]}"
            : CustomerId;
    }
}

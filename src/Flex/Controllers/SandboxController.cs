using System;
using System.Linq;
using System.Threading.Tasks;
using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Flex.Controllers
{
    /// <summary>
    /// Demo controls for the sandbox host (the <c>Hosting:Sandbox</c> setting / the
    /// <c>Hosting__Sandbox=1</c> container variable): pulling an organization from
    /// production and impersonation. A SystemAdmin signs in once and can act as any
    /// non-admin user, then switch back in one click. Who was impersonated and when
    /// is written to the logs.
    /// </summary>
    /// <remarks>
    /// The acting admin is remembered in the session so the exit switch needs no password.
    /// Disabled flag → every action 404s, so the same code is inert everywhere but the sandbox.
    /// </remarks>
    [Authorize]
    public class SandboxController : Controller
    {
        public const string ImpersonatorSessionKey = "SandboxImpersonator";
        public const string ImpersonatedUserSessionKey = "SandboxImpersonated";

        private readonly UserManager<ApplicationUser> _userManager;
        private readonly SignInManager<ApplicationUser> _signInManager;
        private readonly IConfiguration _configuration;
        private readonly Flex.Services.ISandboxOrgSyncService _sandboxSync;
        private readonly ILogger<SandboxController> _logger;

        public SandboxController(
            UserManager<ApplicationUser> userManager,
            SignInManager<ApplicationUser> signInManager,
            IConfiguration configuration,
            Flex.Services.ISandboxOrgSyncService sandboxSync,
            ILogger<SandboxController> logger)
        {
            _userManager = userManager;
            _signInManager = signInManager;
            _configuration = configuration;
            _sandboxSync = sandboxSync;
            _logger = logger;
        }

        /// <summary>
        /// A missing Hosting:Sandbox key reads as false, so every action 404s unless the host opts
        /// in.
        /// </summary>
        private bool Enabled => _configuration.GetValue<bool>("Hosting:Sandbox");

        // Pull an organization from production (sandbox hosts only)

        /// <summary>
        /// SystemAdmin's console button: copies one organization off production
        /// (via <see cref="Flex.Services.ISandboxOrgSyncService"/>), so any customer's
        /// data can be staged for a demo with one click.
        /// SystemAdmin-gated here — this copies real customer rows and must never be
        /// a one-URL export.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "SystemAdmin")]
        public async Task<IActionResult> SyncOrg(int organizationId)
        {
            // This is checked before anything else, so a non-sandbox host answers 404 without
            // revealing whether a sync source is configured.
            if (!Enabled) return NotFound();

            if (!_sandboxSync.IsConfigured)
            {
                TempData["ErrorMessage"] = "Sandbox:SourceConnection is not configured on this host.";
                return RedirectToAction("Index", "SystemAdmin");
            }

            // An absent or unparsable organizationId binds to 0 and is rejected here, before
            // production is contacted.
            if (organizationId <= 0)
            {
                TempData["ErrorMessage"] = "Enter a production organization ID.";
                return RedirectToAction("Index", "SystemAdmin");
            }

            try
            {
                // RequestAborted cancels the copy if the browser disconnects. The resulting
                // cancellation exception lands in the catch below like any other failure.
                var result = await _sandboxSync.SyncOrgAsync(
                    organizationId, false, false, HttpContext.RequestAborted);

                _logger.LogInformation(
                    "SANDBOX: pulled organization {OrgId} from production — {Copied} rows across {Tables} tables ({Deleted} replaced, after-reset hook {Hook}) in {Secs:F1}s by {User}",
                    organizationId, result.Copied, result.Tables, result.Deleted,
                    result.AfterResetHookRan ? "ran" : "absent",
                    result.Elapsed.TotalSeconds, User.Identity?.Name);

                // TempData carries the flash message across the redirect to the SystemAdmin
                // console.
                TempData["SuccessMessage"] = SuccessMessage(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SANDBOX: pull of organization {OrgId} failed", organizationId);
                TempData["ErrorMessage"] = "Pull failed: " + ex.Message;
            }

            return RedirectToAction("Index", "SystemAdmin");
        }

        /// <summary>The flash message after a completed pull — pure, so the humanized copy is unit-testable.</summary>
        [NonAction]
        public static string SuccessMessage(Flex.Services.SandboxOrgSyncResult r) =>
            $"{r.OrganizationName}: pulled {r.Copied:N0} rows across {r.Tables} tables from production " +
            $"({r.Deleted:N0} sandbox rows replaced, {r.Elapsed.TotalSeconds:F1}s; scrub hook: " +
            (r.AfterResetHookRan ? "ran" : "absent — run sandbox_scrub_demo.sql by hand if this org is published") + ").";

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "SystemAdmin")]
        public async Task<IActionResult> ActAs(string userId)
        {
            if (!Enabled) return NotFound();

            var admin = await _userManager.GetUserAsync(User);
            // IgnoreQueryFilters lets the target be any user row, including one a global query
            // filter on users would hide. An empty userId skips the query entirely.
            var target = string.IsNullOrEmpty(userId)
                ? null
                : await _userManager.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Id == userId);

            // A missing admin and a missing target get the same message.
            if (admin == null || target == null)
            {
                TempData["ErrorMessage"] = "User not found.";
                return RedirectToAction("Index", "SystemAdmin");
            }

            // no switching admins into admins — the acting session is a regular identity
            if (await _userManager.IsInRoleAsync(target, "SystemAdmin"))
            {
                TempData["ErrorMessage"] = "Pick a non-SystemAdmin user to act as.";
                return RedirectToAction("Index", "SystemAdmin");
            }

            // The pair is written before the identity swap. The session cookie is separate from
            // the authentication cookie, so these values survive SignOutAsync/SignInAsync. The
            // next request then finds the signed-in id equal to the recorded target.
            HttpContext.Session.SetString(ImpersonatorSessionKey, admin.Id);
            HttpContext.Session.SetString(ImpersonatedUserSessionKey, target.Id);
            await _signInManager.SignOutAsync();
            // With a non-persistent cookie, the impersonated sign-in ends with the browser
            // session.
            await _signInManager.SignInAsync(target, isPersistent: false);
            _logger.LogInformation("SANDBOX: {Admin} is now acting as {Target}", admin.Email, target.Email);

            return RedirectToAction("Index", "Home");
        }

        /// <summary>
        /// There is no role requirement here, because the signed-in identity is the impersonated
        /// non-admin. Restoring rests on the session pair and the SystemAdmin re-check below.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> StopActingAs()
        {
            if (!Enabled) return NotFound();

            // This is null unless the signed-in identity is the recorded target. A mismatched pair
            // is scrubbed on the way.
            var adminId = ActiveImpersonatorId(HttpContext);
            var admin = string.IsNullOrEmpty(adminId)
                ? null
                : await _userManager.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Id == adminId);
            // The pair is cleared before the role check, so it is spent even when restoring is
            // refused. A repeated click cannot retry it.
            ClearImpersonation(HttpContext);

            // Only a live impersonation session ever restores; a stale pair
            // must never sign anyone in on its own.
            if (admin == null || !await _userManager.IsInRoleAsync(admin, "SystemAdmin"))
                return RedirectToAction("Index", "Home");

            // The impersonated identity is signed out first, so only the admin's authentication
            // cookie remains.
            await _signInManager.SignOutAsync();
            await _signInManager.SignInAsync(admin, isPersistent: false);
            return RedirectToAction("Index", "SystemAdmin");
        }

        /// <summary>
        /// The impersonator's id while a sandbox impersonation session is active, else null.
        /// Self-healing: the pair is stored (impersonator, target) and honoured only while
        /// the signed-in identity IS the target — otherwise the stale pair is cleared.
        /// </summary>
        public static string ActiveImpersonatorId(HttpContext context)
        {
            // The feature lookup returns null when no session middleware is present, whereas
            // HttpContext.Session would throw.
            var session = context.Features.Get<ISessionFeature>()?.Session;
            if (session == null) return null;
            try
            {
                var impersonator = session.GetString(ImpersonatorSessionKey);
                if (string.IsNullOrEmpty(impersonator)) return null;
                var impersonated = session.GetString(ImpersonatedUserSessionKey);
                // ASP.NET Core Identity puts the user id in NameIdentifier by default, the same
                // value stored as the target. This is null for an anonymous request.
                var currentId = context.User?.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
                // An exact ordinal match is required. A null or empty id on either side counts as
                // a mismatch.
                if (!ImpersonationMatches(impersonated, currentId))
                {
                    // stale pair: scrub it so it can never re-trigger
                    ClearImpersonation(context);
                    return null;
                }
                return impersonator;
            }
            catch (InvalidOperationException)
            {
                return null; // no session configured
            }
        }

        /// <summary>
        /// The self-healing pair test, pure so it's unit-testable: an impersonation
        /// session is active only while the signed-in identity IS the recorded target.
        /// Case-sensitive ordinal comparison.
        /// </summary>
        public static bool ImpersonationMatches(string impersonatedUserId, string currentUserId)
            => !string.IsNullOrEmpty(impersonatedUserId) &&
               !string.IsNullOrEmpty(currentUserId) &&
               string.Equals(impersonatedUserId, currentUserId, StringComparison.Ordinal);

        /// <summary>Scrub the impersonation pair (self-heal and normal-exit cleanup share this).</summary>
        public static void ClearImpersonation(HttpContext context)
        {
            var session = context.Features.Get<ISessionFeature>()?.Session;
            if (session == null) return;
            try
            {
                // Both keys are removed unconditionally; removing a key that is absent has no
                // effect.
                session.Remove(ImpersonatorSessionKey);
                session.Remove(ImpersonatedUserSessionKey);
            }
            catch (InvalidOperationException)
            {
                // no session configured
            }
        }
    }
}

/*
 * Drives an organization's module marketplace page and the posts that change it. Each action
 * resolves the signed-in user, challenges when none is found, and works on that user's
 * OrganizationId. Activation, deactivation and industry defaults are delegated to IModuleService,
 * while the industry itself is written directly to OrganizationSettings. Module and industry keys
 * are checked against ModuleCatalog, whose display names feed the TempData messages. Every post
 * ends in a redirect back to Index, which shows the message and, where a key is given, highlights
 * the affected module.
 */
using System.Security.Claims;
using Flex.Data;
using Flex.Extensions;
using Flex.Models;
using Flex.Modules;
using Flex.Services;
using Flex.Services.Billing;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers
{
    /// <summary>
    /// Per-organization module marketplace: browse modules, turn them on/off, and switch the
    /// organization's industry.
    /// </summary>
    [Authorize]
    public class ModulesController : Controller
    {
        private readonly ApplicationDbContext _context;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly IModuleService _modules;
        /// <summary>
        /// Only ProviderKey is read from the billing provider, and it is passed to the view.
        /// </summary>
        private readonly IModuleBillingProvider _billing;
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Wires the controller to the database context, user manager, module service, billing seam and configuration.
        /// </summary>
        public ModulesController(ApplicationDbContext context, UserManager<ApplicationUser> userManager,
            IModuleService modules, IModuleBillingProvider billing, IConfiguration configuration)
        {
            _context = context;
            _userManager = userManager;
            _modules = modules;
            _billing = billing;
            _configuration = configuration;
        }

        /// <summary>
        /// This only sets the view's CanManage flag; the post actions separately require the
        /// ManageOrganizations policy through their attributes.
        /// </summary>
        private bool CanManage => User.HasPermission("ManageOrganizations");

        /// <summary>
        /// The organization's module marketplace plus its current industry.
        /// </summary>
        public async Task<IActionResult> Index(string? highlight = null)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // The query is read-only, and an organization without a settings row yields a null
            // CurrentIndustry.
            var settings = await _context.OrganizationSettings.AsNoTracking()
                .FirstOrDefaultAsync(s => s.OrganizationId == user.OrganizationId);

            // HighlightModuleKey keeps highlight only when ModuleCatalog recognises it, so any
            // other query value becomes null.
            var vm = new ModulesIndexViewModel
            {
                CurrentIndustry = settings?.Industry,
                Industries = ModuleCatalog.Industries,
                Modules = await _modules.GetMarketplaceAsync(user.OrganizationId),
                HighlightModuleKey = ModuleCatalog.IsKnownModule(highlight) ? highlight : null,
                CanManage = CanManage,
                BillingProviderKey = _billing.ProviderKey
            };

            // Reading TempData marks the entry for removal, so the warning shows once, and a key
            // the catalog does not recognise produces no warning.
            if (TempData["ModuleRequired"] is string requiredKey)
            {
                var required = ModuleCatalog.FindModule(requiredKey);
                if (required != null)
                    TempData["Warning"] = $"The {required.Name} module isn't active for your organization yet.";
            }

            return View(vm);
        }

        /// <summary>
        /// Turn a module on for the current organization.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageOrganizations")]
        public async Task<IActionResult> Activate(string moduleKey)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // The service reports success and an optional error, and this action only turns them
            // into TempData text, using a generic message when the error is null.
            var (success, error) = await _modules.ActivateAsync(user.OrganizationId, moduleKey, user.Email!);
            // The message falls back to the raw key when the catalog has no matching module.
            var module = ModuleCatalog.FindModule(moduleKey);
            if (success)
                TempData["Success"] = $"{module?.Name ?? moduleKey} is now active.";
            else
                TempData["Error"] = error ?? "Could not activate the module.";

            // The key is passed as highlight so that Index can mark the module, subject to its
            // known-key check.
            return RedirectToAction(nameof(Index), new { highlight = moduleKey });
        }

        /// <summary>
        /// Turn a module off for the current organization.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageOrganizations")]
        public async Task<IActionResult> Deactivate(string moduleKey)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            var (success, error) = await _modules.DeactivateAsync(user.OrganizationId, moduleKey, user.Email!);
            var module = ModuleCatalog.FindModule(moduleKey);
            if (success)
                TempData["Success"] = $"{module?.Name ?? moduleKey} has been turned off. Existing data is kept.";
            else
                TempData["Error"] = error ?? "Could not deactivate the module.";

            // Success and failure both return to the marketplace with the deactivated key
            // highlighted.
            return RedirectToAction(nameof(Index), new { highlight = moduleKey });
        }

        /// <summary>
        /// Set the organization's industry. By default, also activates the industry's default modules.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageOrganizations")]
        public async Task<IActionResult> UpdateIndustry(string? industry, bool applyDefaults = true)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // A null or unrecognised industry resolves to null, which clears the setting instead
            // of failing.
            var industryDef = ModuleCatalog.FindIndustry(industry);

            var settings = await _context.OrganizationSettings
                .FirstOrDefaultAsync(s => s.OrganizationId == user.OrganizationId);
            // An organization without a settings row gets one created here, and GetValue<bool>
            // yields false when Sync:Enabled is absent.
            if (settings == null)
            {
                settings = OrganizationSettings.CreateDefault(user.OrganizationId, user.Email!,
                    syncEnabled: _configuration.GetValue<bool>("Sync:Enabled"));
                _context.OrganizationSettings.Add(settings);
            }

            // The catalog's key is stored, not the submitted string, so casing or other variants
            // accepted by the lookup are normalised.
            settings.Industry = industryDef?.Key;
            settings.UpdatedBy = user.Email;
            settings.UpdatedDate = DateTime.UtcNow;
            // The industry change is saved on its own, before the default-module step runs.
            await _context.SaveChangesAsync();

            // Defaults are applied only for a recognised industry with applyDefaults true, so
            // clearing the industry leaves active modules untouched here.
            if (applyDefaults && industryDef != null)
            {
                await _modules.ApplyIndustryDefaultsAsync(user.OrganizationId, industryDef.Key, user.Email!);
            }

            // The message tells a cleared industry apart from a set one and uses the catalog's
            // display name.
            TempData["Success"] = industryDef == null
                ? "Industry cleared."
                : $"Industry set to {industryDef.Name}.";

            return RedirectToAction(nameof(Index));
        }
    }
}

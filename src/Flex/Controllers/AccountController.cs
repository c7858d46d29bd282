/*
 * Lets organization admins create users and lets an unregistered device register itself with the
 * sync server. Both Register actions check the caller's role in the same order. System admins are
 * sent to the SystemAdmin controller, and anyone who is neither a system nor an organization admin
 * gets Forbid. The POST action works remote-first: it sends the new account to the sync server
 * using the device's API token, and only after the server accepts it does it create the local
 * Identity user, reusing the server's sync id and then assigning a standard or custom role. The
 * DeviceRegistration and RequestAccess actions serve the anonymous first-run pages.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers
{
    public partial class AccountController : Controller
    {
        /// <summary>
        /// Injected services are assigned once in the constructor and then only read by the
        /// actions.
        /// </summary>
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly SignInManager<ApplicationUser> _signInManager;
        private readonly ApplicationDbContext _context;
        private readonly RoleManager<IdentityRole> _roleManager;
        private readonly IRoleDisplayService _roleDisplayService;
        private readonly IDeviceRegistrationService _deviceRegistrationService;
        private readonly IConfiguration _configuration;
        private readonly ISyncService _syncService;
        private readonly ILogger<AccountController> _logger;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IServiceScopeFactory _serviceScopeFactory;
        private readonly ISyncServerResolver _syncServerResolver;

        public AccountController(
            UserManager<ApplicationUser> userManager,
            SignInManager<ApplicationUser> signInManager,
            ApplicationDbContext context,
            RoleManager<IdentityRole> roleManager,
            IRoleDisplayService roleDisplayService,
            IDeviceRegistrationService deviceRegistrationService,
            IConfiguration configuration,
            ISyncService syncService,
            ILogger<AccountController> logger,
            IHttpClientFactory httpClientFactory,
            IServiceScopeFactory serviceScopeFactory,
            ISyncServerResolver syncServerResolver)
        {
            _userManager = userManager;
            _signInManager = signInManager;
            _context = context;
            _roleManager = roleManager;
            _roleDisplayService = roleDisplayService;
            _deviceRegistrationService = deviceRegistrationService;
            _configuration = configuration;
            _syncService = syncService;
            _logger = logger;
            _httpClientFactory = httpClientFactory;
            _serviceScopeFactory = serviceScopeFactory;
            _syncServerResolver = syncServerResolver;
        }

        /// <summary>
        /// Check if device registration is required.
        /// Registration is required only when Sync:Enabled is true and the device is not yet registered.
        /// </summary>
        private bool IsRegistrationRequired()
        {
            // GetValue<bool> yields false when the key is absent, so a missing Sync:Enabled
            // setting means registration is never required.
            var syncEnabled = _configuration.GetValue<bool>("Sync:Enabled");
            return syncEnabled && !_deviceRegistrationService.IsDeviceRegistered();
        }

        [HttpGet]
        [Authorize(Policy = "ManageUsers")]
        public async Task<IActionResult> Register()
        {
            var currentUser = await _userManager.GetUserAsync(User);
            // The SystemAdmin check comes first, so a system admin short-circuits the
            // OrganizationAdmin lookup and is redirected below.
            var isSystemAdmin = await _userManager.IsInRoleAsync(currentUser!, "SystemAdmin");
            
            // Check if user is OrganizationAdmin
            var isAllowed = isSystemAdmin || await _userManager.IsInRoleAsync(currentUser!, "OrganizationAdmin");
            
            if (!isAllowed)
            {
                return Forbid(); // Only System Admins and Org Admins can create users
            }
            
            // Redirect System Admins to the comprehensive user creation page
            if (isSystemAdmin)
            {
                // System admins leave before any ViewBag data is built, so the view prepared here
                // only ever serves organization admins.
                return RedirectToAction(nameof(Flex.Controllers.SystemAdminController.CreateUser), "SystemAdmin");
            }
            
            ViewBag.IsSystemAdmin = false;
            ViewBag.CurrentUserOrgId = currentUser!.OrganizationId;
            // The organization list holds only the admin's own organization, so the form cannot
            // offer any other one.
            ViewBag.Organizations = _context.Organizations
                .Where(o => o.Id == currentUser.OrganizationId)
                .ToList();
            
            // Organization Admins can only create OrganizationAdmins, Managers or Users (not SystemAdmins)
            var allowedRoles = _roleManager.Roles
                .Where(r => r.Name == "OrganizationAdmin" || r.Name == "Manager" || r.Name == "User")
                .ToList();

            // Add custom roles belonging to this organization
            try
            {
                // Custom roles are scoped to the admin's organization; if this query or the
                // mapping throws, the catch falls back to the three standard roles only.
                var customRoles = await _context.CustomRoles
                    .Where(cr => cr.OrganizationId == currentUser.OrganizationId)
                    .ToListAsync();

                // Custom roles are wrapped as IdentityRole items, so they list alongside standard
                // ones; for example, custom role 7 named Auditor becomes Id "custom_7" and Name
                // "Auditor (Custom)". The POST action recognises custom roles by that name suffix.
                var customRoleItems = customRoles
                    .Select(cr => new IdentityRole { Id = $"custom_{cr.Id}", Name = cr.Name + " (Custom)" })
                    .ToList();

                ViewBag.Roles = allowedRoles.Concat(customRoleItems).ToList();
            }
            catch
            {
                ViewBag.Roles = allowedRoles;
            }
            
            return View();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageUsers")]
        public async Task<IActionResult> Register(RegisterViewModel model)
        {
            var currentUser = await _userManager.GetUserAsync(User);
            var isSystemAdmin = await _userManager.IsInRoleAsync(currentUser!, "SystemAdmin");
            
            // Check if user is OrganizationAdmin
            var isAllowed = isSystemAdmin || await _userManager.IsInRoleAsync(currentUser!, "OrganizationAdmin");
            
            if (!isAllowed)
            {
                return Forbid(); // Only System Admins and Org Admins can create users
            }
            
            // Redirect System Admins to the comprehensive user creation page
            if (isSystemAdmin)
            {
                return RedirectToAction(nameof(Flex.Controllers.SystemAdminController.CreateUser), "SystemAdmin");
            }
            
            // Organization Admins cannot create SystemAdmins: only the standard roles
            // offered on the form, or custom roles of their organization, may be assigned
            if (!string.IsNullOrEmpty(model.SelectedRole)
                && model.SelectedRole != "OrganizationAdmin"
                && model.SelectedRole != "Manager"
                && model.SelectedRole != "User"
                && !model.SelectedRole.EndsWith(" (Custom)", StringComparison.Ordinal))
            {
                // For example, "SystemAdmin" is rejected here. A null or empty role passes this
                // check and is treated as User further down.
                return Forbid();
            }
            
            // Ensure OrganizationAdmin can only create users in their own organization
            model.OrganizationId = currentUser!.OrganizationId;
            
            // On validation failure the role list is rebuilt with the three standard roles only,
            // without the custom roles the GET action added.
            if (!ModelState.IsValid)
            {
                ViewBag.IsSystemAdmin = false;
                ViewBag.CurrentUserOrgId = currentUser.OrganizationId;
                ViewBag.Organizations = _context.Organizations
                    .Where(o => o.Id == currentUser.OrganizationId)
                    .ToList();
                ViewBag.Roles = _roleManager.Roles
                    .Where(r => r.Name == "OrganizationAdmin" || r.Name == "Manager" || r.Name == "User")
                    .ToList();
                return View(model);
            }

            // --- Remote-First: create on remote server before local ---
            // Map custom role names to User for remote creation
            var remoteRole = model.SelectedRole ?? "User";
            // Any custom role is sent to the server as plain User; the local assignment below
            // still uses the custom role.
            if (remoteRole.EndsWith(" (Custom)"))
                remoteRole = "User";

            // The server identifies the organization by its SyncId, not the local Id; this is null
            // if the organization row is not found.
            var orgSyncId = await _context.Organizations
                .Where(o => o.Id == currentUser.OrganizationId)
                .Select(o => o.SyncId)
                .FirstOrDefaultAsync();

            var remoteUrl = SyncEndpoint.BaseUrl;
            var deviceInfo = _deviceRegistrationService.GetRegistrationInfo();

            // Without a sync base URL or registration info, nothing is created either remotely or
            // locally.
            if (string.IsNullOrEmpty(remoteUrl) || deviceInfo == null)
            {
                TempData["ErrorMessage"] = "Cannot create user: device is not connected to the remote server.";
                return RedirectToAction(nameof(UserList));
            }

            // The sync id the server holds for the account, so the local copy syncs as the same user.
            Guid? serverSyncId = null;
            try
            {
                // The named "SyncApi" client is authorised with the device's bearer token, and the
                // X-Admin-Email header carries the acting admin's email.
                var httpClient = _httpClientFactory.CreateClient("SyncApi");
                httpClient.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", deviceInfo.ApiToken);
                httpClient.DefaultRequestHeaders.Add("X-Admin-Email", currentUser.Email ?? "");

                var remoteRequest = new
                {
                    email = model.Email,
                    firstName = model.FirstName,
                    lastName = model.LastName,
                    password = model.Password,
                    role = remoteRole,
                    organizationSyncId = orgSyncId
                };

                var json = System.Text.Json.JsonSerializer.Serialize(remoteRequest);
                var httpContent = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");

                // The request body holds the plain password and the mapped role, serialized as
                // JSON with camelCase property names.
                var response = await httpClient.PostAsync(
                    $"{remoteUrl}/api/sync/admin/org/create-user", httpContent);

                var responseContent = await response.Content.ReadAsStringAsync();

                // On a non-success status the error text comes from an "error" property in the
                // JSON body when present. Any parse failure keeps the generic message, and the
                // action returns before any local user exists.
                if (!response.IsSuccessStatusCode)
                {
                    var errorMessage = "Failed to create user on server.";
                    try
                    {
                        var errorJson = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(responseContent);
                        if (errorJson.TryGetProperty("error", out var errProp))
                            errorMessage = errProp.GetString() ?? errorMessage;
                    }
                    catch { }

                    _logger.LogError("Remote user creation failed: {StatusCode} - {Content}",
                        response.StatusCode, responseContent);

                    TempData["ErrorMessage"] = errorMessage;
                    return RedirectToAction(nameof(UserList));
                }

                try
                {
                    // If "userSyncId" is missing or is not a GUID, serverSyncId stays null and the
                    // local user keeps whatever SyncId ApplicationUser gets by default.
                    var created = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(responseContent);
                    if (created.TryGetProperty("userSyncId", out var syncIdProp) && syncIdProp.TryGetGuid(out var syncId))
                        serverSyncId = syncId;
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Network failures, timeouts and other exceptions also stop the action before
                // local creation.
                _logger.LogError(ex, "Error creating user {Email} on remote", model.Email);
                TempData["ErrorMessage"] = "Unable to connect to the server to create the user.";
                return RedirectToAction(nameof(UserList));
            }

            // Remote succeeded — now create local mirror
            var user = new ApplicationUser
            {
                UserName = model.Email,
                Email = model.Email,
                FirstName = model.FirstName,
                LastName = model.LastName,
                OrganizationId = model.OrganizationId,
                IsActive = true
            };
            // Copying the server's id makes the local row and the server account share one SyncId,
            // so sync treats them as the same user.
            if (serverSyncId is { } serverId) user.SyncId = serverId;

            // Local creation can still fail after the remote account exists, for example when the
            // local store rejects the email or password; the else branch below handles that case.
            var result = await _userManager.CreateAsync(user, model.Password);

            if (result.Succeeded)
            {
                // The organization id is stored as a claim on the new user as well as on the user
                // row.
                await _userManager.AddClaimAsync(user,
                    new Claim("OrganizationId", user.OrganizationId.ToString()));
                if (!string.IsNullOrEmpty(model.SelectedRole))
                {
                    // Check if this is a custom role (identified by the " (Custom)" suffix)
                    if (model.SelectedRole.EndsWith(" (Custom)"))
                    {
                        // Find custom role by name and org
                        var roleName = model.SelectedRole[..^9]; // Remove " (Custom)" suffix
                        // The slice [..^9] strips the nine characters of " (Custom)", so "Auditor
                        // (Custom)" becomes "Auditor". The lookup is limited to the admin's
                        // organization, and the matching Identity role is named CustomRole_{Id}.
                        var customRole = await _context.CustomRoles
                            .FirstOrDefaultAsync(cr => cr.Name == roleName && cr.OrganizationId == currentUser.OrganizationId);
                        
                        if (customRole != null)
                        {
                            await _userManager.AddToRoleAsync(user, $"CustomRole_{customRole.Id}");
                        }
                        else
                        {
                            // When no custom role of that name exists in the organization, the
                            // user gets the User role instead.
                            await _userManager.AddToRoleAsync(user, "User"); // Fallback to User role
                        }
                    }
                    else
                    {
                        // Standard role names are assigned unchanged; earlier checks restrict them
                        // to OrganizationAdmin, Manager or User.
                        await _userManager.AddToRoleAsync(user, model.SelectedRole);
                    }
                }
                else
                {
                    await _userManager.AddToRoleAsync(user, "User");
                }

                _logger.LogInformation("OrgAdmin {Admin} created user {Email} with role {Role}",
                    currentUser.Email, model.Email, model.SelectedRole ?? "User");
                TempData["SuccessMessage"] = $"User {model.Email} created successfully.";
            }
            else
            {
                // The remote account exists but the local one does not. The message is still
                // stored as a success, telling the admin the user arrives with the next sync.
                _logger.LogWarning("User {Email} created on remote but local creation failed: {Errors}",
                    model.Email, string.Join(", ", result.Errors.Select(e => e.Description)));
                TempData["SuccessMessage"] = $"User {model.Email} created on server. They will appear locally after the next sync.";
            }

            return RedirectToAction(nameof(UserList));
        }

        [HttpGet]
        [AllowAnonymous]
        public IActionResult DeviceRegistration()
        {
            // If sync is disabled or device already registered, redirect to normal login
            var syncEnabled = _configuration.GetValue<bool>("Sync:Enabled");
            // The form is shown only when sync is enabled and the device is not yet registered;
            // otherwise the action goes straight to the login page.
            if (!syncEnabled || _deviceRegistrationService.IsDeviceRegistered())
            {
                return RedirectToAction(nameof(Login));
            }
            return View(new DeviceRegistrationViewModel());
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [AllowAnonymous]
        public async Task<IActionResult> DeviceRegistration(DeviceRegistrationViewModel model)
        {
            if (!ModelState.IsValid)
            {
                return View(model);
            }

            // The registration key is handed to the registration service unchanged. A failure
            // without an error text shows "Registration failed".
            var result = await _deviceRegistrationService.RegisterDeviceAsync(model.RegistrationKey);
            
            if (!result.Success)
            {
                ModelState.AddModelError(string.Empty, result.Error ?? "Registration failed");
                return View(model);
            }

            TempData["SuccessMessage"] = "Device registered successfully. Please log in.";
            return RedirectToAction(nameof(Login));
        }

        [HttpGet]
        [AllowAnonymous]
        public IActionResult RequestAccess()
        {
            // The access-request page always opens with an empty model, and this action does no
            // checks.
            return View(new RequestAccessViewModel());
        }
    }
}

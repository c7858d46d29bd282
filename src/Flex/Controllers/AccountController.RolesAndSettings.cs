/*
 * Lets an administrator edit a user's built-in and per-organization custom roles, and lets any
 * signed-in user edit their own name, email and password. It also redirects access-denied requests
 * to the error page and declares small private data classes for remote responses. Custom roles
 * live in the CustomRoles table, but membership is held as Identity roles named CustomRole_
 * followed by the role id. The GET and POST EditRoles actions apply the same organization and
 * SystemAdmin gates before reading or changing anything. The Settings POST runs its password
 * change remotely first when Sync:Enabled is true, then locally, and saves the user only after
 * that.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using System.Security.Claims;

namespace Flex.Controllers
{
    public partial class AccountController : Controller
    {
        // ── Device Role Management (Admin) ──

        [HttpGet]
        [Authorize(Policy = "ManageUsers")]
        public async Task<IActionResult> EditRoles(string id)
        {
            // The id is the target user's Identity id, and a missing user gives 404 before any
            // permission check runs.
            var user = await _userManager.FindByIdAsync(id);
            if (user == null) return NotFound();

            // Whether the caller is a SystemAdmin decides which users they may open and whether
            // the SystemAdmin role is offered at all.
            var currentUser = await _userManager.GetUserAsync(User);
            var isSystemAdmin = await _userManager.IsInRoleAsync(currentUser!, "SystemAdmin");

            // Same-organization check for non-SystemAdmins
            if (!isSystemAdmin && user.OrganizationId != currentUser!.OrganizationId)
                return Forbid();

            // Non-SystemAdmins cannot edit SystemAdmin users
            var targetIsSystemAdmin = await _userManager.IsInRoleAsync(user, "SystemAdmin");
            if (!isSystemAdmin && targetIsSystemAdmin)
                return Forbid();

            // The result holds Identity role names, including generated CustomRole_ names, so it
            // is matched against both built-in names and the names built below.
            var userRoles = await _userManager.GetRolesAsync(user);
            var availableRoles = isSystemAdmin
                ? FlexRoles.AllRoles
                : FlexRoles.AllRoles.Where(r => r != "SystemAdmin");

            // Built-in role selections
            var builtInRoleSelections = availableRoles
                .Select(role => new RoleSelection
                {
                    RoleName = role,
                    IsSelected = userRoles.Contains(role),
                    IsReadOnly = role == "SystemAdmin" && !isSystemAdmin,
                    IsBuiltIn = true
                })
                .ToList();

            // Custom role selections
            var customRoles = await _context.CustomRoles
                .Where(r => r.OrganizationId == user.OrganizationId)
                .OrderBy(r => r.Name)
                .ToListAsync();

            // Custom roles come from the target user's organization, not the caller's, and are
            // listed by name.
            var customRoleSelections = new List<RoleSelection>();
            foreach (var role in customRoles)
            {
                // For example, a custom role with id 7 maps to the Identity role CustomRole_7;
                // RoleName keeps the display name and IdentityRoleName keeps this generated one.
                var identityRoleName = $"CustomRole_{role.Id}";
                customRoleSelections.Add(new RoleSelection
                {
                    RoleName = role.Name,
                    RoleId = role.Id,
                    IdentityRoleName = identityRoleName,
                    IsSelected = userRoles.Contains(identityRoleName),
                    IsReadOnly = false,
                    IsBuiltIn = false
                });
            }

            // Built-in roles come first in FlexRoles order, then custom roles in alphabetical
            // order.
            var allSelections = builtInRoleSelections.Concat(customRoleSelections).ToList();

            var viewModel = new EditUserRolesViewModel
            {
                UserId = user.Id,
                UserEmail = user.Email!,
                UserFullName = $"{user.FirstName} {user.LastName}",
                Roles = allSelections
            };

            return View(viewModel);
        }

        /// <summary>
        /// selectedRoles carries built-in role names and customRoleIds carries custom role ids as
        /// strings, and each list is reconciled against the user's current roles separately.
        /// </summary>
        [HttpPost]
        [Authorize(Policy = "ManageUsers")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> EditRoles(string id, [FromForm] List<string> selectedRoles, [FromForm] List<string> customRoleIds)
        {
            var user = await _userManager.FindByIdAsync(id);
            if (user == null) return NotFound();

            var currentUser = await _userManager.GetUserAsync(User);
            var isSystemAdmin = await _userManager.IsInRoleAsync(currentUser!, "SystemAdmin");

            // Same-organization check for non-SystemAdmins
            if (!isSystemAdmin && user.OrganizationId != currentUser!.OrganizationId)
                return Forbid();

            // Non-SystemAdmins cannot assign SystemAdmin role
            if (!isSystemAdmin)
            {
                // This check blocks a non-SystemAdmin both from editing a user who already holds
                // SystemAdmin and from granting it.
                var existingRoles = await _userManager.GetRolesAsync(user);
                if (existingRoles.Contains("SystemAdmin") || selectedRoles.Contains("SystemAdmin"))
                    return Forbid();
            }

            // Handle built-in roles
            var existingBuiltInRoles = await _userManager.GetRolesAsync(user);
            // This role list is read once, before any removal or addition, and is reused for the
            // custom-role loop; the CustomRole_ prefix keeps custom memberships out of the
            // built-in diff.
            var existingNonCustom = existingBuiltInRoles.Where(r => !r.StartsWith("CustomRole_")).ToList();
            // Example: existing {A, B} and selected {B, C} give rolesToRemove {A} and rolesToAdd
            // {C}. Only additions are filtered to FlexRoles.AllRoles, so an unselected non-custom
            // role is removed even if it is not in that list.
            var rolesToRemove = existingNonCustom.Except(selectedRoles).ToList();
            var rolesToAdd = selectedRoles.Except(existingNonCustom).Where(r => FlexRoles.AllRoles.Contains(r)).ToList();

            // Identity is called only when there is something to change.
            if (rolesToRemove.Any())
                await _userManager.RemoveFromRolesAsync(user, rolesToRemove);

            if (rolesToAdd.Any())
                await _userManager.AddToRolesAsync(user, rolesToAdd);

            // Handle custom roles
            var customRoles = await _context.CustomRoles
                .Where(r => r.OrganizationId == user.OrganizationId)
                .ToListAsync();

            // Only custom roles of the user's organization are reconciled. Posted ids that match
            // none of them are ignored, and CustomRole_ memberships outside this set are left as
            // they are.
            foreach (var role in customRoles)
            {
                var identityRoleName = $"CustomRole_{role.Id}";
                // Ids are compared as text, so the posted value must equal role.Id.ToString()
                // exactly.
                var shouldHaveRole = customRoleIds.Contains(role.Id.ToString());
                var currentlyHasRole = existingBuiltInRoles.Contains(identityRoleName);

                if (shouldHaveRole && !currentlyHasRole)
                    await _userManager.AddToRoleAsync(user, identityRoleName);
                else if (!shouldHaveRole && currentlyHasRole)
                    await _userManager.RemoveFromRoleAsync(user, identityRoleName);
            }

            return RedirectToAction(nameof(UserList));
        }

        // ── User Settings ──

        [HttpGet]
        [Authorize]
        public async Task<IActionResult> Settings()
        {
            // The user is resolved from the signed-in principal rather than from a route id, so
            // users can only view their own settings.
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return NotFound();

            // Force reload the Organization from the DB to ensure we have the absolute latest data
            await _context.Entry(user).Reference(u => u.Organization).LoadAsync();

            var roles = await _userManager.GetRolesAsync(user);

            // Roles with no display name in the returned map are shown by their raw Identity name,
            // such as CustomRole_7.
            var roleDisplayNames = await _roleDisplayService.GetRoleDisplayNamesAsync(roles);
            var model = new UserSettingsViewModel
            {
                FirstName = user.FirstName,
                LastName = user.LastName,
                Email = user.Email!,
                OrganizationName = (user.Organization?.Name),
                Roles = roles.Select(role => roleDisplayNames.TryGetValue(role, out var displayName) ? displayName : role).ToList()
            };

            return View(model);
        }

        /// <summary>
        /// Refills the fields that are not posted back, the organization name and role names, and
        /// must run before each POST path that re-renders the view.
        /// </summary>
        private async Task PopulateSettingsDisplayFieldsAsync(UserSettingsViewModel model, ApplicationUser user)
        {
            await _context.Entry(user).Reference(u => u.Organization).LoadAsync();
            var roles = await _userManager.GetRolesAsync(user);
            var roleDisplayNames = await _roleDisplayService.GetRoleDisplayNamesAsync(roles);
            model.OrganizationName = user.Organization?.Name;
            model.Roles = roles.Select(role => roleDisplayNames.TryGetValue(role, out var displayName) ? displayName : role).ToList();
        }

        [HttpPost]
        [Authorize]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Settings(UserSettingsViewModel model)
        {
            // The log records only whether a new password was supplied, never its value.
            _logger.LogInformation("Settings POST called for model email: {Email}, NewPassword provided: {HasNewPw}", model.Email, !string.IsNullOrEmpty(model.NewPassword));
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return NotFound();

            // An invalid model returns before any field on the user object is touched.
            if (!ModelState.IsValid)
            {
                var errors = string.Join("; ", ModelState.Values.SelectMany(v => v.Errors).Select(e => e.ErrorMessage));
                _logger.LogWarning("Settings POST ModelState invalid: {Errors}", errors);
                await PopulateSettingsDisplayFieldsAsync(model, user);
                return View(model);
            }

            // Update user properties
            user.FirstName = model.FirstName;
            user.LastName = model.LastName;

            // This flag is captured before the assignment below, because after it the two emails
            // would compare equal.
            var emailChanged = user.Email != model.Email;
            // The email is set on the user object only. UserName is set to match so the new address is
            // also the login name; both are persisted together once the request succeeds.
            if (user.Email != model.Email)
            {
                // These edits stay on the in-memory user until a later save.
                // UserManager.ChangePasswordAsync also saves the user, so a successful password
                // step can persist them before UpdateAsync runs.
                user.Email = model.Email;
                // The new address starts out unconfirmed.
                user.EmailConfirmed = false;
                // A new security stamp invalidates cookies and tokens that were validated against
                // the old stamp. RefreshSignInAsync below reissues the cookie for the current
                // session.
                user.SecurityStamp = Guid.NewGuid().ToString();
                user.UserName = model.Email;
            }

            var passwordChanged = false;

            // A password change is attempted only when NewPassword is non-empty, and it then
            // requires CurrentPassword.
            if (!string.IsNullOrEmpty(model.NewPassword))
            {
                _logger.LogInformation("[PasswordChange] Starting password change for {Email}", user.Email);
                if (string.IsNullOrEmpty(model.CurrentPassword))
                {
                    _logger.LogWarning("[PasswordChange] No current password provided");
                    ModelState.AddModelError(string.Empty, "Current password is required to set a new password.");
                    await PopulateSettingsDisplayFieldsAsync(model, user);
                    return View(model);
                }

                // A missing Sync:Enabled key reads as false, which selects the local-only branch.
                var syncEnabled = _configuration.GetValue<bool>("Sync:Enabled");
                _logger.LogInformation("[PasswordChange] Sync enabled: {SyncEnabled}", syncEnabled);
                if (syncEnabled)
                {
                    // Step 1: Verify the current password against the remote server first.
                    // Local Identity verification is NOT authoritative — the device's
                    // local password may have drifted from the server's password.
                    _logger.LogInformation("[PasswordChange] Step 1: Verifying current password against remote...");
                    // user.Email here is the value assigned above, so a request that also changes
                    // the email sends the new address.
                    var currentPasswordCheck = await TryRemoteAuthenticationAsync(user.Email!, model.CurrentPassword);
                    _logger.LogInformation("[PasswordChange] Remote verify result: Success={Success}, IsConnectionError={IsConnError}", currentPasswordCheck.Success, currentPasswordCheck.IsConnectionError);
                    // An unreachable server is reported separately from a wrong password, and
                    // neither outcome changes anything.
                    if (currentPasswordCheck.IsConnectionError)
                    {
                        ModelState.AddModelError(string.Empty, "Unable to reach the server. An internet connection is required to change your password.");
                        await PopulateSettingsDisplayFieldsAsync(model, user);
                        return View(model);
                    }
                    if (!currentPasswordCheck.Success)
                    {
                        ModelState.AddModelError(string.Empty, "Current password is incorrect.");
                        await PopulateSettingsDisplayFieldsAsync(model, user);
                        return View(model);
                    }

                    // Step 2: Push the new password to the server.
                    // On success, the server has accepted the new password and will NOT
                    // reject future sync pushes or logins because of a password mismatch.
                    var remoteChanged = await SyncPasswordToRemoteAsync(user.Email!, model.CurrentPassword, model.NewPassword);
                    // A remote failure returns before any local password change, so both stores
                    // keep the old password.
                    if (!remoteChanged)
                    {
                        _logger.LogError("Failed to sync new password to remote for {Email}", user.Email);
                        ModelState.AddModelError(string.Empty, "Failed to update password on the server. Password has not been changed.");
                        await PopulateSettingsDisplayFieldsAsync(model, user);
                        return View(model);
                    }
                    _logger.LogInformation("Password synced to remote for {Email}", user.Email);

                    // Step 3: Update the local Identity password to match the server.
                    // If the local verify/change fails (can happen when local password drifted),
                    // we proceed anyway — the server now has the new password, which is the
                    // source of truth for future logins and sync operations.
                    var changeResult = await _userManager.ChangePasswordAsync(user, model.CurrentPassword, model.NewPassword);
                    if (!changeResult.Succeeded)
                    {
                        // Local verification failed (drift or corruption) — the remote password
                        // is now correct.  Force-reset the local password using a token to align
                        // the two stores, so the device can still log in while disconnected.
                        _logger.LogWarning("Local ChangePasswordAsync failed for {Email} — force-resetting to match remote.", user.Email);
                        // The reset token is generated and used at once, which sets the new
                        // password without checking the old one. This is reached only after the
                        // remote server has accepted the current password.
                        var resetToken = await _userManager.GeneratePasswordResetTokenAsync(user);
                        var forceResult = await _userManager.ResetPasswordAsync(user, resetToken, model.NewPassword);
                        if (!forceResult.Succeeded)
                        {
                            _logger.LogError("Failed to force-reset local password for {Email}: {Errors}",
                                user.Email, string.Join(", ", forceResult.Errors.Select(e => e.Description)));
                            foreach (var error in forceResult.Errors)
                                ModelState.AddModelError(string.Empty, error.Description);
                            await PopulateSettingsDisplayFieldsAsync(model, user);
                            return View(model);
                        }
                    }
                    _logger.LogInformation("Password updated locally for {Email}", user.Email);
                    // This flag only chooses between the two success messages.
                    passwordChanged = true;
                }
                else
                {
                    // Identity checks the current password and the configured password rules, and
                    // each failure becomes a model error.
                    var changeResult = await _userManager.ChangePasswordAsync(user, model.CurrentPassword, model.NewPassword);
                    if (!changeResult.Succeeded)
                    {
                        foreach (var error in changeResult.Errors)
                            ModelState.AddModelError(string.Empty, error.Description);
                        await PopulateSettingsDisplayFieldsAsync(model, user);
                        return View(model);
                    }
                    passwordChanged = true;
                }
            }

            // This call persists the name and email edits. On failure the view is shown again with
            // Identity's errors, although a successful password step has already been saved.
            var updateResult = await _userManager.UpdateAsync(user);
            if (!updateResult.Succeeded)
            {
                foreach (var error in updateResult.Errors)
                    ModelState.AddModelError(string.Empty, error.Description);
                await PopulateSettingsDisplayFieldsAsync(model, user);
                return View(model);
            }

            // A non-empty NewPassword reaches this point only after a successful change, because
            // every failure path returns earlier.
            if (emailChanged || !string.IsNullOrEmpty(model.NewPassword))
            {
                // If email or password changed, refresh sign-in
                await _signInManager.RefreshSignInAsync(user);
            }

            // TempData carries the message across the redirect to the GET Settings action.
            TempData["StatusMessage"] = passwordChanged
                ? "Your password has been changed successfully."
                : "Your profile has been updated successfully.";

            return RedirectToAction(nameof(Settings));
        }

        /// <summary>
        /// This action does not render a page itself; it forwards a 403 and the requested path to
        /// the error controller.
        /// </summary>
        [HttpGet("Account/AccessDenied")]
        public IActionResult AccessDenied()
        {
            // When ReturnUrl is absent, the empty query value becomes an empty string.
            var returnUrl = HttpContext.Request.Query["ReturnUrl"].ToString();
            return RedirectToAction("HttpStatusCodeHandler", "Error", new { statusCode = 403, requestedPath = returnUrl });
        }

        // ── Private DTOs for sync pull deserialization ──

        private class SyncPullResponseDto
        {
            public bool Success { get; set; }
            /// <summary>
            /// The dictionary maps a key to a list of entities and may be null.
            /// </summary>
            public Dictionary<string, List<SyncEntityDto>>? Entities { get; set; }
        }

        private class SyncEntityDto
        {
            /// <summary>
            /// SyncId and SyncVersion identify an entity and its revision, and IsDeleted marks a
            /// removal.
            /// </summary>
            public Guid SyncId { get; set; }
            public int SyncVersion { get; set; }
            public bool IsDeleted { get; set; }
            /// <summary>
            /// Data starts as an empty dictionary, so it is non-null unless a deserializer sets it
            /// to null.
            /// </summary>
            public Dictionary<string, object?> Data { get; set; } = new();
        }

        private class UserOrgInfoResponse
        {
            /// <summary>
            /// The sync id is nullable, so a response without it leaves the value null.
            /// </summary>
            public Guid? OrganizationSyncId { get; set; }
        }

        /// <summary>
        /// The password change flow reads fields named Success and IsConnectionError from its
        /// remote check. IsConnectionError separates an unreachable server from a rejected login.
        /// </summary>
        private class RemoteAuthResult
        {
            public bool Success { get; set; }
            public string? UserId { get; set; }
            public string? Email { get; set; }
            public string? FirstName { get; set; }
            public string? LastName { get; set; }
            public int? OrganizationId { get; set; }
            public Guid? OrganizationSyncId { get; set; }
            public string? OrganizationName { get; set; }
            public Guid? UserSyncId { get; set; }
            public List<string> Roles { get; set; } = new();
            public string? Error { get; set; }
            /// <summary>
            /// OfflineToken and TokenExpiresAt are both nullable and stay null unless a response
            /// supplies them.
            /// </summary>
            public string? OfflineToken { get; set; }
            public DateTime? TokenExpiresAt { get; set; }
            /// <summary>
            /// This defaults to false, so a result is treated as a reachable server unless it is
            /// set.
            /// </summary>
            public bool IsConnectionError { get; set; }
        }

        private class DeviceVerificationResult
        {
            /// <summary>
            /// Verified and NetworkError are separate flags, so a failed verification and a network
            /// failure can be told apart.
            /// </summary>
            public bool Verified { get; set; }
            public Guid? UserSyncId { get; set; }
            public DateTime? VerifiedAt { get; set; }
            public bool NetworkError { get; set; }
        }
    }
}

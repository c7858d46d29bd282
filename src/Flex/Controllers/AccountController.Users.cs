/*
 * Lists and manages user accounts for the admin pages of the account controller. UserList builds
 * rows from local Identity users, limited to the caller's organization unless the caller is a
 * SystemAdmin. When the device is registered with the remote sync server, it also merges in the
 * remote roster and pending access requests. Every remote call goes through CallOrgAdminApiAsync,
 * which turns connection and HTTP failures into an (Ok, Error, Json) tuple. The approve, reject,
 * activate, role and password actions post to the server first and report back to the redirected
 * list through TempData. StandardRoleRank orders the four standard roles and decides both the
 * CanManage flags and which roles can be assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Controllers;

public partial class AccountController : Controller
{
    [HttpGet]
    [Authorize(Policy = "ManageUsers")]
    public async Task<IActionResult> UserList()
    {
        var currentUser = await _userManager.GetUserAsync(User);
        var isSystemAdmin = await _userManager.IsInRoleAsync(currentUser, "SystemAdmin");

        // Organization is loaded eagerly so BuildUserListRowAsync can read user.Organization?.Name
        // without a further query per row.
        var query = _context.Users.Include(u => u.Organization).AsQueryable();

        // System Admins see all, others see only their organization.
        if (!isSystemAdmin)
        {
            query = query.Where(u => u.OrganizationId == currentUser!.OrganizationId);
        }

        var localUsers = await query.ToListAsync();

        var model = new UserListPageViewModel();
        // Local rows are indexed by email, ignoring case, so a remote roster entry whose email
        // differs only in letter case marks the local row instead of adding a duplicate. Users
        // with no email are never indexed and so never matched. If two local emails collide
        // ignoring case, the later row holds the slot.
        var localByEmail = new Dictionary<string, UserListViewModel>(StringComparer.OrdinalIgnoreCase);

        foreach (var user in localUsers)
        {
            var row = await BuildUserListRowAsync(user);
            model.Users.Add(row);
            if (!string.IsNullOrEmpty(user.Email))
                localByEmail[user.Email] = row;
        }

        // On a connected device, all user management and access requests live on
        // the remote server — pull both.
        var (ok, error, rosterJson) = await CallOrgAdminApiAsync(HttpMethod.Get, "org/users", currentUser?.Email);
        // ok is true only when the device is registered and the server answered with a success
        // status. Only then is the page RemoteBacked, which later gates every CanManage flag.
        if (ok)
        {
            model.RemoteBacked = true;

            // Remote-only rows are labelled with the caller's own organization name, or with null
            // if that organization row is not found.
            var org = await _context.Organizations.FindAsync(currentUser!.OrganizationId);
            var orgName = org?.Name;
            try
            {
                // A parse failure anywhere in the roster is logged and swallowed. Rows added
                // before the bad entry stay in the model, and the access-request call below still
                // runs.
                using var doc = System.Text.Json.JsonDocument.Parse(rosterJson!);
                if (doc.RootElement.TryGetProperty("users", out var remoteUsers))
                {
                    foreach (var u in remoteUsers.EnumerateArray())
                    {
                        // Entries without a non-empty email are skipped. An email of another JSON
                        // type makes GetString throw, which ends roster processing through the
                        // catch below.
                        var email = u.TryGetProperty("email", out var e) ? e.GetString() : null;
                        if (string.IsNullOrEmpty(email)) continue;

                        // Already has a row here — just flag it as a remote account.
                        if (localByEmail.TryGetValue(email, out var existing))
                        {
                            // The local row keeps its own Id, roles and permissions; only IsRemote
                            // changes.
                            existing.IsRemote = true;
                            continue;
                        }

                        // No local row — use the remote roster entry so it appears
                        // everywhere, even before its first sign-in on this device.
                        var roles = new List<string>();
                        // A missing or non-array roles property leaves the list empty, giving rank
                        // 0 and no permissions.
                        if (u.TryGetProperty("roles", out var rolesEl) && rolesEl.ValueKind == System.Text.Json.JsonValueKind.Array)
                            foreach (var r in rolesEl.EnumerateArray())
                                if (!string.IsNullOrEmpty(r.GetString())) roles.Add(r.GetString()!);

                        // A role with no entry from the display service keeps its raw name.
                        var displayNames = await _roleDisplayService.GetRoleDisplayNamesAsync(roles);
                        var displayRoles = roles.Select(r => displayNames.TryGetValue(r, out var name) ? name : r).ToList();

                        // Remote rows get permissions only from FlexRoles.DefaultPermissions.
                        // CustomRole_ names are not looked up here as they are in
                        // BuildUserListRowAsync, so such roles add nothing.
                        var permissions = new HashSet<string>();
                        foreach (var r in roles)
                            if (FlexRoles.DefaultPermissions.TryGetValue(r, out var perms))
                                foreach (var p in perms) permissions.Add(p);

                        // IsActive is true only for a JSON literal true; a string "true" or a
                        // missing property gives false. RoleRank is the highest standard rank,
                        // e.g. ["User","Manager"] gives max(1,2) = 2.
                        model.Users.Add(new UserListViewModel
                        {
                            Id = null, // no local account on this device yet
                            Email = email,
                            FirstName = u.TryGetProperty("firstName", out var fn) ? fn.GetString() : null,
                            LastName = u.TryGetProperty("lastName", out var ln) ? ln.GetString() : null,
                            OrganizationName = orgName,
                            IsActive = u.TryGetProperty("isActive", out var act) && act.ValueKind == System.Text.Json.JsonValueKind.True,
                            Roles = string.Join(", ", displayRoles),
                            RolesList = displayRoles,
                            Permissions = permissions.OrderBy(p => p).ToList(),
                            IsOnThisDevice = false,
                            IsRemote = true,
                            RoleRank = roles.Count == 0 ? 0 : roles.Max(StandardRoleRank)
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to parse remote user roster");
            }

            // Requests are fetched only after a successful roster call. If this call fails the
            // page simply shows no requests, and RemoteError stays unset.
            var (reqOk, _, requestsJson) = await CallOrgAdminApiAsync(HttpMethod.Get, "org/access-requests", currentUser?.Email);
            if (reqOk)
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(requestsJson!);
                    if (doc.RootElement.TryGetProperty("requests", out var reqs))
                    {
                        foreach (var r in reqs.EnumerateArray())
                        {
                            // id is required: GetProperty throws if it is missing and GetInt32
                            // throws if it is not an integer, which ends the remaining requests
                            // through the catch. Other text fields default to null. RequestedAt
                            // becomes DateTime.MinValue when it is absent or not a parseable
                            // date-time, and MatchedByDevice is false unless it is literally true.
                            model.AccessRequests.Add(new AccessRequestViewModel
                            {
                                Id = r.GetProperty("id").GetInt32(),
                                Email = r.TryGetProperty("email", out var em) ? em.GetString() : null,
                                FirstName = r.TryGetProperty("firstName", out var fn) ? fn.GetString() : null,
                                LastName = r.TryGetProperty("lastName", out var ln) ? ln.GetString() : null,
                                OrganizationName = r.TryGetProperty("organizationName", out var on) ? on.GetString() : null,
                                Message = r.TryGetProperty("message", out var msg) ? msg.GetString() : null,
                                DeviceName = r.TryGetProperty("deviceName", out var dn) ? dn.GetString() : null,
                                RequestedAt = r.TryGetProperty("requestedAt", out var at) && at.TryGetDateTime(out var dt) ? dt : DateTime.MinValue,
                                MatchedByDevice = r.TryGetProperty("matchedByDevice", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.True
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to parse remote access requests");
                }
            }
        }
        else
        {
            // The message is CallOrgAdminApiAsync's not-connected, unreachable or server-supplied
            // text. Local rows still display, but none of them can be managed because RemoteBacked
            // stays false.
            model.RemoteError = error;
        }

        var myRoles = await _userManager.GetRolesAsync(currentUser!);
        // The caller's rank is their highest standard role, e.g. OrganizationAdmin plus User gives
        // max(3,1) = 3. Holding only custom roles gives 0.
        var myRank = myRoles.Count == 0 ? 0 : myRoles.Max(StandardRoleRank);
        foreach (var vm in model.Users)
        {
            // A row is manageable only on a remote-backed page, only when its rank is strictly
            // lower than the caller's, and never for the caller's own email. For example, an
            // OrganizationAdmin (3) can manage Manager (2) and User (1) rows but not another
            // OrganizationAdmin or a SystemAdmin.
            vm.CanManage = model.RemoteBacked && myRank > vm.RoleRank
                && !string.Equals(vm.Email, currentUser!.Email, StringComparison.OrdinalIgnoreCase);
        }

        // The roles offered are always below the caller's own rank, matching the strict comparison
        // used for CanManage. A caller ranked below 3 leaves AssignableRoles at the view model's
        // default.
        if (myRank >= StandardRoleRank("SystemAdmin"))
        {
            model.AssignableRoles = new List<(string, string)>
            {
                ("OrganizationAdmin", "Organization Admin"),
                ("Manager", "Manager"),
                ("User", "User")
            };
        }
        else if (myRank >= StandardRoleRank("OrganizationAdmin"))
        {
            model.AssignableRoles = new List<(string, string)>
            {
                ("Manager", "Manager"),
                ("User", "User")
            };
        }

        // Sorting is done last so remote-only rows interleave with local ones. Rows with a null
        // organization name sort first.
        model.Users = model.Users.OrderBy(u => u.OrganizationName).ThenBy(u => u.Email).ToList();
        return View(model);
    }

    /// <summary>Larger number = more powerful; 0 = any other role.</summary>
    private static int StandardRoleRank(string role) => role switch
    {
        "SystemAdmin" => 4,
        "OrganizationAdmin" => 3,
        "Manager" => 2,
        "User" => 1,
        _ => 0
    };

    /// <summary>
    /// Builds one row for a local account. Roles come from Identity, and permissions are the union
    /// of the defaults for standard roles and the stored permissions of roles named
    /// CustomRole_&lt;id&gt;.
    /// </summary>
    private async Task<UserListViewModel> BuildUserListRowAsync(ApplicationUser user)
    {
        var roles = await _userManager.GetRolesAsync(user);
        var roleDisplayNames = await _roleDisplayService.GetRoleDisplayNamesAsync(roles);
        var displayRoles = roles.Select(r => roleDisplayNames.TryGetValue(r, out var dn) ? dn : r).ToList();

        // The set drops duplicates when several roles grant the same permission, and it is sorted
        // below for a stable display.
        var permissions = new HashSet<string>();
        foreach (var roleName in roles)
        {
            if (FlexRoles.DefaultPermissions.TryGetValue(roleName, out var perms))
            {
                foreach (var p in perms) permissions.Add(p);
            }
            else if (roleName.StartsWith("CustomRole_") && int.TryParse(roleName.Replace("CustomRole_", ""), out int customRoleId))
            {
                // For example, "CustomRole_12" becomes "12" after Replace and is looked up with
                // FindAsync(12). A name such as "CustomRole_x" fails int.TryParse and adds
                // nothing, as does an id with no matching row.
                var customRole = await _context.CustomRoles.FindAsync(customRoleId);
                if (customRole?.Permissions != null)
                    foreach (var p in customRole.Permissions) permissions.Add(p);
            }
        }

        // RoleRank counts only standard roles, so a user holding only custom roles ranks 0 and
        // falls below every standard-role caller.
        return new UserListViewModel
        {
            Id = user.Id,
            Email = user.Email,
            FirstName = user.FirstName,
            LastName = user.LastName,
            OrganizationName = user.Organization?.Name,
            IsActive = user.IsActive,
            Roles = string.Join(", ", displayRoles),
            RolesList = displayRoles,
            Permissions = permissions.OrderBy(p => p).ToList(),
            IsOnThisDevice = true,
            RoleRank = roles.Count == 0 ? 0 : roles.Max(StandardRoleRank)
        };
    }

    /// <summary>Calls an admin-authenticated sync endpoint on the remote server
    /// for this device's organization — all user management and access requests
    /// on a connected device go through here, never the local SQL data.</summary>
    private async Task<(bool Ok, string? Error, string? Json)> CallOrgAdminApiAsync(
        HttpMethod method, string path, string? adminEmail, object? body = null)
    {
        // A base URL and a device registration are both required; without them the call returns
        // the not-connected message before any network attempt.
        var baseUrl = SyncEndpoint.BaseUrl;
        var device = _deviceRegistrationService.GetRegistrationInfo();
        if (string.IsNullOrEmpty(baseUrl) || device == null)
            return (false, "This device is not connected to the remote server.", null);

        try
        {
            var client = _httpClientFactory.CreateClient("SyncApi");
            // The device's API token authenticates the device, and X-Admin-Email names the acting
            // admin, sent as an empty string when no email is known.
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", device.ApiToken);
            client.DefaultRequestHeaders.Add("X-Admin-Email", adminEmail ?? "");

            // For example, path "org/users" becomes {baseUrl}/api/sync/admin/org/users.
            var url = $"{baseUrl}/api/sync/admin/{path}";
            HttpResponseMessage response;
            // Any method other than GET is sent as a POST, and a null body is serialized as an
            // empty JSON object.
            if (method == HttpMethod.Get)
                response = await client.GetAsync(url);
            else
            {
                var content = new StringContent(
                    System.Text.Json.JsonSerializer.Serialize(body ?? new { }),
                    System.Text.Encoding.UTF8, "application/json");
                response = await client.PostAsync(url, content);
            }

            // The body is read before the status check so that error responses can supply their
            // own message.
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // The default message carries the numeric status, e.g. (403). If the body is a
                // JSON object with an "error" property, that text replaces it. Bodies that are not
                // JSON are ignored by the empty catch, and the raw body is still returned.
                var msg = $"The server returned an error ({(int)response.StatusCode}).";
                try
                {
                    var doc = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(json);
                    if (doc.TryGetProperty("error", out var e)) msg = e.GetString() ?? msg;
                }
                catch { }
                return (false, msg, json);
            }
            return (true, null, json);
        }
        catch (Exception ex)
        {
            // Failures while creating the client, sending the request or reading the response are
            // logged with the path and reported as unreachable, not thrown to the caller.
            _logger.LogWarning(ex, "Org admin API call {Path} failed", path);
            return (false, "Unable to reach the remote server.", null);
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageUsers")]
    public async Task<IActionResult> ApproveAccessRequest(int id, string role)
    {
        var currentUser = await _userManager.GetUserAsync(User);
        // The server resolves the request with the chosen role passed through unchanged. No local
        // account is created here.
        var (ok, error, json) = await CallOrgAdminApiAsync(HttpMethod.Post, "org/access-requests/resolve",
            currentUser?.Email, new { id, action = "approve", role });
        if (!ok)
        {
            TempData["ErrorMessage"] = "Could not approve the request: " + error;
            return RedirectToAction(nameof(UserList));
        }
        var emailSent = false;
        string? tempPassword = null;
        try
        {
            // Parsing is best effort: a bad body leaves emailSent false and tempPassword null,
            // which gives the plain "Request approved." message.
            using var doc = System.Text.Json.JsonDocument.Parse(json!);
            emailSent = doc.RootElement.TryGetProperty("emailSent", out var es) && es.ValueKind == System.Text.Json.JsonValueKind.True;
            if (doc.RootElement.TryGetProperty("tempPassword", out var tp) && tp.ValueKind == System.Text.Json.JsonValueKind.String)
                tempPassword = tp.GetString();
        }
        catch { }

        // emailSent takes precedence even if a temporary password was also returned. Otherwise the
        // password is shown to the admin on the redirected page.
        TempData["SuccessMessage"] = emailSent
            ? "Request approved — the user was emailed a temporary password. Their account appears on each device after they first sign in there."
            : tempPassword != null
                ? "Request approved, but the email could not be sent. Temporary password: " + tempPassword + " — please pass it to the user securely."
                : "Request approved.";
        return RedirectToAction(nameof(UserList));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageUsers")]
    public async Task<IActionResult> RejectAccessRequest(int id)
    {
        var currentUser = await _userManager.GetUserAsync(User);
        var (ok, error, _) = await CallOrgAdminApiAsync(HttpMethod.Post, "org/access-requests/resolve",
            currentUser?.Email, new { id, action = "reject" });
        // ok chooses both the TempData key and the message text.
        TempData[ok ? "SuccessMessage" : "ErrorMessage"] = ok ? "Request rejected." : "Could not reject the request: " + error;
        return RedirectToAction(nameof(UserList));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageUsers")]
    public async Task<IActionResult> SetUserActive(string email, bool active)
    {
        var currentUser = await _userManager.GetUserAsync(User);
        // The server is updated first, and the local copy is touched only after it accepts the
        // change, so a failure leaves local data as it was.
        var (ok, error, _) = await CallOrgAdminApiAsync(HttpMethod.Post, "org/manage-user",
            currentUser?.Email, new { email, action = "set-active", isActive = active });
        if (!ok)
        {
            TempData["ErrorMessage"] = $"Could not update {email}: {error}";
            return RedirectToAction(nameof(UserList));
        }
        // Only an account with this email on this device is updated; other devices are not touched
        // here.
        var localUser = await _userManager.FindByEmailAsync(email);
        if (localUser is not null)
        {
            localUser.IsActive = active;
            await _userManager.UpdateAsync(localUser);
        }
        TempData["SuccessMessage"] = $"{email} {(active ? "activated" : "deactivated")}.";
        return RedirectToAction(nameof(UserList));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageUsers")]
    public async Task<IActionResult> SetUserRole(string email, string role)
    {
        var currentUser = await _userManager.GetUserAsync(User);
        var (ok, error, _) = await CallOrgAdminApiAsync(HttpMethod.Post, "org/manage-user",
            currentUser?.Email, new { email, action = "set-role", role });
        if (!ok)
        {
            TempData["ErrorMessage"] = $"Could not change role for {email}: {error}";
            return RedirectToAction(nameof(UserList));
        }
        // Best effort: mirror the change on any local copy of this account so
        // this device's own views stay consistent without waiting for its
        // next sync.
        var localUser = await _userManager.FindByEmailAsync(email);
        if (localUser is not null)
        {
            // Only the four standard roles are replaced, and other roles are kept. For example,
            // {Manager, CustomRole_5} set to User ends as {User, CustomRole_5}.
            var standardRoles = new[] { "SystemAdmin", "OrganizationAdmin", "Manager", "User" };
            var currentRoles = await _userManager.GetRolesAsync(localUser);
            var toRemove = currentRoles.Where(r => standardRoles.Contains(r)).ToList();
            if (toRemove.Any())
                await _userManager.RemoveFromRolesAsync(localUser, toRemove);
            await _userManager.AddToRoleAsync(localUser, role);
        }
        TempData["SuccessMessage"] = $"{email} is now {role}. Their other devices pick this up at their next sign-in.";
        return RedirectToAction(nameof(UserList));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageUsers")]
    public async Task<IActionResult> ResetUserPassword(string email)
    {
        var currentUser = await _userManager.GetUserAsync(User);
        // This follows the same pattern as ApproveAccessRequest: the server performs the reset and
        // reports whether it emailed a temporary password or returned one.
        var (ok, error, json) = await CallOrgAdminApiAsync(HttpMethod.Post, "org/manage-user",
            currentUser?.Email, new { email, action = "reset-password" });
        if (!ok)
        {
            TempData["ErrorMessage"] = $"Could not reset password for {email}: {error}";
            return RedirectToAction(nameof(UserList));
        }
        var emailSent = false;
        string? tempPassword = null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json!);
            emailSent = doc.RootElement.TryGetProperty("emailSent", out var es) && es.ValueKind == System.Text.Json.JsonValueKind.True;
            if (doc.RootElement.TryGetProperty("tempPassword", out var tp) && tp.ValueKind == System.Text.Json.JsonValueKind.String)
                tempPassword = tp.GetString();
        }
        catch { }

        // The email outcome wins over a returned password, and a missing or unparsable body gives
        // the plain message.
        TempData["SuccessMessage"] = emailSent
            ? $"Password reset — a temporary password was emailed to {email}."
            : tempPassword != null
                ? $"Password reset, but the email could not be sent. Temporary password: {tempPassword} — please pass it on securely."
                : $"Password reset for {email}.";
        return RedirectToAction(nameof(UserList));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageUsers")]
    public async Task<IActionResult> ToggleUserStatus(string userId)
    {
        // This works only on the local database, by user id, without calling the remote server.
        var user = await _userManager.FindByIdAsync(userId);
        if (user == null)
        {
            return NotFound();
        }

        var currentUser = await _userManager.GetUserAsync(User);
        // A caller who is not a SystemAdmin can toggle only users in their own organization, and
        // never a SystemAdmin account.
        var isSystemAdmin = await _userManager.IsInRoleAsync(currentUser, "SystemAdmin");

        // Verify that the user being toggled is in the same organization as the current user.
        if (!isSystemAdmin && user.OrganizationId != currentUser!.OrganizationId)
        {
            return Forbid();
        }

        // Explicitly prevent toggling the SystemAdmin account
        bool isUserSystemAdmin = await _userManager.IsInRoleAsync(user, "SystemAdmin");
        if (!isSystemAdmin && isUserSystemAdmin)
        {
            return Forbid();
        }

        // The stored value is flipped, not set to a target, so repeating the same submission
        // alternates the state.
        user.IsActive = !user.IsActive;
        await _userManager.UpdateAsync(user);

        return RedirectToAction(nameof(UserList));
    }
}

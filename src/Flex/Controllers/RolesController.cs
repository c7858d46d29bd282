/*
 * Serves the pages that list, create, edit and delete custom roles for one organization, and that
 * assign its users to them, next to fixed built-in roles taken from FlexRoles. Each action first
 * loads the signed-in user and redirects to the login page when there is none. Every custom-role
 * lookup filters on that user's OrganizationId, so an id from another organization gets NotFound.
 * A custom role lives in two places: a CustomRoles row whose permission list is stored as JSON,
 * and an Identity role named "CustomRole_" plus the row id, which holds the user memberships.
 * GetAvailablePermissions limits which permissions the current user may grant.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using System.Text.Json;

namespace Flex.Controllers;

/// <summary>
/// Controller for managing custom roles
/// </summary>
[Authorize(Policy = "ManageUsers")]
public class RolesController : Controller
{
    /// <summary>
    /// Used for the CustomRoles table and for listing an organization's users; role memberships go
    /// through _userManager and _roleManager instead.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly RoleManager<IdentityRole> _roleManager;
    private readonly ILogger<RolesController> _logger;

    public RolesController(
        ApplicationDbContext context,
        UserManager<ApplicationUser> userManager,
        RoleManager<IdentityRole> roleManager,
        ILogger<RolesController> logger)
    {
        _context = context;
        _userManager = userManager;
        _roleManager = roleManager;
        _logger = logger;
    }

    /// <summary>
    /// Display list of all roles (built-in and custom)
    /// </summary>
    public async Task<IActionResult> Index()
    {
        // GetUserAsync maps the request's claims principal to an ApplicationUser and returns null
        // when no stored user matches. The redirect below keeps later code from reading
        // OrganizationId on null.
        var currentUser = await _userManager.GetUserAsync(User);
        if (currentUser == null)
        {
            return RedirectToAction("Login", "Account");
        }

        // Get built-in roles
        var builtInRolesWithPermissions = new List<RoleViewModel>();
        // Built-in roles are not stored per organization: names come from FlexRoles.AllRoles and
        // permissions from FlexRoles.DefaultPermissions, and the same entries are built for every
        // user.
        foreach (var roleName in FlexRoles.AllRoles)
        {
            builtInRolesWithPermissions.Add(new RoleViewModel
            {
                Name = roleName,
                Description = GetRoleDescription(roleName),
                Permissions = FlexRoles.DefaultPermissions[roleName].ToList(),
                IsBuiltIn = true
            });
        }

        // Get custom roles for current organization
        var customRolesVm = new List<RoleViewModel>();
        // Any failure while reading CustomRoles leaves customRolesVm empty. The page then still
        // renders the built-in roles, with the message below in TempData.
        try
        {
            var customRoles = await _context.CustomRoles
                .Where(r => r.OrganizationId == currentUser.OrganizationId)
                .OrderBy(r => r.Name)
                .ToListAsync();

            // Each row's PermissionsJson is parsed on its own. A null or empty string, or the JSON
            // literal null, gives an empty list. Malformed JSON is logged and also gives an empty
            // list, so one bad row does not hide the other roles.
            customRolesVm = customRoles.Select(r =>
            {
                var permissions = new List<string>();
                try
                {
                    if (!string.IsNullOrEmpty(r.PermissionsJson))
                    {
                        permissions = JsonSerializer.Deserialize<List<string>>(r.PermissionsJson) ?? new List<string>();
                    }
                }
                catch
                {
                    // If deserialization fails, leave permissions as empty list
                    permissions = new List<string>();
                    _logger.LogWarning($"Failed to deserialize permissions for role {r.Id}: {r.PermissionsJson}");
                }
                
                return new RoleViewModel
                {
                    Id = r.Id,
                    Name = r.Name,
                    Description = r.Description ?? "",
                    Permissions = permissions,
                    IsBuiltIn = false,
                    OrganizationId = r.OrganizationId
                };
            }).ToList();
        }
        catch (Exception ex)
        {
            // If CustomRoles table doesn't exist, just show built-in roles
            _logger.LogError(ex, "Error retrieving custom roles. The CustomRoles table may not exist yet. Please run database migrations.");
            TempData["ErrorMessage"] = "The custom roles feature requires a database update. Please run 'dotnet ef database update' to apply migrations.";
        }

        // Built-in roles come first in FlexRoles.AllRoles order, then custom roles sorted by name,
        // as one list for the view.
        var allRoles = builtInRolesWithPermissions.Concat(customRolesVm).ToList();
        // The permission set follows the user's highest role, as ranked in
        // GetAvailablePermissions; the two flags are looked up separately for the view.
        ViewBag.AllPermissions = GetAvailablePermissions(currentUser);
        ViewBag.IsSystemAdmin = await _userManager.IsInRoleAsync(currentUser, "SystemAdmin");
        ViewBag.IsOrgAdmin = await _userManager.IsInRoleAsync(currentUser, "OrganizationAdmin");

        return View(allRoles);
    }

    /// <summary>
    /// Show form for creating a new custom role
    /// </summary>
    public async Task<IActionResult> Create()
    {
        var currentUser = await _userManager.GetUserAsync(User);
        if (currentUser == null)
        {
            return RedirectToAction("Login", "Account");
        }

        // Only permissions this user may grant become checkboxes, all unchecked; GetPermissionName
        // supplies the label.
        var availablePermissions = GetAvailablePermissions(currentUser);
        var createVm = new CreateRoleViewModel
        {
            AvailablePermissions = availablePermissions.Select(p => new CheckboxItem
            {
                Id = p,
                Name = GetPermissionName(p),
                IsChecked = false
            }).ToList()
        };

        return View(createVm);
    }

    /// <summary>
    /// Create new custom role
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateRoleViewModel model)
    {
        var currentUser = await _userManager.GetUserAsync(User);
        if (currentUser == null)
        {
            return RedirectToAction("Login", "Account");
        }

        // The allowed set is recomputed on the server from the user's roles, not taken from the
        // posted checkbox list, whose ids and ticks come from the client. For example, an
        // OrganizationAdmin who posts "ManageRoles" as checked gets a model error, because their
        // list lacks ManageRoles.
        var availablePermissions = GetAvailablePermissions(currentUser);
        
        // Collect the checked permissions
        var selectedPermissions = model.AvailablePermissions
            .Where(p => p.IsChecked)
            .Select(p => p.Id)
            .ToList();
        
        // Validate that organization admin is not assigning permissions they don't have
        foreach (var permission in selectedPermissions)
        {
            if (!availablePermissions.Contains(permission))
            {
                ModelState.AddModelError("", $"You don't have access to assign the permission: {permission}");
            }
        }

        // This is false when the permission check above added an error, or when model binding
        // recorded errors for the posted model.
        if (ModelState.IsValid)
        {
            // Check if name already exists
            var existingCustomRole = await _context.CustomRoles
                .AnyAsync(r => r.Name.ToLower() == model.Name.ToLower() && r.OrganizationId == currentUser.OrganizationId);
            
            // Names are compared without regard to case through ToLower, against this
            // organization's custom roles and against every built-in name. For example, "manager"
            // clashes with the built-in "Manager", while another organization may reuse any custom
            // name.
            var isBuiltInRole = FlexRoles.AllRoles.Any(r => r.ToLower() == model.Name.ToLower());

            if (existingCustomRole || isBuiltInRole)
            {
                ModelState.AddModelError("Name", "A role with this name already exists.");
                // The checkbox list is rebuilt from the server's allowed permissions with the
                // user's ticks kept, so the redisplayed form offers no permission the user may not
                // grant.
                model.AvailablePermissions = availablePermissions.Select(p => new CheckboxItem
                {
                    Id = p,
                    Name = GetPermissionName(p),
                    IsChecked = selectedPermissions.Contains(p)
                }).ToList();
                return View(model);
            }

            // Permissions and PermissionsJson are set from the same selected list; Index reads
            // roles back only through PermissionsJson.
            var customRole = new CustomRole
            {
                Name = model.Name,
                Description = model.Description ?? "",
                OrganizationId = currentUser.OrganizationId,
                CreatedById = currentUser.Id,
                Permissions = selectedPermissions,
                PermissionsJson = "[]"
            };
            
            // Serialize permissions
            customRole.PermissionsJson = JsonSerializer.Serialize(selectedPermissions);

            _context.CustomRoles.Add(customRole);
            // Saving first makes the database assign customRole.Id, which the Identity role name
            // embeds. For example, id 7 gives "CustomRole_7".
            await _context.SaveChangesAsync();

            // Create ASP.NET Identity role for this custom role
            var identityRoleName = $"CustomRole_{customRole.Id}";
            var identityRole = new IdentityRole(identityRoleName);
            // If this Identity role is absent later, the AssignUsers post creates it before
            // changing memberships.
            await _roleManager.CreateAsync(identityRole);

            _logger.LogInformation($"Custom role {model.Name} (ID: {customRole.Id}) created by user {currentUser.UserName}");

            return RedirectToAction("Index");
        }

        // Repopulate available permissions
        model.AvailablePermissions = availablePermissions.Select(p => new CheckboxItem
        {
            Id = p,
            Name = GetPermissionName(p),
            IsChecked = selectedPermissions.Contains(p)
        }).ToList();

        return View(model);
    }

    /// <summary>
    /// Show custom role edit form
    /// </summary>
    public async Task<IActionResult> Edit(int id)
    {
        var currentUser = await _userManager.GetUserAsync(User);
        if (currentUser == null)
        {
            return RedirectToAction("Login", "Account");
        }

        // Matching on both id and organization makes a role of another organization look the same
        // as a missing one.
        var customRole = await _context.CustomRoles
            .FirstOrDefaultAsync(r => r.Id == id && r.OrganizationId == currentUser.OrganizationId);

        if (customRole == null)
        {
            return NotFound();
        }

        var availablePermissions = GetAvailablePermissions(currentUser);
        // Boxes are ticked for permissions in customRole.Permissions that the current user may
        // also grant. A stored permission outside the user's own list does not appear on the form,
        // and saving the form replaces the stored list with only what was ticked.
        var editVm = new EditRoleViewModel
        {
            Id = customRole.Id,
            Name = customRole.Name,
            Description = customRole.Description,
            AvailablePermissions = availablePermissions.Select(p => new CheckboxItem
            {
                Id = p,
                Name = GetPermissionName(p),
                IsChecked = customRole.Permissions.Contains(p)
            }).ToList()
        };

        return View(editVm);
    }

    /// <summary>
    /// Update custom role
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(int id, EditRoleViewModel model)
    {
        var currentUser = await _userManager.GetUserAsync(User);
        if (currentUser == null)
        {
            return RedirectToAction("Login", "Account");
        }

        // The role is loaded before any validation, so a foreign or unknown id returns NotFound
        // even when the form is invalid.
        var customRole = await _context.CustomRoles
            .FirstOrDefaultAsync(r => r.Id == id && r.OrganizationId == currentUser.OrganizationId);

        if (customRole == null)
        {
            return NotFound();
        }

        var availablePermissions = GetAvailablePermissions(currentUser);
        
        // Collect the checked permissions
        var selectedPermissions = model.AvailablePermissions
            .Where(p => p.IsChecked)
            .Select(p => p.Id)
            .ToList();
        
        // Validate that organization admin is not assigning permissions they don't have
        foreach (var permission in selectedPermissions)
        {
            if (!availablePermissions.Contains(permission))
            {
                ModelState.AddModelError("", $"You don't have access to assign the permission: {permission}");
            }
        }

        // The checks match Create, except that the duplicate query skips this role's own id.
        // Keeping the same name, or changing only its case, therefore passes, while a built-in
        // name is still rejected.
        if (ModelState.IsValid)
        {
            // Check if name is taken by another custom role in the same organization
            var existingCustomRole = await _context.CustomRoles
                .AnyAsync(r => r.Name.ToLower() == model.Name.ToLower() && r.OrganizationId == currentUser.OrganizationId && r.Id != id);
            
            var isBuiltInRole = FlexRoles.AllRoles.Any(r => r.ToLower() == model.Name.ToLower());

            if (existingCustomRole || isBuiltInRole)
            {
                ModelState.AddModelError("Name", "A role with this name already exists.");
                model.AvailablePermissions = availablePermissions.Select(p => new CheckboxItem
                {
                    Id = p,
                    Name = GetPermissionName(p),
                    IsChecked = selectedPermissions.Contains(p)
                }).ToList();
                return View(model);
            }

            customRole.Name = model.Name;
            customRole.Description = model.Description ?? "";
            customRole.Permissions = selectedPermissions;
            // Both forms of the list are rewritten together so Permissions and PermissionsJson
            // hold the same values.
            customRole.PermissionsJson = JsonSerializer.Serialize(selectedPermissions);

            // The Identity role name depends only on the id, so a rename needs no Identity change
            // and existing memberships carry over.
            _context.Update(customRole);
            await _context.SaveChangesAsync();

            _logger.LogInformation($"Custom role {model.Name} (ID: {customRole.Id}) updated by user {currentUser.UserName}");

            return RedirectToAction("Index");
        }

        model.AvailablePermissions = availablePermissions.Select(p => new CheckboxItem
        {
            Id = p,
            Name = GetPermissionName(p),
            IsChecked = selectedPermissions.Contains(p)
        }).ToList();

        return View(model);
    }

    /// <summary>
    /// Show custom role delete confirmation
    /// </summary>
    public async Task<IActionResult> Delete(int id)
    {
        var currentUser = await _userManager.GetUserAsync(User);
        if (currentUser == null)
        {
            return RedirectToAction("Login", "Account");
        }

        // The confirmation view receives the CustomRole entity itself rather than a view model.
        var customRole = await _context.CustomRoles
            .FirstOrDefaultAsync(r => r.Id == id && r.OrganizationId == currentUser.OrganizationId);

        if (customRole == null)
        {
            return NotFound();
        }

        return View(customRole);
    }

    /// <summary>
    /// Confirm custom role deletion
    /// </summary>
    [HttpPost, ActionName("Delete")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteConfirmed(int id)
    {
        var currentUser = await _userManager.GetUserAsync(User);
        if (currentUser == null)
        {
            return RedirectToAction("Login", "Account");
        }

        var customRole = await _context.CustomRoles
            .FirstOrDefaultAsync(r => r.Id == id && r.OrganizationId == currentUser.OrganizationId);

        if (customRole == null)
        {
            return NotFound();
        }

        // Remove from all users first
        var identityRoleName = $"CustomRole_{customRole.Id}";
        // The role is taken apart in order: first each member is removed from the Identity role,
        // then the Identity role is deleted if it is found, and last the CustomRoles row is
        // deleted. A missing Identity role is skipped rather than treated as an error.
        var usersInRole = await _userManager.GetUsersInRoleAsync(identityRoleName);
        foreach (var user in usersInRole)
        {
            await _userManager.RemoveFromRoleAsync(user, identityRoleName);
        }

        // Delete the ASP.NET Identity role
        var identityRole = await _roleManager.FindByNameAsync(identityRoleName);
        if (identityRole != null)
        {
            await _roleManager.DeleteAsync(identityRole);
        }

        // Delete the custom role from database
        _context.CustomRoles.Remove(customRole);
        await _context.SaveChangesAsync();

        // Name and Id are still readable here because the removed entity stays in memory after
        // SaveChangesAsync.
        _logger.LogInformation($"Custom role {customRole.Name} (ID: {customRole.Id}) deleted by user {currentUser.UserName}");

        return RedirectToAction("Index");
    }

    /// <summary>
    /// Assign users to a custom role
    /// </summary>
    public async Task<IActionResult> AssignUsers(int id)
    {
        var currentUser = await _userManager.GetUserAsync(User);
        if (currentUser == null)
        {
            return RedirectToAction("Login", "Account");
        }

        var customRole = await _context.CustomRoles
            .FirstOrDefaultAsync(r => r.Id == id && r.OrganizationId == currentUser.OrganizationId);

        if (customRole == null)
        {
            return NotFound();
        }

        // Get all active users in the same organization
        var organizationUsers = await _context.Users
            .Where(u => u.OrganizationId == currentUser.OrganizationId && u.IsActive)
            .OrderBy(u => u.LastName)
            .ThenBy(u => u.FirstName)
            .ToListAsync();

        // Get users already in this role
        var identityRoleName = $"CustomRole_{customRole.Id}";
        // Only active users of this organization are listed, sorted by last name and then first
        // name. Each one is ticked when it is already a member of the Identity role.
        var usersInRole = await _userManager.GetUsersInRoleAsync(identityRoleName);
        // A HashSet gives a direct membership test for each listed user.
        var usersInRoleIds = usersInRole.Select(u => u.Id).ToHashSet();

        var assignVm = new AssignUsersToRoleViewModel
        {
            RoleId = customRole.Id,
            RoleName = customRole.Name,
            Users = organizationUsers.Select(u => new UserRoleAssignment
            {
                UserId = u.Id,
                UserName = $"{u.FirstName} {u.LastName} ({u.Email})",
                IsAssigned = usersInRoleIds.Contains(u.Id)
            }).ToList()
        };

        return View(assignVm);
    }

    /// <summary>
    /// Assign/unassign users to custom role
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> AssignUsers(int id, AssignUsersToRoleViewModel model)
    {
        var currentUser = await _userManager.GetUserAsync(User);
        if (currentUser == null)
        {
            return RedirectToAction("Login", "Account");
        }

        var customRole = await _context.CustomRoles
            .FirstOrDefaultAsync(r => r.Id == id && r.OrganizationId == currentUser.OrganizationId);

        if (customRole == null)
        {
            return NotFound();
        }

        var identityRoleName = $"CustomRole_{customRole.Id}";

        // Ensure the Identity role exists
        var roleExists = await _roleManager.RoleExistsAsync(identityRoleName);
        // Creating the Identity role when absent lets assignment work for a custom role whose
        // Identity role was never made or has been removed.
        if (!roleExists)
        {
            var identityRole = new IdentityRole(identityRoleName);
            await _roleManager.CreateAsync(identityRole);
        }

        // Get users currently in this role
        var usersInRole = await _userManager.GetUsersInRoleAsync(identityRoleName);
        // This snapshot of current members is compared with each posted entry, so Identity is
        // called only for changes. A ticked non-member is added, an unticked member is removed,
        // and any other case is left alone. For example, posting A unticked and B ticked, with
        // only A a member, removes A and adds B.
        var usersInRoleIds = usersInRole.Select(u => u.Id).ToHashSet();

        // Update role assignments
        var selectedUserIds = model.Users.Where(u => u.IsAssigned).Select(u => u.UserId).ToHashSet();

        foreach (var assignment in model.Users)
        {
            // Each posted user id is reloaded and checked against the caller's organization,
            // because the posted list can name any id. Unknown ids and users from other
            // organizations are skipped without an error.
            var user = await _userManager.FindByIdAsync(assignment.UserId);
            if (user == null || user.OrganizationId != currentUser.OrganizationId)
            {
                // Skip users that don't exist or aren't in the same organization
                continue;
            }

            if (assignment.IsAssigned && !usersInRoleIds.Contains(assignment.UserId))
            {
                // Assign user to role
                await _userManager.AddToRoleAsync(user, identityRoleName);
                _logger.LogInformation($"User {user.UserName} added to custom role {customRole.Name}");
            }
            else if (!assignment.IsAssigned && usersInRoleIds.Contains(assignment.UserId))
            {
                // Remove user from role
                await _userManager.RemoveFromRoleAsync(user, identityRoleName);
                _logger.LogInformation($"User {user.UserName} removed from custom role {customRole.Name}");
            }
        }

        return RedirectToAction("Index");
    }

    #region Helper Methods

    /// <summary>
    /// Gives descriptions for the four built-in role names; any other name gets "Custom role".
    /// </summary>
    private string GetRoleDescription(string roleName)
    {
        return roleName switch
        {
            "SystemAdmin" => "Full system access with all permissions",
            "OrganizationAdmin" => "Organization administrator with user and content management",
            "Manager" => "Manager with inventory and location management access",
            "User" => "Basic user with view-only access",
            _ => "Custom role"
        };
    }

    /// <summary>
    /// Gives display labels for known permission ids; an unknown id is shown unchanged.
    /// </summary>
    private string GetPermissionName(string permission)
    {
        return permission switch
        {
            "ManageUsers" => "Manage Users",
            "ManageRoles" => "Manage Roles",
            "ManageOrganizations" => "Manage Organizations",
            "ManageInventory" => "Manage Inventory",
            "ViewInventory" => "View Inventory",
            "ManageLocations" => "Manage Locations",
            "ManageTransfers" => "Manage Transfers",
            _ => permission
        };
    }

    /// <summary>
    /// Checks roles from highest to lowest and returns the list for the first match. A user who is
    /// both OrganizationAdmin and Manager therefore gets the OrganizationAdmin list. Only
    /// SystemAdmin receives ManageRoles and ManageOrganizations.
    /// </summary>
    private List<string> GetAvailablePermissions(ApplicationUser user)
    {
        if (_userManager.IsInRoleAsync(user, "SystemAdmin").GetAwaiter().GetResult())
        {
            return new List<string>
            {
                "ManageUsers",
                "ManageRoles",
                "ManageOrganizations",
                "ManageInventory",
                "ViewInventory",
                "ManageLocations",
                "ManageTransfers"
            };
        }

        if (_userManager.IsInRoleAsync(user, "OrganizationAdmin").GetAwaiter().GetResult())
        {
            return new List<string>
            {
                "ManageUsers",
                "ManageInventory",
                "ViewInventory",
                "ManageLocations",
                "ManageTransfers"
            };
        }

        if (_userManager.IsInRoleAsync(user, "Manager").GetAwaiter().GetResult())
        {
            return new List<string>
            {
                "ManageInventory",
                "ViewInventory",
                "ManageLocations",
                "ManageTransfers"
            };
        }

        // A user in none of the three roles may grant only ViewInventory.
        return new List<string>
        {
            "ViewInventory"
        };
    }

    #endregion
}

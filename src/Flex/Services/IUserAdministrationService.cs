using Flex.Models;
using Flex.ViewModels.Users;

namespace Flex.Services;

/// <summary>
/// Server-backed user administration for one organization: every change goes to the sync server
/// first and is then mirrored into this device's database. See <see cref="UserAdministrationService"/>.
/// </summary>
public interface IUserAdministrationService
{
    Task<ApplicationUser?> FindInOrganizationAsync(int organizationId, string userId, CancellationToken ct = default);

    Task<IReadOnlyList<ApplicationUser>> ListInOrganizationAsync(int organizationId, bool includeInactive, CancellationToken ct = default);

    Task<UserRoleInfo> GetRoleInfoAsync(ApplicationUser user, CancellationToken ct = default);

    Task<UserAdminResult> CreateUserAsync(ApplicationUser actor, CreateOrgUserRequest request, IReadOnlyCollection<string>? keyPermissions, CancellationToken ct = default);

    Task<UserAdminResult> ChangeEmailByIdAsync(ApplicationUser actor, string userId, string newEmail, IReadOnlyCollection<string>? keyPermissions, CancellationToken ct = default);

    Task<UserAdminResult> UpdateUserAsync(ApplicationUser actor, string userId, UpdateOrgUserRequest request, IReadOnlyCollection<string>? keyPermissions, CancellationToken ct = default);
}

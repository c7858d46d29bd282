namespace Flex.Services;

/// <summary>
/// Compute services that need only the signed-in user's name — never an
/// organization — depend on this instead of MVC's ICurrentUserService, whose
/// UserOrganization member is unavailable (returns null) outside an MVC
/// request. The primary implementation, CurrentUserAccessor, reads
/// IHttpContextAccessor directly; a non-MVC host with its own identity source
/// can supply its own implementation.
/// </summary>
public interface ICurrentUserAccessor
{
    /// <summary>The signed-in user's name, or null if unavailable.</summary>
    string UserName { get; }
}

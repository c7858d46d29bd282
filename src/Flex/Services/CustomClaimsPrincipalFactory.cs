using Flex.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using System.Security.Claims;

namespace Flex.Services;

/// <summary>
/// Custom claims principal factory that includes OrganizationId in the authentication claims
/// </summary>
public class CustomClaimsPrincipalFactory : UserClaimsPrincipalFactory<ApplicationUser, IdentityRole>
{
    public CustomClaimsPrincipalFactory(
        UserManager<ApplicationUser> userManager,
        RoleManager<IdentityRole> roleManager,
        IOptions<IdentityOptions> optionsAccessor)
        : base(userManager, roleManager, optionsAccessor)
    {
    }

    /// <summary>
    /// Runs when the sign-in cookie is built, so a change to the user's organization shows up only
    /// after the claims are regenerated, for example at the next sign-in.
    /// </summary>
    protected override async Task<ClaimsIdentity> GenerateClaimsAsync(ApplicationUser user)
    {
        // The base claims (id, name, roles) are kept and the organization claim is added to them.
        var identity = await base.GenerateClaimsAsync(user);

        // Add OrganizationId claim directly from the user object
        identity.AddClaim(new Claim("OrganizationId", user.OrganizationId.ToString()));

        return identity;
    }
}

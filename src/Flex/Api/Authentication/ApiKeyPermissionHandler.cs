using Flex.Services;
using Microsoft.AspNetCore.Authorization;

namespace Flex.Api.Authentication;

/// <summary>
/// Meets a <see cref="PermissionRequirement"/> only for an authenticated "ApiKey" identity that
/// holds the required permission as a `Permission` claim.
/// </summary>
public sealed class ApiKeyPermissionHandler : AuthorizationHandler<PermissionRequirement>
{
    /// <inheritdoc />
    protected override Task HandleRequirementAsync(
        AuthorizationHandlerContext context,
        PermissionRequirement requirement)
    {
        // Only an identity from the "ApiKey" scheme counts, so a permission claim from another
        // scheme never satisfies the requirement.
        foreach (var identity in context.User.Identities)
        {
            if (identity.IsAuthenticated
                && string.Equals(identity.AuthenticationType, "ApiKey", StringComparison.Ordinal)
                && identity.HasClaim("Permission", requirement.Permission))
            {
                // The requirement is never failed explicitly, so other handlers may still satisfy
                // it.
                context.Succeed(requirement);
                break;
            }
        }

        return Task.CompletedTask;
    }
}

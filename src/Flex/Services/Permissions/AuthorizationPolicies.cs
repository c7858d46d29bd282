namespace Flex.Services.Permissions;

/// <summary>
/// Names of the permission policies the start registers, for [Authorize(Policy = ...)].
/// </summary>
public static class AuthorizationPolicies
{
    public const string ManageTemplates = "ManageTemplates";
}

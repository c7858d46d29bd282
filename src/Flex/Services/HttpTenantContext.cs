using System.Security.Claims;

namespace Flex.Services;

/// <summary>
/// Tenant context resolved from the authenticated user's claims.
/// </summary>
/// <remarks>
/// The claim used is <c>OrganizationId</c>, holding the organization's primary key.
/// </remarks>
public sealed class HttpTenantContext : ITenantContext
{
    // Sentinel OrganizationId that matches no real organization (OrganizationId
    // is 1-based). Used when an authenticated user has no usable claim.
    public const int NoTenant = -1;

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<HttpTenantContext> _logger;
    private bool _resolved;
    private int? _organizationId;
    private bool _isSystemAdmin;

    public HttpTenantContext(IHttpContextAccessor httpContextAccessor, ILogger<HttpTenantContext> logger)
    {
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    public int? OrganizationId
    {
        get { Resolve(); return _organizationId; }
    }

    public bool IsSystemAdmin
    {
        get { Resolve(); return _isSystemAdmin; }
    }

    /// <summary>
    /// Claims are read once and cached for the life of this instance. Later changes to the user
    /// during the same scope are not seen.
    /// </summary>
    private void Resolve()
    {
        if (_resolved)
        {
            return;
        }

        var user = _httpContextAccessor.HttpContext?.User;
        // Unauthenticated calls return before _resolved is set, so each access checks again. This
        // lets a user who signs in later in the same scope be picked up.
        if (user?.Identity?.IsAuthenticated != true)
        {
            // No HttpContext or unauthenticated: no tenant constraint applies.
            _organizationId = null;
            _isSystemAdmin = false;
            return;
        }

        _isSystemAdmin = user.IsInRole("SystemAdmin");
        _organizationId = ReadOrganizationClaim(user);

        // A SystemAdmin without a claim keeps a null OrganizationId, meaning no organization
        // constraint applies.
        if (_organizationId is null && !_isSystemAdmin)
        {
            _logger.LogWarning(
                "Tenant scoping: authenticated user {UserId} has no usable {ClaimType} claim; queries are scoped to no organization until they sign in again",
                user.FindFirstValue(ClaimTypes.NameIdentifier), OrganizationIdClaimType);
            // A non-SystemAdmin with no usable tenant claim is scoped to no organization.
            _organizationId = NoTenant;
        }

        _resolved = true;
    }

    // Claim type holding the user's organization id.
    public const string OrganizationIdClaimType = "OrganizationId";

    private static int? ReadOrganizationClaim(ClaimsPrincipal user)
    {
        var raw = user.FindFirst(OrganizationIdClaimType)?.Value;
        // A missing, non-numeric, zero or negative value all count as no claim.
        return int.TryParse(raw, out var id) && id > 0 ? id : null;
    }
}

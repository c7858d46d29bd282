/*
 * Exposes the current organization id, which may be null, and a system-admin flag.
 */
namespace Flex.Services;

public interface ITenantContext
{
    int? OrganizationId { get; }
    bool IsSystemAdmin { get; }
}

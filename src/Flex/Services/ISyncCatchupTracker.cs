namespace Flex.Services;

/// <summary>
/// Records which organizations still need a post-sync inventory catchup sweep — the
/// inefficiency half of the migrate-duplicate restart. Adoption
/// stamps a version marker here; the next server tick drains it and merges duplicate child
/// links after the session's tenant context has cleared.
/// </summary>
public interface ISyncCatchupTracker
{
    /// <summary>
    /// Records a version marker with the entity types it touched. Pending work is later drained per
    /// organization.
    /// </summary>
    void MarkPending(string versionMarker, IEnumerable<string> entityTypes);

    /// <summary>Markers still awaiting a catchup for one organization, oldest first.</summary>
    List<string> GetPendingForOrganization(int organizationId);

    /// <summary>
    /// Called once an organization's catchup sweep finishes.
    /// </summary>
    void MarkOrganizationComplete(int organizationId);
}

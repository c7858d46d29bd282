namespace Flex.Services
{
    /// <summary>
    /// Queue of org syncs that skipped a version marker because the org was busy
    /// (multi-office courtesy queue). Safe in-memory: a restart at most loses a reminder.
    /// </summary>
    public interface ISyncCatchupTracker
    {
        /// <summary>
        /// Records a version marker with the entity types it touched so busy organizations can
        /// catch up later; the queue is in memory, so a restart can lose it.
        /// </summary>
        void MarkPending(string versionMarker, IEnumerable<string> entityTypes);

        /// <summary>Markers to reconcile = pending minus seen (batch convention).</summary>
        List<string> GetPendingForOrganization(int organizationId);

        /// <summary>Called after a version-marked batch commits with ResolvedOk.</summary>
        void MarkOrganizationComplete(int organizationId);
    }
}

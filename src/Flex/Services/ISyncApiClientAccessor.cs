namespace Flex.Services;

/// <summary>
/// Plural sync-API client CREATION (no disposal, no URL resolution) — the bridge
/// split toward OutboundHttpGateway. The outbound sync pull (download + sync-complete
/// confirm) and the one-shot full-snapshot fetch create their HttpClients through here;
/// both callers keep their EXISTING per-call using client management.
/// </summary>
public interface ISyncApiClientAccessor
{
    /// <summary>
    /// A bounded client for GETs that go through <see cref="SyncApiClientHandle.GetAsync"/>
    /// (the sync pull download), else null — the SAME two gates:
    /// the data flag off (sync never ran — no client at all) and
    /// InternalNetwork when enabled but the peer cannot be located (BAT shape:
    /// skip until discovery / per-request override supplies a URL).
    /// </summary>
    /// <param name="timeout">Handle timeout override (the full snapshot's 5-minute limit; default keeps the sync pull's 30s).</param>
    SyncApiClientHandle? TryCreate(TimeSpan? timeout = null);
}

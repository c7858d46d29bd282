namespace Flex.Services
{
    /// <summary>
    /// Constructs a synced-instance API client for the org then holding offline sync work.
    /// Transport comes from <see cref="Flex.ExternalServices.PaymentSettingsHelper.GetSyncApiTransport"/>
    /// (Development = single-instance); <see cref="TryCreate"/> returns null there.
    /// </summary>
    public interface ISyncApiClientAccessor
    {
        /// <summary>
        /// Returns null when sync transport is unavailable, for example on a single-instance setup;
        /// callers must handle null. A null timeout leaves the timeout to the handle.
        /// </summary>
        SyncApiClientHandle? TryCreate(TimeSpan? timeout = null);
    }
}

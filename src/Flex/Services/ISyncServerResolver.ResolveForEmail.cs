namespace Flex.Services
{
    /// <summary>Resolution of which synced instance hosts an email's organization.</summary>
    public interface ISyncServerResolver
    {
        /// <summary>The host's SyncApiUrl when the email resolves to an organization on the OTHER
        /// instance; null when it belongs here, is unknown, or remote mode is off.</summary>
        Task<string?> ResolveForEmailAsync(string email, CancellationToken cancellationToken = default);
    }
}

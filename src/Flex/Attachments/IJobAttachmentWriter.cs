namespace Flex.Attachments
{
    /// <summary>
    /// Writes, deletes and publishes a job's attachment bytes in the attachment store, keyed by
    /// organization and sync id.
    /// </summary>
    public interface IJobAttachmentWriter
    {
        /// <summary>
        /// The organization and sync id key the stored bytes. Delete and PublishAsync take the same
        /// organization, sync id and extension to name the entry.
        /// </summary>
        System.Threading.Tasks.Task SaveAsync(
            int organizationId,
            System.Guid syncId,
            string extension,
            byte[] bytes,
            System.Threading.CancellationToken cancellationToken = default);

        void Delete(int organizationId, System.Guid syncId, string extension);

        /// <summary>
        /// Uploads a saved attachment to the parent store. Returns Uploaded, Queued (deferred, kept
        /// locally) or Rejected.
        /// </summary>
        System.Threading.Tasks.Task<AttachmentPublishOutcome> PublishAsync(
            int organizationId,
            System.Guid syncId,
            string extension,
            System.Threading.CancellationToken cancellationToken = default);
    }

}

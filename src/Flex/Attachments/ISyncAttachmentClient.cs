namespace Flex.Attachments
{
    /// <summary>
    /// Attachment transfer over the sync API. A download that cannot settle the question
    /// says so, rather than conflating "the server does not have it" with "the server did
    /// not answer".
    /// </summary>
    public interface ISyncAttachmentClient
    {
        /// <summary>
        /// Returns Ok with bytes, NotFound when the server answered that it has nothing usable, or
        /// Unavailable when no answer settles it.
        /// </summary>
        System.Threading.Tasks.Task<SyncAttachmentDownload> DownloadAsync(
            System.Guid syncId,
            System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// Upload half, over the same route the download uses. Outcome statuses, not
        /// exceptions.
        /// </summary>
        System.Threading.Tasks.Task<SyncAttachmentUploadStatus> UploadAsync(
            System.Guid syncId,
            string extension,
            byte[] bytes,
            System.Threading.CancellationToken cancellationToken = default);
    }

    public enum SyncAttachmentStatus
    {
        /// <summary>
        /// Only an Ok download carries Bytes and ContentType.
        /// </summary>
        Ok = 0,

        /// <summary>
        /// The server holds nothing usable for the id.
        /// </summary>
        NotFound = 1,

        /// <summary>
        /// Transport failed, or the API refused for another
        /// reason.
        /// </summary>
        Unavailable = 2,
    }

    /// <summary>
    /// Outcome of one upload attempt.
    /// </summary>
    public enum SyncAttachmentUploadStatus
    {
        /// <summary>
        /// Only an HTTP 200 answer maps to Uploaded.
        /// </summary>
        Uploaded = 0,

        /// <summary>
        /// 404 from the route.
        /// </summary>
        NotFound = 1,

        /// <summary>
        /// 400/415/413, or a request refused before sending.
        /// </summary>
        Rejected = 2,

        /// <summary>
        /// Transport failed, or the API answered otherwise.
        /// </summary>
        Unavailable = 3,
    }
}

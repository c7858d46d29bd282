/*
 * Result of publishing a saved attachment: uploaded, deferred locally, or refused.
 */
namespace Flex.Attachments
{
    public enum AttachmentPublishOutcome
    {
        Uploaded = 0,
        Queued = 1,
        Rejected = 2,
    }
}

using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// Looks up a stored job attachment of an organization by its sync id and file extension.
/// </summary>
public interface IJobAttachmentStore
{
    /// <summary>
    /// Lookup is scoped by organizationId, and null is returned when nothing matches.
    /// </summary>
    Task<JobAttachmentResult?> GetAsync(
        int organizationId,
        Guid syncId,
        string extension,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads up to <paramref name="max"/> saved attachments whose publish was deferred, oldest first, and
    /// returns how many settled (uploaded, or refused for good); the others stay pending.
    /// </summary>
    Task<int> UploadPendingAsync(int max, CancellationToken cancellationToken = default);
}

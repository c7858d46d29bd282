using System.ComponentModel.DataAnnotations;

namespace Flex.Attachments;

/// <summary>
/// Async result of <c>TenantSyncFileStore.OpenForDownloadAsync</c>. <see cref="Status"/> is
/// <see cref="SyncAttachmentStatus.Found"/> only when the stored context resolved: the id matched,
/// the application owns or shares the owning object, and the stored device path names a real file.
/// <see cref="ContentType"/> is carried separately on Found so the endpoint can set it as a
/// response header before copying the bytes.
/// </summary>
public sealed class SyncAttachmentDownload
{
    /// <summary>
    /// Shared instances. They are init-only, so no caller can change their status or bytes.
    /// </summary>
    public static SyncAttachmentDownload Unavailable { get; } = new() { Status = SyncAttachmentStatus.Unavailable };
    public static SyncAttachmentDownload NotFound { get; } = new() { Status = SyncAttachmentStatus.NotFound };

    public SyncAttachmentStatus Status { get; init; }
    /// <summary>
    /// Defaults to an empty array, so non-Found results carry zero bytes instead of null.
    /// </summary>
    public byte[] Bytes { get; init; } = Array.Empty<byte>();
    /// <summary>
    /// Set only on Found; it is null on the shared Unavailable and NotFound instances.
    /// </summary>
    public string? ContentType { get; init; }
}

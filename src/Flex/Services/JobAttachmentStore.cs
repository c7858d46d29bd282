/*
 * Caches job-sync photos on local disk and saves new ones, with ISyncAttachmentClient as the
 * remote side. Reads try disk first, then download and copy the result to disk. Writes save the
 * file locally, and publishing uploads it, leaving a marker beside it when the upload is neither
 * accepted nor rejected. UploadPendingAsync later walks those markers and calls PublishAsync again
 * for each. GetAsync and PathOf build the same root/organizationId/syncId.ext path, so saved
 * photos are served by GetAsync.
 */
using Flex.Attachments;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Outcome of <see cref="IJobAttachmentStore.GetAsync"/>. <see cref="SyncAttachmentStatus.Ok"/> carries
/// the image bytes and content type.
/// </summary>
public sealed class JobAttachmentResult
{
    public SyncAttachmentStatus Status { get; init; }
    public byte[] Bytes { get; init; } = Array.Empty<byte>();
    public string ContentType { get; init; } = "application/octet-stream";
}

/// <summary>
/// Disk-cached proxy for job-sync photos. Each image lives at
/// <c>{root}/{organizationId}/{syncId:D}.{ext}</c> and is fetched from the sync client once — a cache hit
/// is served from disk with no call upstream, so browsing a job's evidence doesn't re-download photos.
/// It is also the writer of new photos: they are saved at the same path and published to the sync client;
/// a publish that can't settle now leaves a <c>.pending</c> marker beside the file, retried by
/// <see cref="UploadPendingAsync"/>.
/// </summary>
public sealed class JobAttachmentStore : IJobAttachmentStore, IJobAttachmentWriter
{
    /// <summary>
    /// A marker is named after its image file plus this suffix, such as root/42/{guid}.jpg.pending,
    /// which is how UploadPendingAsync recovers the image path.
    /// </summary>
    private const string PendingSuffix = ".pending";

    private readonly ISyncAttachmentClient _client;
    private readonly ILogger<JobAttachmentStore> _logger;
    private readonly string _rootPath;

    public JobAttachmentStore(ISyncAttachmentClient client, ILogger<JobAttachmentStore> logger)
        : this(client, logger, DefaultRootPath())
    {
    }

    public JobAttachmentStore(ISyncAttachmentClient client, ILogger<JobAttachmentStore> logger, string rootPath)
    {
        _client = client;
        _logger = logger;
        _rootPath = rootPath;
    }

    public static string DefaultRootPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Flex", "attachments");

    /// <summary>Content type for the supported image formats (<c>jpg</c>/<c>png</c>).</summary>
    public static string ContentTypeFor(string extension) => AttachmentPaths.NormaliseExtension(extension) switch
    {
        "jpg" => "image/jpeg",
        "png" => "image/png",
        _ => "application/octet-stream",
    };

    public async Task<JobAttachmentResult> GetAsync(
        int organizationId, Guid syncId, string extension, CancellationToken cancellationToken = default)
    {
        // An empty id, or an extension that normalises to null, is reported as NotFound without
        // touching disk or the client.
        var ext = AttachmentPaths.NormaliseExtension(extension);
        if (syncId == Guid.Empty || ext is null)
        {
            return new JobAttachmentResult { Status = SyncAttachmentStatus.NotFound };
        }

        var contentType = ContentTypeFor(ext);
        var cachePath = Path.Combine(_rootPath, organizationId.ToString(), $"{syncId:D}.{ext}");

        // A zero-length cached file or a failed read is not served; control falls through to a
        // fresh download.
        if (File.Exists(cachePath))
        {
            try
            {
                var cached = await File.ReadAllBytesAsync(cachePath, cancellationToken);
                if (cached.Length > 0)
                {
                    return new JobAttachmentResult { Status = SyncAttachmentStatus.Ok, Bytes = cached, ContentType = contentType };
                }
            }
            catch (IOException ex)
            {
                _logger.LogDebug(ex, "Attachment cache read failed for {Path}; refetching", cachePath);
            }
        }

        var download = await _client.DownloadAsync(syncId, cancellationToken);
        if (download.Status != SyncAttachmentStatus.Ok)
        {
            return new JobAttachmentResult { Status = download.Status };
        }

        // Best-effort write-through; a read-only or full disk just means the next request refetches.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
            // Writing to a .tmp file and then moving it over the cache path means a reader never
            // sees a half-written image.
            var tmp = cachePath + ".tmp";
            await File.WriteAllBytesAsync(tmp, download.Bytes, cancellationToken);
            File.Move(tmp, cachePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "Attachment cache write failed for {Path}", cachePath);
        }

        return new JobAttachmentResult { Status = SyncAttachmentStatus.Ok, Bytes = download.Bytes, ContentType = contentType };
    }

    private string PathOf(int organizationId, Guid syncId, string extension) =>
        Path.Combine(_rootPath, organizationId.ToString(), $"{syncId:D}.{AttachmentPaths.NormaliseExtension(extension)}");

    public async Task SaveAsync(int organizationId, Guid syncId, string extension, byte[] bytes, CancellationToken cancellationToken = default)
    {
        var path = PathOf(organizationId, syncId, extension);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // This is the same temp-then-move write as the cache fill, and it replaces any existing
        // image for that id.
        await File.WriteAllBytesAsync(path + ".tmp", bytes, cancellationToken);
        File.Move(path + ".tmp", path, overwrite: true);
    }

    public void Delete(int organizationId, Guid syncId, string extension)
    {
        var path = PathOf(organizationId, syncId, extension);
        // The pending marker is removed first, so a later UploadPendingAsync run won't pick up an
        // image that is being deleted.
        File.Delete(path + PendingSuffix);
        File.Delete(path);
    }

    public async Task<AttachmentPublishOutcome> PublishAsync(int organizationId, Guid syncId, string extension, CancellationToken cancellationToken = default)
    {
        var path = PathOf(organizationId, syncId, extension);
        // Only a file already saved under PathOf can be published; a missing file counts as
        // Rejected without calling the client.
        if (!File.Exists(path)) return AttachmentPublishOutcome.Rejected;
        var status = await _client.UploadAsync(syncId, extension, await File.ReadAllBytesAsync(path, cancellationToken), cancellationToken);
        // Uploaded and Rejected are final, so the marker is cleared. Every other status is treated
        // as retryable and yields Queued.
        if (status is SyncAttachmentUploadStatus.Uploaded or SyncAttachmentUploadStatus.Rejected)
        {
            File.Delete(path + PendingSuffix);
            return status == SyncAttachmentUploadStatus.Uploaded ? AttachmentPublishOutcome.Uploaded : AttachmentPublishOutcome.Rejected;
        }
        // The marker is written with CancellationToken.None, so a cancellation during the upload
        // still records the retry. Rewriting the marker refreshes its write time, which sends it
        // to the back of the retry order.
        await File.WriteAllTextAsync(path + PendingSuffix, DateTime.UtcNow.ToString("o"), CancellationToken.None);
        return AttachmentPublishOutcome.Queued;
    }

    public async Task<int> UploadPendingAsync(int max, CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(_rootPath)) return 0;
        var settled = 0;
        // Markers are taken oldest first, at most max of them per call.
        var pending = Directory.EnumerateFiles(_rootPath, "*" + PendingSuffix, SearchOption.AllDirectories)
            .OrderBy(File.GetLastWriteTimeUtc).Take(max).ToList();
        foreach (var marker in pending)
        {
            // For marker root/42/{guid}.jpg.pending this gives path root/42/{guid}.jpg, name
            // {guid}, organization 42 and extension .jpg.
            var path = marker[..^PendingSuffix.Length];
            var name = Path.GetFileNameWithoutExtension(path);
            if (!int.TryParse(Path.GetFileName(Path.GetDirectoryName(path)), out var organizationId)
                || !Guid.TryParse(name, out var syncId) || !File.Exists(path))
            {
                // A marker whose folder isn't a number, whose name isn't a Guid, or whose image is
                // gone can never be published, so it is dropped and counted as settled.
                File.Delete(marker);
                settled++;
                continue;
            }
            var outcome = await PublishAsync(organizationId, syncId, Path.GetExtension(path), cancellationToken);
            // The return value counts markers resolved in this run, not only successful uploads;
            // rejected uploads count too.
            if (outcome != AttachmentPublishOutcome.Queued) settled++;
        }
        return settled;
    }
}

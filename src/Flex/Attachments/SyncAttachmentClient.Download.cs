using Microsoft.Extensions.Logging;
using System.Net;
using Flex.Services;

namespace Flex.Attachments;

/// <summary>
/// Outcome of one download. Three states because "not found" and "nothing to
/// ask" are NOT the same thing: a 404 is an authoritative answer worth
/// remembering, "nothing to ask" is not an answer at all and must be retried.
/// </summary>
public enum SyncAttachmentStatus
{
    /// <remarks>200 and a body that passed the size check.</remarks>
    Ok,
    /// <remarks>
    /// 404 from the API for a well-formed syncId, or a body that failed the
    /// size check.
    /// </remarks>
    NotFound,
    /// <remarks>
    /// No usable path: no sync registration or endpoint, an error status,
    /// timeout or connection failure.
    /// </remarks>
    Unavailable,
}

/// <summary>
/// One download outcome. Mirrors InvoiceEmailResult: value bytes so the caller
/// owns redirect vs. stream (the API's job).
/// </summary>
public sealed class SyncAttachmentDownload
{
    /// <summary>
    /// Check Status first; Bytes is empty unless it is Ok.
    /// </summary>
    public SyncAttachmentStatus Status { get; init; }
    /// <summary>
    /// Never null, so callers can read Length without a null check.
    /// </summary>
    public byte[] Bytes { get; init; } = Array.Empty<byte>();
    public string? ContentType { get; init; }

    /// <summary>
    /// Shared instances; init-only properties keep them safe to reuse.
    /// </summary>
    public static SyncAttachmentDownload Unavailable { get; } = new() { Status = SyncAttachmentStatus.Unavailable };
    public static SyncAttachmentDownload NotFound { get; } = new() { Status = SyncAttachmentStatus.NotFound };
}

/// <summary>
/// Downloads a job description's picture from the site's sync API.
/// </summary>
public interface ISyncAttachmentClient
{
    /// <summary>
    /// Never reports a failure by throwing for a failed download; caller cancellation is the
    /// exception and still propagates.
    /// </summary>
    Task<SyncAttachmentDownload> DownloadAsync(Guid syncId, CancellationToken cancellationToken = default);
}

/// <inheritdoc />
public sealed class SyncAttachmentClient : ISyncAttachmentClient
{
    /// <summary>
    /// How long a single download may take before it is reported as unavailable.
    /// </summary>
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Supplies a fresh client and base url on each call.
    /// </summary>
    private readonly ISyncApiClientAccessor _clientAccessor;
    private readonly ILogger<SyncAttachmentClient> _logger;

    public SyncAttachmentClient(
        ISyncApiClientAccessor clientAccessor,
        ILogger<SyncAttachmentClient> logger)
    {
        _clientAccessor = clientAccessor;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<SyncAttachmentDownload> DownloadAsync(Guid syncId, CancellationToken cancellationToken = default)
    {
        // No request is made; an empty id counts as a definite miss, not as unavailable.
        if (syncId == Guid.Empty)
            return SyncAttachmentDownload.NotFound;

        // Re-read every request: the sync registration may be created between
        // opening a job and viewing the photo again.
        var handle = _clientAccessor.TryCreate(DownloadTimeout);
        // The finally block disposes the handle on every return path.
        try
        {
            // Unavailable, not NotFound, so the caller retries later instead of caching a miss.
            if (handle is null)
            {
                _logger.LogDebug(
                    "Attachment {SyncId}: no sync registration/endpoint — unavailable", syncId);
                return SyncAttachmentDownload.Unavailable;
            }

            // The D form matches the keys that TryParse produces.
            var path = AttachmentPaths.SyncApiRouteTemplate.Replace("{syncId}", syncId.ToString("D"));
            try
            {
                // The response is disposed at the end of the block once the bytes have been copied
                // out.
                using var response = await handle.Client.GetAsync(
                    handle.BaseUrl + path, cancellationToken);

                // An authoritative miss, checked before the general failure path.
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return SyncAttachmentDownload.NotFound;

                // Any other error is temporary: reported as Unavailable, not NotFound.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning(
                        "Attachment {SyncId}: sync API returned {Status}",
                        syncId, (int)response.StatusCode);
                    return SyncAttachmentDownload.Unavailable;
                }

                // The whole body is read into memory; the size is checked afterwards.
                var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                // Matches the server's own re-check so a misbehaving endpoint
                // can never push an oversized body into the cache or the browser.
                if (bytes.Length == 0 || bytes.Length > AttachmentPaths.MaxSizeBytes)
                {
                    _logger.LogWarning(
                        "Attachment {SyncId}: rejected body of {Length} bytes",
                        syncId, (long)bytes.Length);
                    // A zero-length or oversized body is reported as NotFound so it is not retried
                    // or cached.
                    return SyncAttachmentDownload.NotFound;
                }

                return new SyncAttachmentDownload
                {
                    Status = SyncAttachmentStatus.Ok,
                    Bytes = bytes,
                    ContentType = response.Content.Headers.ContentType?.MediaType
                };
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Reached only when the token did not fire, so the cancellation came from the
                // timeout; a caller cancel still propagates.
                _logger.LogDebug("Attachment {SyncId}: sync API timed out", syncId);
                return SyncAttachmentDownload.Unavailable;
            }
            catch (HttpRequestException ex)
            {
                // Connection failures are treated as temporary.
                _logger.LogDebug(ex, "Attachment {SyncId}: sync API unreachable", syncId);
                return SyncAttachmentDownload.Unavailable;
            }
        }
        finally
        {
            // The handle may be null when TryCreate returns none.
            handle?.Dispose();
        }
    }
}

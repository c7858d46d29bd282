/*
 * Moves attachment bytes to and from the sync API route /api/sync/attachments/{id} and maps HTTP
 * outcomes to status values instead of throwing. Each call asks the accessor for a fresh client
 * with its own timeout: 30 seconds down and 2 minutes up. The client is disposed on return. A null
 * handle means no endpoint and yields Unavailable. Downloads map 404 and bodies outside 1 byte to
 * 10 MiB to NotFound, and other failures to Unavailable. Uploads are checked locally first, then
 * 200 is Uploaded, 404 NotFound, 400/413/415 Rejected, and anything else Unavailable. Timeouts and
 * transport errors become Unavailable, while a caller's own cancellation still propagates.
 */
using System;
using System.Net;
using System.Net.Http;
using Microsoft.Extensions.Logging;

namespace Flex.Attachments
{
    /// <summary>
    /// Downloads and uploads attachment bytes over the sync API and maps the
    /// HTTP outcome to a status instead of throwing.
    /// </summary>
    public sealed class SyncAttachmentClient : ISyncAttachmentClient
    {
        /// <summary>
        /// Handed to the accessor when the download client is built. When it expires, the result is
        /// an OperationCanceledException with the caller's token unset, which becomes Unavailable.
        /// </summary>
        private static readonly System.TimeSpan DownloadTimeout =
            System.TimeSpan.FromSeconds(30);

        /// <summary>
        /// Longer per-call limit for uploads, whose body can reach MaximumAttachmentBytes.
        /// </summary>
        private static readonly System.TimeSpan UploadTimeout =
            System.TimeSpan.FromMinutes(2);

        /// <summary>
        /// Largest attachment body accepted in either direction (10 MiB).
        /// </summary>
        private const long MaximumAttachmentBytes = 10L * 1024 * 1024;

        /// <summary>
        /// Source of per-call HTTP clients; TryCreate returns null when no sync registration or
        /// endpoint is available.
        /// </summary>
        private readonly Flex.Services.ISyncApiClientAccessor _clientAccessor;
        private readonly Microsoft.Extensions.Logging.ILogger<SyncAttachmentClient> _logger;

        public SyncAttachmentClient(
            Flex.Services.ISyncApiClientAccessor clientAccessor,
            Microsoft.Extensions.Logging.ILogger<SyncAttachmentClient> logger)
        {
            _clientAccessor = clientAccessor;
            _logger = logger;
        }

        public async System.Threading.Tasks.Task<SyncAttachmentDownload> DownloadAsync(
            System.Guid syncId,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // An empty id is answered as NotFound without creating a client or touching the
            // network.
            if (syncId == System.Guid.Empty)
            {
                return SyncAttachmentDownload.NotFound;
            }

            // One client per call: a shared client's Timeout is
            // read up front, so it could not carry this call's
            // own timeout.
            using var handle = _clientAccessor.TryCreate(DownloadTimeout);

            // A missing client is reported as Unavailable, not NotFound, so the lack of an
            // endpoint is never read as the server lacking the attachment.
            if (handle == null)
            {
                _logger.LogDebug(
                    "Attachment {SyncId}: no sync registration/endpoint — unavailable",
                    syncId);
                return SyncAttachmentDownload.Unavailable;
            }

            // The id goes in its hyphenated D form and is appended directly to the handle's
            // BaseUrl.
            var route = "/api/sync/attachments/{syncId}"
                .Replace("{syncId}", syncId.ToString("D"));

            try
            {
                using var response =
                    await handle.Client.GetAsync(handle.BaseUrl + route, cancellationToken);

                // 404 is the only status read as "the server does not have it"; it is tested
                // before the general success check.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return SyncAttachmentDownload.NotFound;
                }

                // Any other non-success status, such as 401 or 500, counts as no answer rather
                // than as missing.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning(
                        "Attachment {SyncId}: sync API returned {Status}",
                        syncId, (int)response.StatusCode);
                    return SyncAttachmentDownload.Unavailable;
                }

                // The whole body is read into memory before its size is checked.
                var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);

                // An empty or oversized body is not kept in memory
                // as an attachment.
                if (body.Length == 0 || body.Length > MaximumAttachmentBytes)
                {
                    _logger.LogWarning(
                        "Attachment {SyncId}: rejected body of {Length} bytes",
                        syncId, body.LongLength);
                    // Empty or oversized bodies come back as NotFound, not Unavailable; for
                    // example, a body of 10,485,761 bytes (one over 10 MiB) lands here.
                    return SyncAttachmentDownload.NotFound;
                }

                // Success carries the bytes and the bare media type from Content-Type, or null
                // when that header is absent.
                return new SyncAttachmentDownload
                {
                    Status = SyncAttachmentStatus.Ok,
                    Bytes = body,
                    ContentType = response.Content.Headers.ContentType?.MediaType,
                };
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Only a cancellation that did not come from the caller's token reaches this
                // point, which means the client's own timeout. A caller's cancellation passes the
                // filter by and propagates.
                _logger.LogDebug(
                    "Attachment {SyncId}: sync API timed out", syncId);
                return SyncAttachmentDownload.Unavailable;
            }
            catch (HttpRequestException ex)
            {
                // Connection and protocol failures are logged at debug level and reported as
                // Unavailable.
                _logger.LogDebug(
                    ex, "Attachment {SyncId}: sync API unreachable", syncId);
                return SyncAttachmentDownload.Unavailable;
            }
        }

        public async System.Threading.Tasks.Task<SyncAttachmentUploadStatus> UploadAsync(
            System.Guid syncId,
            string extension,
            byte[] bytes,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // A request that cannot be valid never leaves the site.
            var normalisedExtension = AttachmentPaths.NormaliseExtension(extension);
            // Rejected covers an empty id, an extension the normaliser returns null for, a null or
            // empty array, and anything over 10,485,760 bytes. None of these cases creates a
            // client.
            if (syncId == System.Guid.Empty
                || normalisedExtension == null
                || bytes == null
                || bytes.Length == 0
                || bytes.Length > MaximumAttachmentBytes)
            {
                return SyncAttachmentUploadStatus.Rejected;
            }

            // One client per call for the reason the download
            // gives: a shared client's Timeout is read up front.
            using var handle = _clientAccessor.TryCreate(UploadTimeout);

            // Unavailable here, unlike Rejected, leaves the upload open to a later attempt.
            if (handle == null)
            {
                _logger.LogDebug(
                    "Attachment {SyncId}: no sync registration/endpoint — upload deferred",
                    syncId);
                return SyncAttachmentUploadStatus.Unavailable;
            }

            var route = "/api/sync/attachments/{syncId}"
                .Replace("{syncId}", syncId.ToString("D"));

            try
            {
                // Both the content and the response are disposed when the method returns.
                using var content = new ByteArrayContent(bytes);
                // "png" is sent as image/png, and every other accepted extension is sent as
                // image/jpeg.
                content.Headers.ContentType =
                    new System.Net.Http.Headers.MediaTypeHeaderValue(
                        normalisedExtension == "png" ? "image/png" : "image/jpeg");

                using var response =
                    await handle.Client.PostAsync(
                        handle.BaseUrl + route, content, cancellationToken);

                switch (response.StatusCode)
                {
                    // Only 200 counts as Uploaded; another 2xx such as 201 or 204 falls to the
                    // default branch as Unavailable.
                    case HttpStatusCode.OK:
                        return SyncAttachmentUploadStatus.Uploaded;
                    // 404 from the route passes through as NotFound, separate from the final
                    // refusals below.
                    case HttpStatusCode.NotFound:
                        return SyncAttachmentUploadStatus.NotFound;
                    case HttpStatusCode.BadRequest:
                    case HttpStatusCode.RequestEntityTooLarge:
                    case HttpStatusCode.UnsupportedMediaType:
                        // Final: retrying the same request
                        // cannot succeed.
                        _logger.LogWarning(
                            "Attachment {SyncId}: sync API refused the upload ({Status})",
                            syncId, (int)response.StatusCode);
                        return SyncAttachmentUploadStatus.Rejected;
                    // Every remaining status, including 401, 403 and 5xx, is reported as
                    // Unavailable rather than as a final refusal.
                    default:
                        _logger.LogWarning(
                            "Attachment {SyncId}: sync API returned {Status} on upload",
                            syncId, (int)response.StatusCode);
                        return SyncAttachmentUploadStatus.Unavailable;
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The same filter as in the download applies, so only the client's own timeout
                // lands here.
                _logger.LogDebug(
                    "Attachment {SyncId}: upload timed out", syncId);
                return SyncAttachmentUploadStatus.Unavailable;
            }
            catch (HttpRequestException ex)
            {
                _logger.LogDebug(
                    ex, "Attachment {SyncId}: sync API unreachable for upload", syncId);
                return SyncAttachmentUploadStatus.Unavailable;
            }
        }
    }
}

/*
 * Wraps `IJobPhotoService` as four MCP tools (list, get, add and delete job photos) and maps the
 * service's results and status codes to MCP replies or `McpException` messages. Every call checks
 * a permission first, and every call passes the caller's organization or principal to the service.
 * The two write tools also resolve an actor for attribution. `AddJobPhoto` first runs
 * `DecodeImage`, which strips an optional data-URL prefix, bounds the text length and the decoded
 * size, and returns exactly the decoded bytes. `GetJobPhoto` returns a JSON metadata block and,
 * when requested and present, an image block. The two `ToMcp` overloads give listed, fetched and
 * newly added photos the same `McpJobPhoto` shape.
 */
using System.ComponentModel;
using System.Text.Json;
using Flex.Services;
using Flex.ViewModels.Jobs;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>
/// Job photos through the same service the web app's camera button and the field app's photo upload use, so a photo added or
/// deleted here is a Photo entry on the job's timeline (picked up by the next sync of every phone), scoped to the caller's
/// organization by its key, and attributed to its creator.
/// </summary>
[McpServerToolType]
public sealed class JobPhotoTools(IMcpCallerContext caller, IJobPhotoService photos)
{
    /// <summary>Message when uploaded bytes are not JPEG or PNG (the REST upload answers 415 for this).</summary>
    public const string UnsupportedTypeMessage = "Only JPEG and PNG photos are supported (the REST API answers 415 for this).";

    /// <summary>Message when uploaded bytes are larger than 10 MB (the REST upload answers 413 for this).</summary>
    public const string TooLargeMessage = "The photo is larger than 10 MB (the REST API answers 413 for this).";

    /// <summary>Longest base64 text accepted; anything longer is refused before decoding so a human paste cannot run away.</summary>
    public static readonly long MaxBase64Length = 14400450L;

    /// <summary>
    /// Web defaults serialize the metadata block with camelCase names, such as `photo`,
    /// `imageIncluded` and `note`.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    [McpServerTool(Name = "list_job_photos", ReadOnly = true, OpenWorld = false)]
    [Description(
        "List a job's photos (Photo entries on its timeline - from the field app's camera, the web app or add_job_photo), newest " +
        "first. Signatures are not included. Requires ViewJobs. Use get_job_photo to see one.")]
    public async Task<IReadOnlyList<McpJobPhoto>> ListJobPhotos(
        [Description("Job id from list_jobs.")] int jobId, CancellationToken ct = default)
    {
        caller.RequirePermission("ViewJobs");
        // A null list from the service means the job does not exist, while an empty list means the
        // job has no photos.
        var photos_ = await photos.ListPhotosAsync(caller.OrganizationId, jobId, ct)
            ?? throw new McpException("The requested job does not exist.");
        return photos_.Select(ToMcp).ToList();
    }

    [McpServerTool(Name = "get_job_photo", ReadOnly = true, OpenWorld = false)]
    [Description(
        "Get one job photo: a JSON text block with its metadata (id, caption, attachmentName, contentType, createdAt, " +
        "createdByName) plus, when includeImage is true and the image is available, an image content block (base64 JPEG/PNG, up to " +
        "10 MB - about 13.4 MB encoded; pass includeImage=false for metadata only). A phone photo that has not synced yet comes " +
        "back without the image and says so. Requires ViewJobs.")]
    public async Task<CallToolResult> GetJobPhoto(
        [Description("Job id from list_jobs.")] int jobId,
        [Description("Photo id from list_job_photos.")] int photoId,
        [Description("When true (default), include the image itself; false returns metadata only.")] bool includeImage = true,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ViewJobs");
        // A null result covers both a missing job and a photo that does not belong to it; both
        // give the same message.
        var content = await photos.GetPhotoAsync(caller.OrganizationId, jobId, photoId, includeImage, ct)
            ?? throw new McpException("No such photo on this job.");

        var blocks = new List<ContentBlock>();
        string? note = null;
        // The note appears only when the image was requested but has no bytes. A metadata-only
        // request (`includeImage=false`) gets a null note.
        if (includeImage && !content.HasBytes)
        {
            note = "The image is not available on this server yet (a phone photo that has not synced, or storage is unreachable). Try again later.";
        }
        // `ImageIncluded` repeats the exact condition used below for adding the image block, so
        // the flag and the block list always agree.
        blocks.Add(new TextContentBlock { Text = JsonSerializer.Serialize(new { Photo = ToMcp(content.Info), ImageIncluded = includeImage && content.HasBytes, Note = note }, Json) });
        if (includeImage && content.HasBytes)
        {
            blocks.Add(ImageContentBlock.FromBytes(content.Bytes, content.Info.ContentType));
        }
        return new CallToolResult { Content = blocks };
    }

    [McpServerTool(Name = "add_job_photo", ReadOnly = false, OpenWorld = false)]
    [Description(
        "Attach a photo to a job; it appears on the job's timeline as a Photo entry, exactly as POST /api/v1/jobs/{id}/photos. Pass the image as base64 (a " +
        "data:image/...;base64, prefix is accepted). JPEG or PNG only (detected from the bytes), 1 byte to 10 MB. Requires ManageJobs; attributed to the API " +
        "key's creator. Not available on the demo sandbox. Not idempotent: calling twice adds two photos.")]
    public async Task<McpJobPhotoAdded> AddJobPhoto(
        [Description("Job id from list_jobs.")] int jobId,
        [Description("The image as base64 (standard alphabet), optionally prefixed with data:image/jpeg;base64, or data:image/png;base64,. At most 10 MB decoded.")] string imageBase64,
        [Description("Optional caption shown on the timeline (default 'Photo'), up to 2000 characters.")] string? caption = null,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManageJobs");
        // Decoding runs before the actor lookup and the service call, so malformed or oversized
        // input is refused without further work.
        var bytes = DecodeImage(imageBase64);
        var actor = await caller.RequireActorAsync(ct);

        var result = await photos.AddPhotoAsync(jobId, actor, caller.Principal, new JobPhotoUpload { Bytes = bytes, Caption = caption }, ct);
        // The `!` on `result.Update` assumes the service always supplies the update when it
        // reports `Added`. The REST size and type messages are reused so both surfaces read the
        // same.
        return result.Status switch
        {
            JobPhotoStatus.Added => new McpJobPhotoAdded(ToMcp(result.Update!), result.Publish.ToString()!),
            JobPhotoStatus.NotFound => throw new McpException("The requested job does not exist."),
            JobPhotoStatus.TooLarge => throw new McpException(TooLargeMessage),
            JobPhotoStatus.UnsupportedType => throw new McpException(UnsupportedTypeMessage),
            _ => throw new McpException(result.ErrorMessage ?? "The photo could not be added."),
        };
    }

    [McpServerTool(Name = "delete_job_photo", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description(
        "Delete a photo from a job, exactly as DELETE /api/v1/jobs/{id}/photos/{photoId}: the Photo entry and its image are removed from every up-to-date device " +
        "and an internal 'Photo removed' note is added to the timeline. Only photos can be deleted - signatures, notes and status changes answer 'No such photo'. " +
        "Requires ManageJobs; attributed to the API key's creator. Cannot be undone.")]
    public async Task<McpJobPhotoDeleted> DeleteJobPhoto(
        [Description("Job id from list_jobs.")] int jobId,
        [Description("Photo id from list_job_photos.")] int photoId,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManageJobs");
        var actor = await caller.RequireActorAsync(ct);

        var result = await photos.DeletePhotoAsync(jobId, photoId, actor, caller.Principal, ct);
        // If the service reports `Deleted` without a sync id, the reply carries `Guid.Empty`
        // instead of failing.
        return result.Status switch
        {
            JobPhotoDeleteStatus.Deleted => new McpJobPhotoDeleted(jobId, photoId, result.DeletedSyncId ?? Guid.Empty, "Photo deleted."),
            JobPhotoDeleteStatus.NotFound => throw new McpException("No such photo on this job."),
            _ => throw new McpException(result.ErrorMessage ?? "The photo could not be deleted."),
        };
    }

    /// <summary>
    /// Decodes a base64 image, optionally inside a data: URL. Refuses an over-long string before allocating for it and answers
    /// oversized bytes with the REST endpoint's 413 message.
    /// </summary>
    public static byte[] DecodeImage(string? imageBase64)
    {
        // A null argument becomes an empty string and is refused below as empty, not with a null
        // error.
        var value = imageBase64?.Trim() ?? string.Empty;
        if (value.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            // `;base64` is searched only in the header before the first comma. For
            // "data:image/png;base64,iVBOR…" the comma is at index 21 and `;base64` at index 14,
            // so everything after index 21 is decoded.
            var comma = value.IndexOf(',');
            if (comma < 0 || value.IndexOf(";base64", 0, comma, StringComparison.OrdinalIgnoreCase) < 0)
            {
                throw new McpException("imageBase64 is a data URL but not a base64 one; send data:image/jpeg;base64,<data>.");
            }
            value = value[(comma + 1)..];
        }
        if (value.Length == 0)
        {
            throw new McpException("imageBase64 is empty; send the photo's bytes as base64.");
        }
        // The length cap is checked before the buffer is allocated, so the allocation below is
        // bounded by `MaxBase64Length`.
        if (value.Length > MaxBase64Length)
        {
            throw new McpException(TooLargeMessage);
        }
        // Four base64 characters decode to three bytes; the extra 3 bytes of slack cover input
        // whose length is not a multiple of 4. For 8 characters the buffer is 8 / 4 * 3 + 3 = 9
        // bytes.
        var buffer = new byte[value.Length / 4 * 3 + 3];
        if (!Convert.TryFromBase64String(value, buffer, out var written))
        {
            throw new McpException("imageBase64 is not valid base64.");
        }
        // The 10485760-byte limit (10 × 1024 × 1024) matches the 10 MB in `TooLargeMessage`. It is
        // checked on the decoded count, because the text cap alone does not bound the decoded size
        // exactly.
        if (written > 10485760L)
        {
            throw new McpException(TooLargeMessage);
        }
        // This catches input that passes the length check but decodes to nothing. For example,
        // "data:image/png;base64, " leaves " " after the comma, which decodes to 0 bytes.
        if (written == 0)
        {
            throw new McpException("imageBase64 is empty; send the photo's bytes as base64.");
        }
        // Only the `written` bytes are copied out, so the buffer's slack never reaches the
        // service.
        return buffer.AsSpan(0, written).ToArray();
    }

    /// <summary>
    /// `SpecifyKind` marks the stored time as UTC without shifting it, so clients get an explicit
    /// UTC timestamp.
    /// </summary>
    private static McpJobPhoto ToMcp(JobPhotoInfo p) => new(
        p.Id, p.SyncId, p.JobId, p.Caption, p.AttachmentName, p.ContentType, DateTime.SpecifyKind(p.CreatedDate, DateTimeKind.Utc), p.CreatedByName);

    private static McpJobPhoto ToMcp(Models.JobUpdate u)
    {
        // The parse result is ignored; only the type it extracts is used to derive the content
        // type, matching how listed photos report theirs.
        Attachments.AttachmentPaths.TryParse(u.AttachmentUrl, out _, out var type);
        return new McpJobPhoto(
            u.Id, u.SyncId, u.JobId, u.Description, u.AttachmentName, JobPhotoInfo.ContentTypeFor(type),
            DateTime.SpecifyKind(u.CreatedDate, DateTimeKind.Utc), u.CreatedByName ?? u.CreatedBy);
    }
}

using System.Collections.Concurrent;
using System.Security.Claims;
using Flex.Attachments;
using Flex.Data;
using Flex.Extensions;
using Flex.Models;
using Flex.ViewModels.Jobs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Job photo attachments: a <see cref="JobUpdateType.Photo"/> JobUpdate on the job's timeline plus the bytes stored
/// through the attachment writer, then published best-effort.
///
/// <see cref="GetPhotoAsync"/>/<see cref="ListPhotosAsync"/> return null when the job or photo isn't in the caller's
/// organization.
/// </summary>
public sealed class JobPhotoService : IJobPhotoService
{
    public const int MaxCaptionLength = 2000;
    public const string DefaultDescription = "Photo";

    /// <summary>
    /// Upper bound on how long an upload waits for the inline publish of the new photo.
    /// </summary>
    private static readonly TimeSpan InlinePublishTimeout = TimeSpan.FromSeconds(15);

    private readonly ApplicationDbContext _db;
    private readonly IJobWorkflowService _workflow;
    private readonly IJobAttachmentWriter _writer;
    private readonly IExportAttachmentReader _reader;
    private readonly ILogger<JobPhotoService> _logger;

    public JobPhotoService(
        ApplicationDbContext db,
        IJobWorkflowService workflow,
        ILogger<JobPhotoService> logger,
        IJobAttachmentWriter? writer = null,
        IExportAttachmentReader? reader = null)
    {
        _db = db;
        _workflow = workflow;
        _logger = logger;
        // Either dependency may be absent. Without a writer, AddPhotoAsync reports Unavailable.
        // Without a reader, GetPhotoAsync returns empty bytes. Without a writer, DeletePhotoAsync
        // skips removing the file.
        _writer = writer!;
        _reader = reader!;
    }

    public async Task<JobPhotoResult> AddPhotoAsync(int jobId, ApplicationUser? actor, ClaimsPrincipal? caller, JobPhotoUpload upload, CancellationToken cancellationToken = default)
    {
        if (actor is null || caller is null || !caller.HasPermission("ManageJobs"))
            return JobPhotoResult.Fail(JobPhotoStatus.Forbidden, "You don't have permission to change jobs.");
        if (_writer is null) // no writer available: photos can't be stored
            return JobPhotoResult.Fail(JobPhotoStatus.Unavailable, "Photos can't be added here. (In the demo sandbox photos are switched off; the live demo accepts them.)");

        // Validate BEFORE persisting anything, so a rejected upload can never orphan bytes.
        var bytes = upload?.Bytes ?? Array.Empty<byte>();
        if (bytes.Length == 0)
            return JobPhotoResult.Fail(JobPhotoStatus.Invalid, "Choose a photo to upload.", "file");
        // The limit is 10 × 1024 × 1024 = 10,485,760 bytes, so an upload of exactly that size is
        // accepted.
        if (bytes.LongLength > 10L * 1024 * 1024)
            return JobPhotoResult.Fail(JobPhotoStatus.TooLarge, "The photo is larger than 10 MB.", "file");
        // The type is detected from the content bytes, not from any supplied file name; null means
        // the bytes aren't a recognized image.
        var extension = AttachmentPaths.DetectImageExtension(bytes);
        if (extension is null)
            return JobPhotoResult.Fail(JobPhotoStatus.UnsupportedType, "Only JPEG and PNG photos are supported.", "file");
        // The caption is trimmed before the length check, so surrounding whitespace doesn't count.
        // A whitespace-only caption becomes empty and falls back to DefaultDescription.
        var caption = upload!.Caption?.Trim();
        if (caption is not null && caption.Length > MaxCaptionLength)
            return JobPhotoResult.Fail(JobPhotoStatus.Invalid, $"The caption can be at most {MaxCaptionLength} characters.", "caption");

        // A job in another organization is reported as not found.
        var job = await _db.Jobs.AsNoTracking()
            .Where(j => j.Id == jobId && j.OrganizationId == actor.OrganizationId)
            .Select(j => new { j.Id, j.JobNumber })
            .FirstOrDefaultAsync(cancellationToken);
        if (job is null)
            return JobPhotoResult.Fail(JobPhotoStatus.NotFound, "Job not found.");

        var attachmentSyncId = Guid.NewGuid();
        var url = AttachmentPaths.BuildUrl(attachmentSyncId, extension);
        // The name has the form JobNumber-yyyyMMdd-HHmmss.ext in UTC, to the second. Two uploads
        // in the same second share a name, but each file is keyed by its own attachmentSyncId.
        var attachmentName = $"{job.JobNumber}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.{extension}";
        var description = string.IsNullOrEmpty(caption) ? DefaultDescription : caption!;

        // Bytes first: if the row insert/save fails after, the orphaned file is deleted below.
        await _writer.SaveAsync(actor.OrganizationId, attachmentSyncId, extension, bytes, cancellationToken);
        JobUpdate row;
        try
        {
            row = _workflow.AddJobUpdateAttachmentEntry(
                job.Id,
                JobUpdateType.Photo,
                description,
                actor.Email ?? actor.UserName ?? "",
                (actor.FirstName + " " + actor.LastName).Trim(),
                attachmentSyncId,
                url,
                attachmentName);
            // The save sits inside the try so that a failure here also removes the bytes already
            // written.
            await _db.SaveChangesAsync(cancellationToken);
        }
        catch
        {
            // The timeline row wasn't saved: remove the stored bytes so no file is left without a row.
            _writer.Delete(actor.OrganizationId, attachmentSyncId, extension);
            // The original exception reaches the caller after the cleanup.
            throw;
        }

        // Publish, bounded by InlinePublishTimeout; the saved photo is kept whatever the outcome.
        using var publishCts = new CancellationTokenSource(InlinePublishTimeout);
        // The row is already committed, so the outcome is only reported in the result and the log.
        var outcome = await _writer.PublishAsync(actor.OrganizationId, attachmentSyncId, extension, publishCts.Token);
        _logger.LogInformation(
            "Job {JobId}: photo {SyncId} added ({Bytes} bytes, {Ext}); sync API: {Outcome}",
            job.Id, attachmentSyncId, bytes.Length, extension, outcome);

        return new JobPhotoResult { Status = JobPhotoStatus.Added, Update = row, Publish = outcome };
    }

    public async Task<IReadOnlyList<JobPhotoInfo>?> ListPhotosAsync(int organizationId, int jobId, CancellationToken cancellationToken = default)
    {
        // This separate check lets an unknown or foreign job return null while a job with no
        // photos returns an empty list.
        if (!await _db.Jobs.AsNoTracking().AnyAsync(j => j.Id == jobId && j.OrganizationId == organizationId, cancellationToken))
            return null;
        // Newest first; Id breaks ties between entries with the same CreatedDate.
        var rows = await PhotoRows(organizationId, jobId).AsNoTracking()
            .OrderByDescending(u => u.CreatedDate).ThenByDescending(u => u.Id)
            .ToListAsync(cancellationToken);
        // Entries that ToInfo rejects are left out rather than failing the whole list.
        return rows.Select(ToInfo).Where(i => i is not null).Select(i => i!).ToList();
    }

    public async Task<JobPhotoContent?> GetPhotoAsync(int organizationId, int jobId, int photoId, bool includeBytes = true, CancellationToken cancellationToken = default)
    {
        var row = await PhotoRows(organizationId, jobId).AsNoTracking().FirstOrDefaultAsync(u => u.Id == photoId, cancellationToken);
        var info = row is null ? null : ToInfo(row);
        if (info is null)
            return null;
        byte[]? bytes = null;
        // If bytes aren't requested or can't be read, Bytes is an empty array, never null.
        if (includeBytes && _reader is not null)
            bytes = await _reader.ReadAsync(organizationId, info.SyncId, info.Extension, cancellationToken);
        return new JobPhotoContent { Info = info, Bytes = bytes ?? Array.Empty<byte>() };
    }

    public async Task<JobPhotoDeleteResult> DeletePhotoAsync(int jobId, int photoId, ApplicationUser? actor, ClaimsPrincipal? caller, CancellationToken cancellationToken = default)
    {
        if (actor is null || caller is null || !caller.HasPermission("ManageJobs"))
            return JobPhotoDeleteResult.Fail(JobPhotoDeleteStatus.Forbidden, "You don't have permission to change jobs.");

        // A photo in another organization, or one that no longer exists, is reported as not found.
        var row = await PhotoRows(actor.OrganizationId, jobId).FirstOrDefaultAsync(u => u.Id == photoId, cancellationToken);
        if (row is null)
            return JobPhotoDeleteResult.Fail(JobPhotoDeleteStatus.NotFound, "No such photo on this job.");

        var fileSyncId = row.SyncId;
        var hasFile = AttachmentPaths.TryParseOwn(row.AttachmentUrl, fileSyncId, out var extension);
        var deletedSyncId = row.SyncId;
        var who = (actor.FirstName + " " + actor.LastName).Trim();
        var what = string.IsNullOrWhiteSpace(row.AttachmentName) ? row.Description : $"{row.Description} ({row.AttachmentName})";
        var note = $"Photo removed: {what}";
        // The note is cut to MaxCaptionLength. A 2000-character caption plus the 15-character
        // "Photo removed: " prefix gives 2015 characters, which is cut to 2000.
        if (note.Length > MaxCaptionLength)
            note = note[..MaxCaptionLength];

        // Remove the photo row and leave an internal note on the timeline as the audit trail.
        _db.JobUpdates.Remove(row);
        // The removal and the note are committed by one SaveChangesAsync, so both apply or neither
        // does.
        _db.JobUpdates.Add(new JobUpdate
        {
            JobId = row.JobId,
            UpdateType = JobUpdateType.GeneralNote,
            Description = note,
            IsInternal = true,
            CreatedDate = DateTime.UtcNow,
            CreatedBy = actor.Email ?? actor.UserName ?? "",
            CreatedByName = string.IsNullOrEmpty(who) ? null : who,
        });
        await _db.SaveChangesAsync(cancellationToken);

        // The file is removed only after the save succeeds, and only when the url names this row's
        // own file.
        if (hasFile)
            _writer?.Delete(actor.OrganizationId, fileSyncId, extension);
        _logger.LogInformation("Job {JobId}: photo {SyncId} deleted by {User}", row.JobId, deletedSyncId, actor.Email ?? actor.Id);
        return new JobPhotoDeleteResult { Status = JobPhotoDeleteStatus.Deleted, DeletedSyncId = deletedSyncId };
    }

    /// <summary>The job's Photo-typed timeline entries, limited to the given organization.</summary>
    private IQueryable<JobUpdate> PhotoRows(int organizationId, int jobId) => _db.JobUpdates.Where(u =>
        u.JobId == jobId && u.Job.OrganizationId == organizationId
        && u.UpdateType == JobUpdateType.Photo);

    // A Photo-typed entry whose url doesn't point at its own attachment file is skipped rather than throwing.
    private static JobPhotoInfo? ToInfo(JobUpdate u)
    {
        // The url must refer to this row's SyncId; that check also yields the extension used to
        // read the file.
        if (!AttachmentPaths.TryParseOwn(u.AttachmentUrl, u.SyncId, out var extension))
            return null;
        // the photo's file id is the row's SyncId
        var attachmentSyncId = u.SyncId;
        return new JobPhotoInfo(u.Id, attachmentSyncId, u.JobId, u.Description, u.AttachmentName, extension,
            JobPhotoInfo.ContentTypeFor(extension), u.CreatedDate, u.CreatedByName ?? u.CreatedBy);
    }
}

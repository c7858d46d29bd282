/*
 * Holds the photo metadata returned for a job and the multipart upload shape used to add one.
 */
using System;
using Microsoft.AspNetCore.Http;

namespace Flex.ViewModels.Api.V1.Jobs;

// ── V1 DTOs ──────────────────────────────────────────────────────────

public class JobPhotoDto
{
    public int Id { get; set; }
    public Guid SyncId { get; set; }
    public string Caption { get; set; } = "";
    public string ContentType { get; set; } = "";
    public string? AttachmentName { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedByName { get; set; }
}

public class AddJobPhotoRequest
{
    /// <summary>
    /// The null! only silences the nullable warning. File stays null until form binding supplies an
    /// upload.
    /// </summary>
    public IFormFile File { get; set; } = null!;
    public string? Caption { get; set; }
}

using Flex.Models;

namespace Flex.ViewModels.Jobs;

/// <summary>Save payload for the in-app job checklist.</summary>
public class ChecklistSaveRequest
{
    public string? CustomTitle { get; set; }
    /// <summary>Save DTO is untyped: callers may send value-string or enum-name.</summary>
    public Dictionary<int, string>? ItemStatus { get; set; }
    public Dictionary<int, string>? ItemNotes { get; set; }
    public Dictionary<int, string>? SectionNotes { get; set; }
    /// <summary>
    /// Defaults to true, so a payload that omits the flag includes the checklist in the PDF.
    /// </summary>
    public bool IncludeInPdf { get; set; } = true;
}

public sealed class UpdateJobCoreFieldsRequest
{
    public string? JobType { get; set; }
    public string? Description { get; set; }
    public string? Notes { get; set; }
    public DateTime? ScheduledDate { get; set; }
    public int? CustomerId { get; set; }
    public int? CustomerAddressId { get; set; }
}

public sealed class JobEditResult
{
    public JobEditStatus Status { get; init; }
    public string? Message { get; init; }

    /// <summary>
    /// A successful result carries no Message.
    /// </summary>
    public static JobEditResult Ok() => new() { Status = JobEditStatus.Ok };
    public static JobEditResult NotFound(string message) => new() { Status = JobEditStatus.NotFound, Message = message };
    public static JobEditResult Forbidden(string message) => new() { Status = JobEditStatus.Forbidden, Message = message };
    public static JobEditResult BadRequest(string message) => new() { Status = JobEditStatus.BadRequest, Message = message };
}

// ---- materials / labor / charges --------------------------------------------
// Result-pattern throughout (no exceptions for expected outcomes). One update
// request per entity, where every field is optional and null means "leave
// unchanged".

public sealed class AddJobItemRequest
{
    /// <summary>
    /// Not nullable, so an omitted template id arrives as 0.
    /// </summary>
    public int ItemTemplateId { get; set; }
    /// <summary>
    /// An omitted quantity counts as 1, not 0.
    /// </summary>
    public int Quantity { get; set; } = 1;
    /// <summary>Override the template's cost (null keeps the template default).</summary>
    public decimal? UnitCost { get; set; }
    public decimal? UnitPrice { get; set; }
    public string? Notes { get; set; }
}

public sealed class UpdateJobItemRequest
{
    public int? Quantity { get; set; }
    /// <summary>
    /// Null already means "leave unchanged", so clearing the override cannot be requested with a
    /// null UnitPrice; that is why ClearPriceOverride exists.
    /// </summary>
    public decimal? UnitPrice { get; set; }
    /// <summary>True clears the explicit price override back to the computed default; false/absent leaves any existing override untouched.</summary>
    public bool ClearPriceOverride { get; set; }
    public decimal? UnitCost { get; set; }
    public decimal? DiscountPercent { get; set; }
    public string? Notes { get; set; }
}

public sealed class AddJobLaborRequest
{
    public int LaborRateId { get; set; }
    /// <summary>
    /// Description defaults to an empty string, never null.
    /// </summary>
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// An omitted multiplier arrives as 1.0.
    /// </summary>
    public decimal Multiplier { get; set; } = 1.0m;
    public int? TaskTemplateId { get; set; }
    /// <summary>Hours estimated at quote time.</summary>
    public decimal EstimatedHours { get; set; }
    public string? Notes { get; set; }
    public decimal? CustomerPrice { get; set; }
}

public sealed class UpdateJobLaborRequest
{
    public int? LaborRateId { get; set; }
    public decimal? EstimatedHours { get; set; }
    public decimal? ActualHours { get; set; }
    public string? Notes { get; set; }
    /// <summary>True applies <see cref="CustomerPrice"/> (null = clear the manual price); false/absent leaves the current CustomerPrice untouched.</summary>
    public bool SetCustomerPrice { get; set; }
    /// <summary>
    /// Null here means "clear" only when SetCustomerPrice is true; without the flag it cannot be
    /// told apart from "leave unchanged".
    /// </summary>
    public decimal? CustomerPrice { get; set; }
}

public sealed class AddJobChargeRequest
{
    /// <summary>
    /// Name defaults to an empty string and Price to 0 when omitted.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public string? Description { get; set; }
}

public sealed class UpdateJobChargeRequest
{
    /// <summary>
    /// Since null means "leave unchanged", this request cannot clear a charge's Description back to
    /// null.
    /// </summary>
    public string? Name { get; set; }
    public decimal? Price { get; set; }
    public string? Description { get; set; }
}

/// <summary>Result envelope for job write lines API operations.</summary>
public sealed class JobLineResult
{
    public JobEditStatus Status { get; init; }
    public string? Message { get; init; }
    /// <summary>The id of the created line, for Add* operations.</summary>
    public int? LineId { get; init; }
    /// <summary>Soft, non-fatal advisory carried on the success payload. Null when none.</summary>
    public string? Warning { get; init; }
    /// <summary>Labor lines re-priced by an item edit; the caller UI refreshes its cached copies.</summary>
    public IReadOnlyList<int>? RepricedLineIds { get; init; }

    /// <summary>
    /// Warning is kept apart from Message, so a success can carry an advisory while Message stays
    /// null.
    /// </summary>
    public static JobLineResult Ok(int? lineId = null, string? warning = null, IReadOnlyList<int>? repricedLineIds = null) =>
        new() { Status = JobEditStatus.Ok, LineId = lineId, Warning = warning, RepricedLineIds = repricedLineIds };

    public static JobLineResult NotFound(string message) => new() { Status = JobEditStatus.NotFound, Message = message };
    public static JobLineResult Forbidden(string message) => new() { Status = JobEditStatus.Forbidden, Message = message };
    public static JobLineResult BadRequest(string message) => new() { Status = JobEditStatus.BadRequest, Message = message };
}

// ---------- view models ----------

/// <summary>A job photo as the API hands it out. SyncId is the handle the client caches;
/// the file itself is named by AttachmentName.</summary>
public sealed record JobPhotoInfo(
    int Id,
    Guid SyncId,
    int JobId,
    string? Caption,
    string AttachmentName,
    string Extension,
    string ContentType,
    DateTime CreatedDate,
    string? CreatedByName)
{
    /// <summary>
    /// Only the exact lowercase "png" maps to image/png; "PNG", ".png", "gif" or an empty string
    /// all fall through to image/jpeg.
    /// </summary>
    public static string ContentTypeFor(string extension) => extension == "png" ? "image/png" : "image/jpeg";
}

/// <summary>JobPhotoInfo plus the bytes the client opportunistically caches.</summary>
public sealed class JobPhotoContent
{
    public required JobPhotoInfo Info { get; init; }
    public byte[] Bytes { get; init; } = Array.Empty<byte>();
    /// <summary>
    /// Bytes is never null by default, so Length is safe to read; an empty array means no bytes
    /// were attached.
    /// </summary>
    public bool HasBytes => Bytes.Length > 0;
}

/// <summary>A staged photo upload, already buffered from the multipart form.</summary>
public sealed class JobPhotoUpload
{
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public byte[] Bytes { get; init; } = Array.Empty<byte>();
    public string? Caption { get; init; }
}

public sealed class JobPhotoResult
{
    public JobPhotoStatus Status { get; init; }
    public string? ErrorMessage { get; init; }
    public string? ErrorField { get; init; }
    /// <summary>The JobUpdate journal row a photo add created.</summary>
    public JobUpdate? Update { get; init; }
    /// <summary>The publish outcome for the row that carries the photo.</summary>
    public Attachments.AttachmentPublishOutcome? Publish { get; init; }

    /// <summary>
    /// Only the Added status counts as success.
    /// </summary>
    public bool Succeeded => Status == JobPhotoStatus.Added;

    /// <summary>
    /// Update and Publish stay null on a failed add.
    /// </summary>
    public static JobPhotoResult Fail(JobPhotoStatus status, string message, string? field = null) =>
        new() { Status = status, ErrorMessage = message, ErrorField = field };
}

public sealed class JobPhotoDeleteResult
{
    public JobPhotoDeleteStatus Status { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>The deleted photo's cross-device handle, carried on a successful delete.</summary>
    public Guid? DeletedSyncId { get; init; }
    public bool Succeeded => Status == JobPhotoDeleteStatus.Deleted;

    /// <summary>
    /// DeletedSyncId stays null on failure.
    /// </summary>
    public static JobPhotoDeleteResult Fail(JobPhotoDeleteStatus status, string message) =>
        new() { Status = status, ErrorMessage = message };
}

// ---- Job progress tags -------------------------------------------------------

/// <summary>Input for creating or editing a vocabulary tag.</summary>
public sealed class JobProgressTagWriteRequest
{
    public string? Name { get; set; }
    public string? GroupName { get; set; }
    public string? ColorHex { get; set; }
    public string? AutoApplyOn { get; set; }
}

/// <summary>Result envelope for vocabulary create/edit/deactivate/reactivate operations.</summary>
public sealed class JobProgressTagWriteResult
{
    public JobProgressTagWriteOutcome Outcome { get; init; }
    public string? Message { get; init; }
    public string? ErrorField { get; init; }
    public JobProgressTag? Tag { get; init; }

    public bool Succeeded => Outcome == JobProgressTagWriteOutcome.Success;

    /// <summary>
    /// ErrorField stays null on success.
    /// </summary>
    public static JobProgressTagWriteResult Ok(JobProgressTag tag, string? message = null) =>
        new() { Outcome = JobProgressTagWriteOutcome.Success, Tag = tag, Message = message };

    public static JobProgressTagWriteResult Fail(JobProgressTagWriteOutcome outcome, string message, string? field = null) =>
        new() { Outcome = outcome, Message = message, ErrorField = field };
}

/// <summary>Result envelope for the live per-job tag switch (set or clear).</summary>
public sealed class JobProgressTagSetResult
{
    public JobProgressTagWriteOutcome Outcome { get; init; }
    public string? Message { get; init; }
    public string? ErrorField { get; init; }
    /// <summary>
    /// With no factory methods, JobId stays 0 and Changed stays false unless the initializer sets
    /// them.
    /// </summary>
    public int JobId { get; init; }
    public JobProgressTag? Tag { get; init; }
    public string? PreviousTagName { get; init; }
    public bool Changed { get; init; }

    public bool Succeeded => Outcome == JobProgressTagWriteOutcome.Success;
}

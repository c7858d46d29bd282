using Flex.Api;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.Services.Imports;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Flex.Controllers.Api.Admin;

/// <summary>
/// Customer import for the platform: accepts a customer CSV (or .xlsx) for one organization
/// and runs it through <see cref="ICustomerImportService"/> as a service call, using the
/// preview-then-commit model.
///
/// <para>The input may be supplied two ways:
/// <list type="bullet">
/// <item><description><c>csv</c> — a JSON string field holding raw CSV text (simplest
/// for API-only callers);</description></item>
/// <item><description><c>fileBase64</c> — the bytes of an export file, base64
/// encoded (lossless for CSV; <i>required</i> for .xlsx), with an optional
/// <c>fileName</c> hint.</description></item>
/// </list>
/// Exactly one of <c>csv</c> / <c>fileBase64</c> must be set.</para>
///
/// <para>POST <c>/api/admin/orgs/{orgId}/customers/import/preview</c> parses and detects
/// duplicates without writing anything.</para>
///
/// <para>POST <c>/api/admin/orgs/{orgId}/customers/import/commit</c> imports. Idempotency is
/// mandatory: an <c>Idempotency-Key</c> request header is required, and
/// <see cref="AdminImportRecord"/> stores the key, the raw-content hash, the API key, the outcome
/// and the full result. Retrying with the same key and same content replays the stored result
/// (no re-processing, no second set of writes); the same key with a different file is rejected
/// <c>422</c>; the same key while the first attempt is still running is rejected <c>409</c>.
/// The optional body <c>contentSha256</c> (what preview returned) must match the file being
/// committed, so a file edited between preview and commit can't be imported under the
/// reviewed preview.</para>
///
/// <para>Both endpoints accept request bodies up to <see cref="MaxRequestBytes"/> (20 MB, via
/// <c>[RequestSizeLimit]</c>), and the decoded content is capped at
/// <see cref="MaxContentBytes"/> (10 MB). Oversized payloads get <c>413</c> (never a cut-off
/// partial import); split larger files and import in parts.</para>
/// </summary>
[ApiController]
[Authorize(AuthenticationSchemes = "PlatformAdminApiKey")]
[Route("api/admin/orgs/{orgId:int}/customers/import")]
[Produces("application/json")]
[CustomerImportAdminController.PayloadTooLargeProblem]
public sealed class CustomerImportAdminController : ControllerBase
{
    /// <summary>Cap on the decoded file content (CSV text, or the raw .xlsx bytes behind
    /// <c>fileBase64</c>).</summary>
    public const int MaxContentBytes = 10 * 1024 * 1024; // 10 MB

    /// <summary>Cap on the raw request body (the whole import JSON, including base64 of
    /// content up to <see cref="MaxContentBytes"/>), enforced by <c>[RequestSizeLimit]</c>;
    /// a rejected body is answered in the problem envelope by the attribute below.</summary>
    public const int MaxRequestBytes = 20 * 1024 * 1024; // 20 MB

    private readonly ICustomerImportService _import;
    private readonly ApplicationDbContext _db;
    private readonly ILogger<CustomerImportAdminController> _logger;

    public CustomerImportAdminController(
        ICustomerImportService import,
        ApplicationDbContext db,
        ILogger<CustomerImportAdminController> logger)
    {
        _import = import;
        _db = db;
        _logger = logger;
    }

    /// <summary>Parse and duplicate-check without writing anything.</summary>
    [HttpPost("preview")]
    [RequestSizeLimit(MaxRequestBytes)]
    public async Task<IActionResult> Preview(int orgId, [FromBody] PreviewRequest body, CancellationToken ct)
    {
        var (input, earlyResult) = ResolveInput(body?.Csv, body?.FileBase64, body?.FileName);
        if (earlyResult != null) return earlyResult;

        if (!await OrgExistsAsync(orgId, ct))
            return ProblemJson(StatusCodes.Status404NotFound, $"Organization {orgId} was not found.");

        var read = Normalize(input!);
        if (!read.Success) return ProblemJson(StatusCodes.Status422UnprocessableEntity, string.Join(" ", read.Errors));

        // body is non-null here because ResolveInput returns a 400 when neither csv nor fileBase64
        // is present.
        var (rows, mapping, mappingError) = BuildRows(read.CsvContent, body!.Mapping);
        if (mappingError != null) return ProblemJson(StatusCodes.Status422UnprocessableEntity, mappingError);

        // The tenant is set only after the org is confirmed to exist, and before the service looks
        // up existing customers.
        _db.CurrentTenantId = orgId;
        var duplicates = await _import.DetectDuplicatesAsync(rows, orgId);
        int blankName = rows.Count(r => string.IsNullOrWhiteSpace(r.Name));
        // This set makes the per-row duplicate test in newRows a constant-time lookup. newRows
        // excludes both blank-name rows and duplicate rows.
        var dupRowIndexes = duplicates.Select(d => d.RowIndex).ToHashSet();

        return Ok(new
        {
            organizationId = orgId,
            totalRows = rows.Count,
            mapping,
            blankNameRows = blankName,
            duplicateCount = duplicates.Count,
            newRows = rows.Count(r => !string.IsNullOrWhiteSpace(r.Name) && !dupRowIndexes.Contains(r.RowIndex)),
            // The exact bytes behind this preview — pass it back as the commit body's
            // contentSha256 (and as fileBase64 when committing from a file, so the reviewed
            // row indexes match the commit's).
            contentSha256 = input!.ContentSha256,
            sourceFormat = read.WasExcel ? "xlsx" : "csv",
            notes = read.Notes,
            duplicates = duplicates.Select(d => new
            {
                rowIndex = d.RowIndex,
                name = d.ImportRow?.Name,
                matchReason = d.Matches.FirstOrDefault()?.MatchReason,
                existingCustomers = d.Matches.Select(m => new
                {
                    customerId = m.ExistingCustomerId,
                    name = m.ExistingName,
                    email = m.ExistingEmail,
                    phone = m.ExistingPhone
                })
            })
        });
    }

    /// <summary>Import. Duplicate decisions apply per row; the default decision covers
    /// duplicate rows not listed in <c>duplicateResolutions</c> and otherwise defaults to
    /// <c>"skip"</c>. Allowed decisions: skip | create | overwrite | addMissing.</summary>
    [HttpPost("commit")]
    [RequestSizeLimit(MaxRequestBytes)]
    public async Task<IActionResult> Commit(int orgId, [FromBody] CommitRequest body, CancellationToken ct)
    {
        var (input, earlyResult) = ResolveInput(body?.Csv, body?.FileBase64, body?.FileName);
        if (earlyResult != null) return earlyResult;

        // The header is checked after the body so that a malformed body is reported first. The
        // value is trimmed before the 128-character limit is applied.
        if (!Request.Headers.TryGetValue("Idempotency-Key", out var idempotencyHeader)
            || string.IsNullOrWhiteSpace(idempotencyHeader.ToString()))
            return ProblemJson(StatusCodes.Status400BadRequest,
                "An 'Idempotency-Key' header is required on commit.");

        string idempotencyKey = idempotencyHeader.ToString().Trim();
        if (idempotencyKey.Length > IdempotencyFilter.MaxKeyLength)
            return ProblemJson(StatusCodes.Status400BadRequest,
                "The Idempotency-Key must be at most 128 characters.");

        string contentHash = input!.ContentSha256;
        // contentSha256 is optional. When it is present, it is compared without regard to case
        // because Sha256Hex always emits lower-case hex while a caller may send upper-case.
        if (!string.IsNullOrWhiteSpace(body!.ContentSha256)
            && !string.Equals(body.ContentSha256, contentHash, StringComparison.OrdinalIgnoreCase))
            return ProblemJson(StatusCodes.Status400BadRequest,
                "The content does not match the contentSha256 from the preview (the file changed).");

        if (!await OrgExistsAsync(orgId, ct))
            return ProblemJson(StatusCodes.Status404NotFound, $"Organization {orgId} was not found.");

        // Idempotency ledger: a retry replays the recorded result, never re-writes.
        var existing = await _db.AdminImportRecords.FirstOrDefaultAsync(r => r.IdempotencyKey == idempotencyKey, ct);
        if (existing != null)
        {
            // The same key with different content answers 422 here, while a preview-hash mismatch
            // above answers 400.
            if (!string.Equals(existing.ContentSha256, contentHash, StringComparison.OrdinalIgnoreCase))
                return ProblemJson(StatusCodes.Status422UnprocessableEntity,
                    "This Idempotency-Key was already used with a different CSV/file.");
            if (existing.TargetOrganizationId != orgId)
                return ProblemJson(StatusCodes.Status422UnprocessableEntity,
                    "This Idempotency-Key was already used for a different organization.");
            // A replay returns the stored serialized result and does not parse the file or call
            // the service again.
            if (existing.Status == "Completed")
                return Ok(DeserializeResult(existing.ResultJson));
            if (existing.Status == "InProgress")
                return ProblemJson(StatusCodes.Status409Conflict,
                    "An import with this Idempotency-Key is already in progress.");
            // A Failed attempt is retryable — re-process below and overwrite the ledger row.
        }

        // Parsing happens only after the ledger check, so a replayed or rejected retry never
        // re-reads the file.
        var read = Normalize(input);
        if (!read.Success) return ProblemJson(StatusCodes.Status422UnprocessableEntity, string.Join(" ", read.Errors));

        var (rows, _, mappingError) = BuildRows(read.CsvContent, body.Mapping);
        if (mappingError != null) return ProblemJson(StatusCodes.Status422UnprocessableEntity, mappingError);

        _db.CurrentTenantId = orgId;

        // An unrecognised or missing default falls back to "skip". A per-row value that fails
        // normalization is dropped, so that row then receives the default like an unlisted one.
        string defaultResolution = NormalizeResolution(body.DefaultResolution) ?? "skip";
        var resolutions = new Dictionary<int, string>();
        if (body.DuplicateResolutions != null)
        {
            foreach (var kvp in body.DuplicateResolutions)
            {
                var normalized = NormalizeResolution(kvp.Value);
                if (normalized != null) resolutions[kvp.Key] = normalized;
            }
        }
        // Explicit decisions win; everything else gets the single default.
        var duplicates = await _import.DetectDuplicatesAsync(rows, orgId);
        // Only rows detected as duplicates get the default filled in. Explicit entries are never
        // overwritten.
        foreach (var dup in duplicates)
            if (!resolutions.ContainsKey(dup.RowIndex))
                resolutions[dup.RowIndex] = defaultResolution;

        int keyId = PlatformKeyId();
        // A Failed ledger row is reused rather than a new one being added, so its IdempotencyKey
        // and CreatedUtc stay as first recorded and only the attempt fields are overwritten.
        var record = existing ?? new AdminImportRecord
        {
            IdempotencyKey = idempotencyKey,
            CreatedUtc = DateTime.UtcNow
        };
        record.ImportKind = "customers";
        record.PlatformAdminApiKeyId = keyId;
        record.TargetOrganizationId = orgId;
        record.ContentSha256 = contentHash;
        // InProgress is saved before any row is processed, so a second request with the same key
        // that arrives meanwhile gets 409 instead of importing again.
        record.Status = "InProgress";
        record.TotalRows = rows.Count;
        if (existing == null) _db.AdminImportRecords.Add(record);
        await _db.SaveChangesAsync(ct);

        try
        {
            string auditUser = $"platform-admin:{keyId}";
            var result = await _import.ProcessImportAsync(rows, resolutions, orgId, auditUser);

            // Only a batch where every row failed is recorded as Failed, which leaves the key open
            // for a retry. Any partial success is Completed and is replayed from then on. For
            // example, 10 rows with 10 failed gives Failed, while 10 rows with 9 failed gives
            // Completed. A zero-row result would count as Completed, though BuildRows already
            // rejects files with no data rows.
            record.Status = result.Failed == result.TotalRows && result.TotalRows > 0
                ? "Failed"
                : "Completed";
            record.Created = result.Created;
            record.Updated = result.Updated;
            record.Skipped = result.Skipped;
            record.Failed = result.Failed;
            // The full result is stored so that a later retry with this key can return it
            // unchanged.
            record.ResultJson = JsonSerializer.Serialize(result);
            record.CompletedUtc = DateTime.UtcNow;
            await _db.SaveChangesAsync(CancellationToken.None);

            _logger.LogWarning(
                "Platform-admin import into org {OrgId} by key {KeyId}: {Created} created, {Updated} updated, {Skipped} skipped, {Failed} failed",
                orgId, keyId, result.Created, result.Updated, result.Skipped, result.Failed);
            return Ok(result);
        }
        catch (Exception ex)
        {
            // A throw inside the per-row processor must not leave the key stuck InProgress.
            // Persist Failed without the request token so a disconnecting client can't orphan
            // the ledger row; a retry then resumes via Idempotency-Key.
            record.Status = "Failed";
            // Only the exception message is stored. A retry with this key re-processes the file
            // rather than replaying this JSON.
            record.ResultJson = JsonSerializer.Serialize(new { error = ex.Message });
            record.CompletedUtc = DateTime.UtcNow;
            await _db.SaveChangesAsync(CancellationToken.None);

            _logger.LogError(ex, "Platform-admin import into org {OrgId} failed", orgId);
            return ProblemJson(StatusCodes.Status500InternalServerError,
                "The import failed. No further rows were written; you can retry with the same Idempotency-Key.");
        }
    }

    // ------------------------------------------------------------------
    // Input resolution + parsing (JSON-body field paths)
    // ------------------------------------------------------------------

    /// <summary>Exactly one of <paramref name="csv"/> (UTF-16 text) / <paramref name="fileBase64"/>
    /// (.csv or .xlsx bytes, base64). An optional <paramref name="fileName"/> is passed on to the
    /// file reader as a hint.</summary>
    private (ImportInput? input, IActionResult? earlyResult) ResolveInput(string? csv, string? fileBase64, string? fileName)
    {
        // A whitespace-only field counts as absent in both cases.
        bool hasCsv = !string.IsNullOrWhiteSpace(csv);
        bool hasFile = !string.IsNullOrWhiteSpace(fileBase64);

        if (hasCsv && hasFile)
            return (null, ProblemJson(StatusCodes.Status400BadRequest,
                "Supply either 'csv' or 'fileBase64', not both."));
        if (!hasCsv && !hasFile)
            return (null, ProblemJson(StatusCodes.Status400BadRequest,
                "A non-empty 'csv' (CSV text) or 'fileBase64' (a base64-encoded .csv or .xlsx file) field is required."));

        if (hasCsv)
        {
            // The limit is measured in UTF-8 bytes, not characters. For example, 4 million
            // characters that each encode to 3 bytes is 12,000,000 bytes and is rejected.
            if (Encoding.UTF8.GetByteCount(csv!) > MaxContentBytes)
                return (null, TooLarge());
            // The hash is over the UTF-8 bytes of the text. The same data sent as fileBase64 is
            // hashed from its raw bytes instead, so preview and commit should use the same field.
            return (new ImportInput(csv, null, null, Sha256Hex(csv!)), null);
        }

        string b64 = fileBase64!;
        // This is a cheap length check before decoding to avoid allocating for an obviously
        // oversized string. The base64 of exactly 10 MB is 13,981,016 characters, so this 20 MB
        // bound is loose. The exact limit is the decoded-size check below.
        if (b64.Length > MaxRequestBytes) return (null, TooLarge());

        byte[] bytes;
        try { bytes = Convert.FromBase64String(b64.Trim()); }
        catch (FormatException)
        {
            return (null, ProblemJson(StatusCodes.Status400BadRequest, "'fileBase64' is not valid base64."));
        }
        // An empty decode is reported separately from invalid base64. An empty string never
        // reaches this point because the whitespace check above treats it as absent.
        if (bytes.Length == 0)
            return (null, ProblemJson(StatusCodes.Status400BadRequest, "'fileBase64' decodes to an empty file."));
        if (bytes.Length > MaxContentBytes) return (null, TooLarge());

        return (new ImportInput(null, bytes, fileName, Sha256Hex(bytes)), null);
    }

    /// <summary>
    /// File bytes go through Read with the file name as a hint. Text goes through NormalizeCsv.
    /// Both produce the CSV text that BuildRows parses.
    /// </summary>
    private static ImportFileResult Normalize(ImportInput input) =>
        input.File != null
            ? ImportFileReader.Read(input.File, input.FileName)
            : ImportFileReader.NormalizeCsv(input.Csv);

    /// <summary>
    /// Integer division turns 10 * 1024 * 1024 into 10 for the message.
    /// </summary>
    private IActionResult TooLarge() => ProblemJson(StatusCodes.Status413PayloadTooLarge,
        $"The import content is larger than the {MaxContentBytes / (1024 * 1024)} MB limit. Split the file and import it in parts.");

    // ------------------------------------------------------------------
    // Parsing + row building
    // ------------------------------------------------------------------

    /// <summary>Parse the CSV and build typed rows through the service's own header mapping.
    /// A non-empty <paramref name="mappingOverride"/> replaces the auto-detected mapping
    /// (source header -> target field) but must still yield a name-bearing mapping.</summary>
    private (List<CustomerImportRow> rows, Dictionary<string, string> mapping, string? error) BuildRows(
        string csv, Dictionary<string, string>? mappingOverride)
    {
        var (headers, dataRows) = _import.ParseCsv(csv);
        // Both a missing header row and a header with no data rows end here as a 422 through the
        // callers.
        if (headers.Count == 0 || dataRows.Count == 0)
            return ([], new Dictionary<string, string>(), "The CSV is empty or has no data rows.");

        // An empty override dictionary counts as absent and falls back to the auto-detected
        // mapping.
        var mapping = mappingOverride is { Count: > 0 }
            ? mappingOverride
            : _import.GetAutoMappingSuggestions(headers);

        // A mapping is accepted if any column targets name, firstName or lastName. Target values
        // are compared case-sensitively.
        if (!mapping.Values.Contains("name") && !mapping.Values.Contains("firstName") && !mapping.Values.Contains("lastName"))
            return ([], mapping,
                "No column maps to a customer name. Provide a 'mapping' with a 'name' (or first/last name) target.");

        var rows = new List<CustomerImportRow>(dataRows.Count);
        // The row index is the zero-based position among data rows. DuplicateResolutions keys and
        // preview rowIndex values refer to it, so preview and commit must parse identical content
        // for decisions to land on the intended rows.
        for (int i = 0; i < dataRows.Count; i++)
            rows.Add(_import.BuildRow(i, dataRows[i], mapping));
        return (rows, mapping, null);
    }

    /// <summary>Existence check for the route org. Runs with query filters ignored
    /// (platform-admin).</summary>
    private async Task<bool> OrgExistsAsync(int orgId, CancellationToken ct) =>
        await _db.Organizations.IgnoreQueryFilters().AsNoTracking()
            .AnyAsync(o => o.Id == orgId, ct);

    /// <summary>
    /// When the claim is missing or not an integer, the key id is recorded as 0 and the audit user
    /// reads "platform-admin:0".
    /// </summary>
    private int PlatformKeyId() =>
        int.TryParse(User.FindFirst("PlatformAdminApiKeyId")?.Value, out var id) ? id : 0;

    private static string? NormalizeResolution(string? value)
    {
        value = value?.Trim();
        // Matching is case-sensitive after trimming, so "Skip" yields null and is treated as no
        // decision.
        return value is "skip" or "create" or "overwrite" or "addMissing"
            ? value
            : null;
    }

    /// <summary>SHA-256 of the exact UTF-8 bytes of the submitted CSV — the idempotency
    /// fingerprint (it says *this* content was imported, guards against same key with a
    /// different file, and is returned by preview as <c>contentSha256</c> for commits to
    /// echo back).</summary>
    private static string Sha256Hex(string text) => Sha256Hex(Encoding.UTF8.GetBytes(text));

    /// <summary>SHA-256 hex (lower-case) of raw file bytes — same convention as the content string.</summary>
    private static string Sha256Hex(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// A Completed record with no stored JSON replays as a null body.
    /// </summary>
    private static object? DeserializeResult(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        return JsonSerializer.Deserialize<CustomerImportResult>(json);
    }

    /// <summary>Problem-envelope result with the standard reason phrase for the status; the
    /// single shorthand for every error this controller returns.</summary>
    private IActionResult ProblemJson(int status, string detail) =>
        ApiProblem.Result(HttpContext, status, ReasonPhrase(status), detail);

    /// <summary>
    /// Statuses not listed fall back to the generic "Error" phrase.
    /// </summary>
    private static string ReasonPhrase(int status) => status switch
    {
        StatusCodes.Status400BadRequest => "Bad Request",
        StatusCodes.Status404NotFound => "Not Found",
        StatusCodes.Status409Conflict => "Conflict",
        StatusCodes.Status413PayloadTooLarge => "Payload Too Large",
        StatusCodes.Status422UnprocessableEntity => "Unprocessable Entity",
        StatusCodes.Status500InternalServerError => "Internal Server Error",
        _ => "Error"
    };

    /// <summary><paramref name="Mapping"/> is an optional override (source CSV header →
    /// CustomerImportRow target); when empty the service auto-detects. <paramref name="Csv"/> is
    /// raw CSV text; <paramref name="FileBase64"/> is the same data base64-encoded (instead of
    /// <c>csv</c>). Exactly one of the two must be set.</summary>
    public sealed record PreviewRequest(
        string? Csv,
        Dictionary<string, string>? Mapping,
        string? FileBase64 = null,
        string? FileName = null);

    /// <summary>Also needs <paramref name="DefaultResolution"/> (single answer for every
    /// duplicate row not listed in <paramref name="DuplicateResolutions"/>, which overrides
    /// per row) and <paramref name="ContentSha256"/> (the import's identity for idempotency
    /// — normally what <c>/preview</c> returned). The mandatory
    /// <c>Idempotency-Key</c> header is part of this endpoint's contract.</summary>
    public sealed record CommitRequest(
        string? Csv,
        Dictionary<string, string>? Mapping,
        Dictionary<int, string>? DuplicateResolutions,
        string? DefaultResolution,
        string? ContentSha256,
        string? FileBase64 = null,
        string? FileName = null);

    /// <summary>The body's CSV source resolved to one shape: exactly one of <c>Csv</c>
    /// (UTF-16 text) or <c>File</c> (.csv/.xlsx bytes, routed through ImportFileReader),
    /// plus the <c>ContentSha256</c> the result is recorded under — SHA-256 of the
    /// exact UTF-8 CSV bytes, or of the raw file bytes.</summary>
    private sealed record ImportInput(string? Csv, byte[]? File, string? FileName, string ContentSha256);

    /// <summary>Converts a request-body read failure into the platform envelope. A
    /// <see cref="BadHttpRequestException"/> with <c>StatusCode = 413</c> (the
    /// <c>[RequestSizeLimit]</c> rejection) is answered 413; any other
    /// <see cref="BadHttpRequestException"/> is answered 400. Everything else propagates
    /// unchanged.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    internal sealed class PayloadTooLargeProblemAttribute : Attribute, IExceptionFilter
    {
        public void OnException(ExceptionContext context)
        {
            // Exceptions already handled by another filter, and anything that is not a
            // BadHttpRequestException, are left to propagate.
            if (context.ExceptionHandled
                || context.Exception is not BadHttpRequestException bhre) return;

            context.Result = bhre.StatusCode == StatusCodes.Status413PayloadTooLarge
                ? ApiProblem.Result(context.HttpContext, StatusCodes.Status413PayloadTooLarge,
                    "Payload Too Large",
                    $"The request body is larger than the {MaxRequestBytes / (1024 * 1024)} MB limit " +
                    $"(import content is capped at {MaxContentBytes / (1024 * 1024)} MB).")
                : ApiProblem.Result(context.HttpContext, StatusCodes.Status400BadRequest,
                    "Bad Request", "The request body could not be read.");
            // Marking the exception handled makes the problem result the response instead of a
            // rethrow.
            context.ExceptionHandled = true;
        }
    }
}

using System;
using System.ComponentModel.DataAnnotations;
using Flex.Models;

namespace Flex.Models;

/// <summary>
/// One recorded response for a (key, Idempotency-Key) pair, replayed to duplicate requests instead of
/// re-running the mutation - see ApiIdempotency. Keyed unique on (KeyId, Key) so two API keys can never
/// collide on or read each other's records. Not a general-purpose request log: see <see cref="ApiRequestLog"/>.
/// </summary>
public class ApiIdempotencyRecord
{
    public long Id { get; set; }
    /// <summary>
    /// Copied onto the record so lookups and cleanup can filter by organization without joining
    /// ApiKey.
    /// </summary>
    public int OrganizationId { get; set; }
    public int ApiKeyId { get; set; }
    public virtual ApiKey? ApiKey { get; set; }

    /// <summary>
    /// At most 128 characters; a longer client-supplied header does not fit this column.
    /// </summary>
    [Required]
    [StringLength(128)]
    public string IdempotencyKey { get; set; } = string.Empty;

    /// <summary>SHA-256 of "METHOD path?sortedQuery\n&lt;raw body&gt;" - the same key reused for a different
    /// request is a client bug (409 Conflict), not something to silently overwrite.</summary>
    [Required]
    [StringLength(64)]
    public string RequestHash { get; set; } = string.Empty;

    /// <summary>
    /// Replayed to the duplicate request together with ResponseBody and ResponseLocation.
    /// </summary>
    public int ResponseStatusCode { get; set; }
    public string? ResponseBody { get; set; }
    /// <summary>The original response's Location header (set on 201 Created), replayed verbatim.</summary>
    [StringLength(2048)]
    public string? ResponseLocation { get; set; }
    public DateTime CreatedUtc { get; set; }
}

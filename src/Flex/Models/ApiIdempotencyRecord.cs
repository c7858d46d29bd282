/*
 * Records the status code and the optional body and location of an API response, together with its
 * idempotency key, organization, API key and a 64-character request hash.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

public class ApiIdempotencyRecord
{
    public long Id { get; set; }

    [Required]
    [StringLength(128)]
    public string IdempotencyKey { get; set; } = string.Empty;

    public int OrganizationId { get; set; }

    public int ApiKeyId { get; set; }

    public virtual ApiKey ApiKey { get; set; } = null!;

    [Required]
    [StringLength(64)]
    public string RequestHash { get; set; } = string.Empty;

    public int ResponseStatusCode { get; set; }

    public string? ResponseBody { get; set; }

    [StringLength(2048)]
    public string? ResponseLocation { get; set; }

    public DateTime CreatedUtc { get; set; }
}

/*
 * Carries API key data between settings pages: a key list, a create form with permissions grouped
 * by category, and a one-time result holding a new key's plaintext. The create form shows
 * ApiKeyPermissionGroupViewModel options, each with a Selected flag, while the choice posted back
 * arrives as the Permissions name list. Last use, revocation and rate limit on a list item are
 * nullable, so an absent value reads as null.
 */
namespace Flex.ViewModels.Settings;

public class ApiKeysIndexViewModel
{
    public List<ApiKeyListItemViewModel> Keys { get; set; } = new();
    public bool IsWebHosted { get; set; }
}

public class ApiKeyPermissionGroupViewModel
{
    public string Category { get; set; } = string.Empty;
    public List<ApiKeyPermissionOptionViewModel> Permissions { get; set; } = new();
}

public class ApiKeyListItemViewModel
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Held beside the key so lists can show it; ApiKeyCreatedViewModel pairs a prefix with the
    /// plaintext at creation.
    /// </summary>
    public string Prefix { get; set; } = string.Empty;
    public List<string> Permissions { get; set; } = new();

    /// <summary>The creator's display name; null when the creator is unknown.</summary>
    public string? CreatedBy { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? LastUsedUtc { get; set; }
    public DateTime? RevokedUtc { get; set; }
    public int? RateLimitPerMinute { get; set; }
}

public class ApiKeyPermissionOptionViewModel
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool Selected { get; set; }
}

public class CreateApiKeyViewModel
{
    [System.ComponentModel.DataAnnotations.Required]
    [System.ComponentModel.DataAnnotations.StringLength(100)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Declared nullable though it starts as an empty list, so consumers must handle both null and
    /// empty.
    /// </summary>
    public List<string>? Permissions { get; set; } = new();

    /// <summary>Null means the organization's default limit applies.</summary>
    [System.ComponentModel.DataAnnotations.Range(1, int.MaxValue)]
    public int? RateLimitPerMinute { get; set; }

    /// <summary>The permissions the creator may grant, by category.</summary>
    public List<ApiKeyPermissionGroupViewModel> Groups { get; set; } = new();
}

/// <summary>The one-time display of a new key's plaintext.</summary>
public class ApiKeyCreatedViewModel
{
    public string Name { get; set; } = string.Empty;
    public string Plaintext { get; set; } = string.Empty;
    public string Prefix { get; set; } = string.Empty;
}

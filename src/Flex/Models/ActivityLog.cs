using System.Text.Json;

namespace Flex.Models;

/// <summary>
/// Types of actions that can be performed on jobs, items, and properties
/// </summary>
public enum ActionType
{
    /// <summary>
    /// The names may be stored or serialized, so new members should go at the end and not reorder
    /// the existing ones.
    /// </summary>
    PropertyValueChange,
    PropertyNameChange,
    ItemNameChange,
    ItemDescriptionChange,
    ParentItemChange,
    CategoryChange,
    CalculationChange,
    PropertyAdd,
    PropertyDelete,
    PropertyDataTypeChange
}

/// <summary>
/// Shared conventions for API-key identities.
/// </summary>
public static class ApiKeyClaims
{
    /// <summary>
    /// The authentication type used by Flex's own API-key scheme. Policies
    /// pin this value so a Windows/cookie identity (which reports its own
    /// authentication type) can never satisfy an API-key grant check.
    /// </summary>
    public const string AuthenticationType = "ApiKey";

    /// <summary>
    /// Claim type names; changing a value breaks identities issued before the change.
    /// </summary>
    public const string OrganizationId = "OrganizationId";
    public const string ApiKeyId = "ApiKeyId";
    public const string ApiKeyPrefix = "ApiKeyPrefix";

    /// <summary>Repeated claim: one per grant ("jobs:read", "jobs:write", ...).</summary>
    public const string Permission = "Permission";

    /// <summary>
    /// The value has an ApiKey prefix, unlike the other claim names, so it does not clash with a
    /// general rate-limit claim.
    /// </summary>
    public const string RateLimitPerMinute = "ApiKeyRateLimitPerMinute";
}

/// <summary>
/// Moderation state for user-suggested catalog changes (data moderation, not a
/// security concern).
/// </summary>
public enum ApprovalStatus
{
    /// <summary>Applied; awaits (or still passes through) the moderation window.</summary>
    Pending,
    /// <summary>Decided as keeper.</summary>
    Approved,
    /// <summary>Decided as garbage; honored by sync so re-syncs don't re-apply it.</summary>
    Rejected,
}

using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Flex.ViewModels.Api.V1.Users;

/// <summary>One Organization Admin removal request of the caller's organization.</summary>
public sealed class AdminRemovalRequestDto
{
    public int Id { get; init; }
    public string TargetUserId { get; init; } = string.Empty;
    public string? TargetEmail { get; init; }
    public string? TargetName { get; init; }
    public string RequestedByUserId { get; init; } = string.Empty;
    public string? RequestedByEmail { get; init; }
    public string? RequestedByName { get; init; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ApiAdminRemovalAction Action { get; init; }
    /// <summary>The role a demotion sets; null for a deactivation.</summary>
    public string? NewRole { get; init; }
    public string Reason { get; init; } = string.Empty;
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ApiAdminRemovalStatus Status { get; init; }
    public DateTime CreatedAt { get; init; }
    /// <summary>End of the notice period, when a pending request is applied.</summary>
    public DateTime EffectiveAt { get; init; }
    /// <summary>Whole days left in the notice period; 0 once the request is closed.</summary>
    public int DaysRemaining { get; init; }
    public DateTime? ResolvedAt { get; init; }
    public string? ResolvedByEmail { get; init; }
    public string? ResolutionNote { get; init; }
}

/// <summary>A removal request after a step, and whether the change took effect at once.</summary>
public sealed class AdminRemovalOutcomeDto
{
    public AdminRemovalRequestDto Request { get; init; } = new();
    public bool Applied { get; init; }
    public string Message { get; init; } = string.Empty;
}

/// <summary>Body of POST /api/v1/users/{id}/removal-requests.</summary>
public sealed class CreateAdminRemovalApiRequest
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ApiAdminRemovalAction Action { get; set; }
    /// <summary>Required for a demotion: Manager or User.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ApiDemotionRole? NewRole { get; set; }
    [StringLength(500)]
    public string? Reason { get; set; }
}

using System.ComponentModel.DataAnnotations;
using Flex.Models;

namespace Flex.ViewModels.Settings;

/// <summary>
/// One row of the trigger's conditions editor, bound as a writable list on
/// <see cref="AutomationFormViewModel.Conditions"/>.
/// </summary>
public class AutomationConditionRow
{
    public string? Field { get; set; }
    public string? Op { get; set; }
    public string? Value { get; set; }
}

/// <summary>A picklist option for the action selector (value + display label).</summary>
public sealed record AutomationActionOption(AutomationActionType Value, string Label);

/// <summary>A picklist option for an assignee checkbox list.</summary>
public sealed record AutomationUserOption(string Id, string Name);

/// <summary>A picklist option for the status-change target select, scoped by <see cref="Type"/>.</summary>
public sealed record AutomationStatusOption(int Id, string Name, string Type);

/// <summary>
/// Drives the automation rule form: name, trigger, conditions, one action and that action's
/// configuration fields, plus the picklists the form offers.
/// </summary>
public class AutomationFormViewModel
{
    public int? Id { get; set; }

    [Required]
    [StringLength(200)]
    [Display(Name = "Name")]
    public string Name { get; set; } = "";

    /// <summary>
    /// Required only. Nothing here checks the value against AvailableEvents.
    /// </summary>
    [Required]
    [Display(Name = "When this happens (trigger)")]
    public string TriggerEvent { get; set; } = "";

    [Display(Name = "Active")]
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Rows bind by index. Any field of a posted row can arrive null, so consumers must handle
    /// blank or partial rows.
    /// </summary>
    public List<AutomationConditionRow> Conditions { get; set; } = [];

    // Action (exactly one type per rule).
    [Display(Name = "Do this (action)")]
    public AutomationActionType ActionType { get; set; }

    // Action configuration fields.
    [Display(Name = "Assign to")]
    public List<string> AssigneeUserIds { get; set; } = [];

    [Display(Name = "ETA (minutes)")]
    public int EtaMinutes { get; set; } = 30;

    [StringLength(256)]
    [Display(Name = "Send to (email)")]
    public string? EmailTo { get; set; }

    [StringLength(200)]
    [Display(Name = "Subject")]
    public string? EmailSubject { get; set; }

    [Display(Name = "Include the event details in the email")]
    public bool EmailIncludePayload { get; set; }

    [Display(Name = "Also mark the invoice as sent")]
    public bool MarkSent { get; set; }

    /// <summary>
    /// Null orders the shortfall. Zero is a distinct, explicit quantity.
    /// </summary>
    [Display(Name = "Quantity to order (blank = shortfall)")]
    public int? PoQuantity { get; set; }

    [Display(Name = "Set status to")]
    public int? StatusDefinitionId { get; set; }

    [Display(Name = "Labor rate to add")]
    public int? LaborRateId { get; set; }

    [Display(Name = "Quantity")]
    public decimal LaborQuantity { get; set; } = 1;

    public IReadOnlyList<string> AvailableEvents { get; set; } = [];

    /// <summary>Action picklist options.</summary>
    public IReadOnlyList<AutomationActionOption> AvailableActions { get; set; } = [];

    public IReadOnlyList<string> AvailableOps { get; set; } = ["eq", "ne", "gt", "gte", "lt", "lte", "contains", "exists"];

    public IReadOnlyList<AutomationUserOption> AvailableUsers { get; set; } = [];

    public IReadOnlyList<AutomationStatusOption> AvailableStatuses { get; set; } = [];

    public IReadOnlyList<AutomationLaborRateOption> AvailableLaborRates { get; set; } = [];
}

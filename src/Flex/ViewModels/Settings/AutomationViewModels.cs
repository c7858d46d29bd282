using System.ComponentModel.DataAnnotations;
using Flex.Models;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Flex.ViewModels.Settings;

/// <summary>
/// A labor rate (or the flat call-out fee) the rule can put on the job — its id
/// and display name, plus the price and whether it's the flat fee. Loaded from
/// the database, like the status choices.
/// </summary>
public sealed record AutomationLaborRateOption(int Id, string Name, decimal Price, bool IsFlat);

/// <summary>
/// A tenant's recent rule executions, newest first — Settings → Automation →
/// "Recent runs". The rows read their rule name out of the stored plan JSON, so
/// this carries the already-shaped view rows rather than raw run entities.
/// </summary>
public class AutomationRunsViewModel
{
    public List<AutomationRunItemViewModel> Runs { get; set; } = new();
    public bool IsWebHosted { get; set; }
    public bool IsSandbox { get; set; }
}

/// <summary>One row of the recent-runs list.</summary>
public class AutomationRunItemViewModel
{
    public long Id { get; set; }
    public int RuleId { get; set; }
    /// <summary>
    /// No initializer, so this stays null unless the code shaping the rows sets it from the plan
    /// JSON; a view should allow for a missing name.
    /// </summary>
    public string RuleName { get; set; }
    public string TriggerEvent { get; set; } = string.Empty;
    public AutomationRunStatus Status { get; set; }
    public string ResultMessage { get; set; }
    public DateTime CreatedUtc { get; set; }
    /// <summary>
    /// Nullable, unlike CreatedUtc, so a run without a completion time shows none.
    /// </summary>
    public DateTime? CompletedUtc { get; set; }
}

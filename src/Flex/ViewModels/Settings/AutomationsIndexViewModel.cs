namespace Flex.ViewModels.Settings;

/// <summary>A quick-start template shown at the top of the automations index.</summary>
public class AutomationTemplateViewModel
{
    public string Key { get; set; } = "";
    /// <summary>True for templates that need further setup before they are useful.</summary>
    public bool NeedsSetup { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
}

/// <summary>The automations index page: quick-start templates and the org's rules.</summary>
public class AutomationsIndexViewModel
{
    public bool IsWebHosted { get; set; }
    public bool IsSandbox { get; set; }
    /// <summary>
    /// Both lists start empty so the page can iterate them without null checks.
    /// </summary>
    public List<AutomationTemplateViewModel> Templates { get; set; } = [];
    public List<AutomationListItemViewModel> Rules { get; set; } = [];
}

public class AutomationListItemViewModel
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string TriggerEvent { get; set; } = "";
    public string ActionLabel { get; set; } = "";
    public bool IsActive { get; set; }
    /// <summary>
    /// Counts consecutive failures, not total ones. TriggerCount is the cumulative counter.
    /// </summary>
    public int ConsecutiveFailureCount { get; set; }
    /// <summary>Cumulative number of times the rule fired.</summary>
    public int TriggerCount { get; set; }
    public DateTime? LastTriggeredUtc { get; set; }
    /// <summary>Creator display name, or null.</summary>
    public string? CreatedBy { get; set; }
}

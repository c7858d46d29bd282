namespace Flex.ViewModels;

public class SystemAdminOverviewViewModel
{
    // Organizations by lifecycle status.
    public int OrganizationCount { get; set; }
    /// <summary>
    /// The per-status counts are set independently. Nothing here makes them add up to
    /// OrganizationCount.
    /// </summary>
    public int ActiveCount { get; set; }
    public int TrialCount { get; set; }
    public int PastDueCount { get; set; }
    public int SuspendedCount { get; set; }
    public int CompedCount { get; set; }

    // Active users across all orgs.
    public int TotalActiveUsers { get; set; }

    // Assistant spend in the reporting window.
    public decimal AssistantSpendWindowUsd { get; set; }
    // Approximate monthly recurring revenue from modules.
    public decimal ModuleMrrUsd { get; set; }
    public int AssistantSuspendedCount { get; set; }
    public int WindowDays { get; set; }
}

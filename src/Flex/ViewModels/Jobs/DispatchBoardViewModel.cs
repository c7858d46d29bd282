using Flex.Models;
using Flex.ViewModels.Jobs.Details;

namespace Flex.ViewModels.Jobs;

/// <summary>Top-level view model for the Dispatch Board: all active jobs scheduled on a single date, rolled up into lane and sub-lane groups.</summary>
public class DispatchBoardViewModel
{
    public DateTime Date { get; set; }
    public int TotalJobs { get; set; }
    public bool CanManageJobs { get; set; }
    /// <summary>One row per leaf lane (and, when a lane has its own unparented jobs, one per root-parent row too), in tree display order.</summary>
    public List<DispatchGroupRow> Groups { get; set; } = new();
    /// <summary>
    /// Jobs with no lane appear here rather than in Groups.
    /// </summary>
    public List<DispatchJobCard> NoGroupJobs { get; set; } = new();
    public List<DispatchJobCard> UnassignedJobs { get; set; } = new();
}

/// <summary>One scheduling lane (a row in the dispatch board). IsLeaf marks the row the job's GroupId actually points at;
/// non-leaf rows are displayed ancestor headers only - jobs are assigned to the leaf, never to an ancestor row.</summary>
public class DispatchGroupRow
{
    public int GroupId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Color { get; set; }
    public int Depth { get; set; }
    public bool IsLeaf { get; set; }
    /// <summary>Every lane id in this row's subtree including itself - used for the "hide busy lanes" filter.</summary>
    public HashSet<int> DescendantIds { get; set; } = new();
    public List<string> MemberNames { get; set; } = new();
    public List<DispatchJobCard> Jobs { get; set; } = new();
}

/// <summary>Minimal card data for one job on the board: schedule, customer, status, assignees.</summary>
public class DispatchJobCard
{
    public int JobId { get; set; }
    public string JobNumber { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime Start { get; set; }
    public int DurationMinutes { get; set; }
    /// <summary>
    /// Derived and never stored; a 9:30 start with 90 minutes gives an 11:00 end, which can fall on
    /// the next day.
    /// </summary>
    public DateTime End => Start.AddMinutes(DurationMinutes);
    public JobStatus Status { get; set; }
    /// <summary>
    /// Light grey fallback for any status that is not given a colour.
    /// </summary>
    public string StatusColor { get; set; } = "#e9ecef";
    public List<JobAssigneeViewModel> Assignees { get; set; } = new();
}

using System.Collections.Generic;
using Flex.Models;

namespace Flex.ViewModels.Jobs;

// ====================== response shapes ======================

/// <summary>Response shape for FullCalendar `eventSources`.</summary>
public sealed class CalendarEventDto
{
    public int Id { get; set; }
    /// <summary>
    /// FullCalendar follows an event's url when it is clicked. There is no default, so it stays
    /// null unless set.
    /// </summary>
    public string Url { get; set; }
    public string Kind { get; set; } = "job";
    public string Title { get; set; } = "";
    public string Start { get; set; } = "";
    public string End { get; set; } = "";
    public string BackgroundColor { get; set; } = "";
    public string BorderColor { get; set; } = "";
    public string DisplayTime { get; set; } = "";
    public CalendarEventPropsDto ExtendedProps { get; set; } = new();
}

public sealed class CalendarEventPropsDto
{
    public string JobNumber { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string Status { get; set; } = "";
    public string JobType { get; set; }
    public decimal TotalPrice { get; set; }
    public string Description { get; set; } = "";
    public string ScheduledTime { get; set; } = "";
    public string ScheduledWindow { get; set; }
    public int DurationMinutes { get; set; }
    public string DurationText { get; set; } = "";
    public List<CalendarEventAssigneeDto> Assignees { get; set; } = new();
    public string AssigneeNames { get; set; } = "";
    /// <summary>
    /// This is nullable, unlike BackgroundColor, so an ungrouped event can carry no group color at
    /// all.
    /// </summary>
    public string? GroupColor { get; set; }
    public List<int> GroupIds { get; set; } = new();
    public int? TaskId { get; set; }
    public bool IsCompleted { get; set; }
    public bool IsAllDay { get; set; }
    public string? Notes { get; set; }
    public string? AssignedToId { get; set; }
}

public sealed class CalendarEventAssigneeDto
{
    public string UserId { get; set; } = "";
    public string Name { get; set; } = "";
    public int? GroupId { get; set; }
    public string? GroupName { get; set; }
    public string? GroupColor { get; set; }
    /// <summary>
    /// When not set, this is 0, so unordered assignees sort together at 0.
    /// </summary>
    public int GroupOrder { get; set; }
}

/// <summary>What kind of thing a line-item-add search hit refers to.</summary>
public enum LineItemSearchKind
{
    Material,
    Labor,
}

/// <summary>One row of the job detail page's "+ Line / + Labor" autocomplete.
/// <c>RateType</c> (e.g. "Hourly") is non-null when the hit is a labor-rate prefill;
/// <c>EmployeeCost</c> is the computed burdened cost.</summary>
public class LineItemSearchHit
{
    public LineItemSearchKind Kind { get; set; }
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }

    /// <summary><see langword="true"/> when the rate is interpreted as hourly.</summary>
    public bool IsHourly { get; set; }

    /// <summary>Non-null when this is a labor-rate prefill hit.</summary>
    public string? RateType { get; set; }

    /// <summary>The computed burdened cost of a labor-rate prefill hit.</summary>
    public decimal EmployeeCost { get; set; }

    // -- Material-hit only (null on labor rows) -------------------------------

    public string? Category { get; set; }
    public string? Sku { get; set; }
    public int? InStock { get; set; }
    public bool IsParent { get; set; }
    public bool IsMisc { get; set; }

    /// <summary>Rank used to order the hits.</summary>
    public int MatchRank { get; set; }
}

public class LineItemSearchResult
{
    /// <summary>True when the job was found.</summary>
    public bool JobFound { get; set; }
    public List<LineItemSearchHit> Hits { get; set; } = new();

    /// <summary>Sizes of the underlying full result sets, so a UI can show a
    /// "refine your search" hint when one exceeds <see cref="PerTypeCap"/>.</summary>
    public int MaterialMatches { get; set; }
    public int LaborMatches { get; set; }
    public int PerTypeCap { get; set; }
    /// <summary>
    /// With PerTypeCap 20, MaterialMatches 35 and LaborMatches 3, this is true, because one type
    /// over the cap is enough. If PerTypeCap is left at 0, any single match makes it true.
    /// </summary>
    public bool Truncated => MaterialMatches > PerTypeCap || LaborMatches > PerTypeCap;
}

using Flex.Models;

namespace Flex.ViewModels.Leads;

/// <summary>Server-side query for the triage inbox — filter/source/search in SQL, not in the page.</summary>
public sealed class LeadListQuery
{
    public LeadInboxFilter Filter { get; set; }
    public string? Search { get; set; }
    /// <summary><see cref="LeadSourceCatalog"/> value; null = any source.</summary>
    public string? Source { get; set; }
    /// <summary>
    /// Page is 1-based: with the default PageSize of 50, Page 1 holds items 1–50 and Page 2 holds
    /// items 51–100.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}

public sealed class LeadListResult
{
    public IReadOnlyList<Lead> Items { get; init; } = Array.Empty<Lead>();
    /// <summary>Leads without a linked survey — the row's survey quick action.</summary>
    public IReadOnlySet<int> NotSentLeadIds { get; init; } = new HashSet<int>();
    public int TotalCount { get; init; }
    public int Page { get; init; }
    public int PageSize { get; init; }
    /// <summary>Workspace-wide New total, shown beside the filters.</summary>
    public int NewCount { get; init; }
}

/// <summary>Manual lead / phone call entry.</summary>
public sealed class CreateLeadRequest
{
    public LeadType LeadType { get; set; }
    public string? ContactName { get; set; }
    public string? ContactPhone { get; set; }
    public string? ContactEmail { get; set; }
    public string? ServiceLabel { get; set; }
    public string? Summary { get; set; }
    public string? Notes { get; set; }
    public string? AssignedUserId { get; set; }
    /// <summary>When the request came in (a call may be logged later).</summary>
    public DateTime? ReceivedUtc { get; set; }
}

/// <summary>Edit in place from the triage drawer. Source, link state and conversion are not editable here.</summary>
public sealed class UpdateLeadTriageRequest
{
    public LeadStatus? Status { get; set; }
    public string? ContactName { get; set; }
    public string? ContactEmail { get; set; }
    public string? AssignedUserId { get; set; }
    public string? Notes { get; set; }
}

public sealed class LeadFeedbackRequest
{
    public string? Answer { get; set; }
    public string? Reason { get; set; }
    public string? Comment { get; set; }
}

/// <summary>Convert-lead input. Supply EXACTLY ONE of ExistingCustomerId / NewCustomer*.</summary>
public sealed class ConvertLeadRequest
{
    /// <summary>
    /// The exactly-one rule is not enforced by this type: an existing id and new-customer fields
    /// can both arrive, or neither can.
    /// </summary>
    public int? ExistingCustomerId { get; set; }
    public string? NewCustomerName { get; set; }
    public string? NewCustomerCompanyName { get; set; }
    public string? NewCustomerPhone { get; set; }
    public string? NewCustomerEmail { get; set; }
    public string? JobType { get; set; }
    public string? JobDescription { get; set; }
    /// <summary>Defaults on — a lead is a job request.</summary>
    public bool CreateJob { get; set; } = true;
}

/// <summary>Result envelope for lead write operations.</summary>
public sealed class LeadWriteResult
{
    public LeadWriteOutcome Outcome { get; init; }
    public string? Error { get; init; }
    public Lead? Lead { get; init; }
    /// <summary>
    /// Success is read from Outcome alone; Lead is set only by Ok.
    /// </summary>
    public bool Succeeded => Outcome == LeadWriteOutcome.Ok;

    public static LeadWriteResult Ok(Lead lead) => new() { Outcome = LeadWriteOutcome.Ok, Lead = lead };
    /// <summary>
    /// Lead stays null on failure.
    /// </summary>
    public static LeadWriteResult Fail(LeadWriteOutcome outcome, string? error = null) =>
        new() { Outcome = outcome, Error = error };
}

/// <summary>Lead-convert result.</summary>
public sealed class LeadConvertResult
{
    public LeadWriteOutcome Outcome { get; init; }
    public string? Error { get; init; }
    public int? CustomerId { get; init; }
    public int? JobId { get; init; }
    public bool CustomerCreated { get; init; }
    public bool AlreadyConverted { get; init; }
    public string? Warning { get; init; }
    /// <summary>
    /// With no Ok factory, a successful result is built with an initializer; CustomerId and JobId
    /// stay null unless set there.
    /// </summary>
    public bool Succeeded => Outcome == LeadWriteOutcome.Ok;

    /// <summary>
    /// CustomerId and JobId stay null, and CustomerCreated and AlreadyConverted stay false.
    /// </summary>
    public static LeadConvertResult Fail(LeadWriteOutcome outcome, string? error = null) =>
        new() { Outcome = outcome, Error = error };
}

/// <summary>
/// One possible-repeat-customer suggestion on a survey's source lead.
/// </summary>
public sealed record LeadCustomerMatch(
    int CustomerId,
    string? Name,
    string? CompanyName,
    string? Phone,
    string? Email,
    string MatchedOn);

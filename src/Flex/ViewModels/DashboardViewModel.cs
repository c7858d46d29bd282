using Flex.Models;

namespace Flex.ViewModels;

/// <summary>
/// The dashboard (Home/Index): open jobs, recent job activity, notifications and the setup checklist.
/// </summary>
public class DashboardViewModel
{
    public bool ShowJobsSections { get; set; }
    public bool CounterSalesMode { get; set; }
    public bool HasInventory { get; set; }
    public bool HasActiveChecklistTemplates { get; set; }

    /// <summary>Null unless the user may manage organizations.</summary>
    public OrgSetupChecklistState? SetupChecklist { get; set; }
    public bool ShowSetupTakeover { get; set; }

    public List<OpenJobViewModel> OpenJobs { get; set; } = new();
    public List<RecentActivityViewModel> RecentActivities { get; set; } = new();
    public List<Notification> Notifications { get; set; } = new();
}

/// <summary>
/// One open job on the dashboard, with the next step the user should take.
/// </summary>
public class OpenJobViewModel
{
    public int Id { get; set; }
    public string JobNumber { get; set; } = string.Empty;
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string? CustomerEmail { get; set; }
    public JobStatus Status { get; set; }
    public string StatusDisplay { get; set; } = string.Empty;
    public string PaymentStatus { get; set; } = string.Empty;
    public DateTime? ScheduledDate { get; set; }

    /// <summary>Null when the job has no pre-inspection checklist.</summary>
    public bool? ChecklistCompleted { get; set; }
    public bool HasAnyCharges { get; set; }
    public bool HasAnyInvoices { get; set; }
    public bool HasFinalizedInvoices { get; set; }
    public bool HasDraftInvoice { get; set; }
    public bool HasUnbilledLines { get; set; }
    public int? FirstUnpaidInvoiceId { get; set; }

    /// <summary>Charges not yet on any finalized invoice, and no invoice finalized yet.</summary>
    public bool CanGenerateInvoice => HasAnyCharges && HasUnbilledLines && !HasFinalizedInvoices;

    /// <summary>Charges added after an invoice was finalized.</summary>
    public bool CanTakeSupplementalPayment => HasFinalizedInvoices && HasUnbilledLines;

    public string NextSteps { get; set; } = string.Empty;
    public string NextStepsColor { get; set; } = string.Empty;
}

/// <summary>
/// One recent job update on the dashboard.
/// </summary>
public class RecentActivityViewModel
{
    public DateTime ActivityDate { get; set; }
    public string ActivityType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string JobNumber { get; set; } = string.Empty;
    public int JobId { get; set; }
    public string Icon { get; set; } = string.Empty;
    public string ColorClass { get; set; } = string.Empty;
}

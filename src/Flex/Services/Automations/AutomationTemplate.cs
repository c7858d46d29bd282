using Flex.Models;

namespace Flex.Services.Automations;

/// <summary>
/// A one-click starter for an automation. The conditions and action are real, engine-valid
/// definitions (<c>ConditionEvaluator</c> / executors read them at run time), so a seeded automation
/// works immediately; the rest are only <em>starting points</em> — tweak the recipient/amount, or
/// edit the JSON in the editor. Templates are inactive unless they opt in via
/// <see cref="StartActive"/>, so an admin always reviews one before it runs.
/// </summary>
public sealed record AutomationTemplate(
    string Key,
    string Name,
    string Description,
    string TriggerEvent,
    AutomationActionType ActionType,
    string? ConditionsJson,
    string? ActionParamsJson,
    // Whether a freshly-seeded instance of this template starts active. Full-chain templates flip
    // this on; notify-only templates that still need a recipient email stay inactive so they never
    // fire mail to a blank address.
    bool StartActive,
    // Which UI section this template is grouped under. Must be one of
    // AutomationTemplateCategories: these templates are a flat, fixed set (~a dozen), so the
    // category lives on the template — like Name and Description. The Workflows page renders one
    // section per category, in the order AutomationTemplateCategories.Ordered declares.
    string Category = AutomationTemplateCategories.Jobs);

/// <summary>
/// The fixed group names the Workflows page's template library is split into, in display order.
/// Each <see cref="AutomationTemplate"/>'s <see cref="AutomationTemplate.Category"/> must be one
/// of these exactly, so the UI's section filter never drops a template.
/// </summary>
public static class AutomationTemplateCategories
{
    /// <summary>
    /// These strings are both the section headings shown on the Workflows page and the values
    /// matched against each template's Category. Templates refer to the constants, so renaming a
    /// heading here keeps them consistent. A template that hard-codes the literal instead would not
    /// follow the rename.
    /// </summary>
    public const string Jobs = "Jobs";
    public const string Invoicing = "Invoicing";
    public const string InventoryPurchasing = "Inventory & purchasing";
    public const string CustomersSales = "Customers & sales";

    /// <summary>
    /// List order is section order on the page. A new category needs a constant and an entry here.
    /// A template whose Category is missing from this list gets no section to appear under.
    /// </summary>
    public static readonly IReadOnlyList<string> Ordered =
        new[] { Jobs, Invoicing, InventoryPurchasing, CustomersSales };
}

/// <summary>
/// Keys must stay unique regardless of case, because Find returns the first case-insensitive match
/// and would hide any later duplicate. Only two templates start active: invoice-completed-job and
/// draft-po-low-stock. The others carry placeholders that need editing first: an empty
/// assigneeUserIds list, laborRateId 0, or no recipient in the email params. The two job.completed
/// invoice templates are separate rules. If both were active, the collector would queue two
/// CreateInvoiceFromJob runs for every completed job. The first entry passes no Category, so it
/// falls into Jobs by default even though it sits above the Jobs banner. The status conditions
/// ("Cancelled", "Received", "Shipped") use eq, which compares case-insensitively. The
/// large-invoice threshold uses gte 5000, so a total of exactly 5000 matches, and so does a total
/// sent as the numeric string "5000.00".
/// </summary>
public static class AutomationTemplates
{
    /// <summary>Every built-in template.</summary>
    public static readonly IReadOnlyList<AutomationTemplate> All = new AutomationTemplate[]
    {
        // Job scheduled → text the customer: queues (doesn't send) an "on my way" text for review/send
        // in the Messaging workspace. Stays inactive until the Text Messaging module is on.
        new("text-customer-scheduled",
            "Text the customer when a job is scheduled",
            "When a job is scheduled, queue an \"on my way\" text to the customer. Added inactive — review the trigger and ETA " +
            "before turning it on (needs the Text Messaging module).",
            "job.scheduled",
            AutomationActionType.QueueOnMyWayText,
            ConditionsJson: null,
            ActionParamsJson: """{"etaMinutes":30}""",
            StartActive: false),

        // ---- Jobs ---------------------------------------------------------------------------

        new("assign-new-jobs",
            "Assign every new job to a default tech",
            "When a job is created, assign it to the technicians you pick. Added inactive — choose the assignees, " +
            "then turn it on.",
            "job.created",
            AutomationActionType.AssignJob,
            ConditionsJson: null,
            ActionParamsJson: """{"assigneeUserIds":[]}""",
            StartActive: false,
            Category: AutomationTemplateCategories.Jobs),

        new("add-fee-new-jobs",
            "Add a fee to every new job",
            "When a job is created, add a line from one of your labor rates (e.g. a flat \"Misc. Supplies Fee\"). " +
            "Added inactive — pick the labor rate, then turn it on.",
            "job.created",
            AutomationActionType.AddLaborChargeToJob,
            ConditionsJson: null,
            ActionParamsJson: """{"laborRateId":0,"quantity":1}""",
            StartActive: false,
            Category: AutomationTemplateCategories.Jobs),

        new("email-job-cancelled",
            "Email me when a job is cancelled",
            "When a job's status changes to Cancelled, send a notification email with the job details " +
            "(set the recipient).",
            "job.status_changed",
            AutomationActionType.SendNotificationEmail,
            ConditionsJson: """{"all":[{"field":"status","op":"eq","value":"Cancelled"}]}""",
            ActionParamsJson: """{"subject":"A job was cancelled","includePayload":true}""",
            StartActive: false,
            Category: AutomationTemplateCategories.Jobs),

        // ---- Invoicing ----------------------------------------------------------------------

        new("invoice-completed-job",
            "Invoice a job the moment it's completed",
            "When a job is marked completed, create its draft invoice automatically.",
            "job.completed",
            AutomationActionType.CreateInvoiceFromJob,
            ConditionsJson: null,
            ActionParamsJson: """{"markSent":false}""",
            StartActive: true,
            Category: AutomationTemplateCategories.Invoicing),

        new("invoice-and-mark-sent-completed-job",
            "Invoice a completed job and mark it sent",
            "When a job is completed, create its invoice, finalize it and mark it sent in one step. " +
            "Added inactive — use it instead of \"Invoice a job the moment it's completed\", not alongside it.",
            "job.completed",
            AutomationActionType.CreateInvoiceFromJob,
            ConditionsJson: null,
            ActionParamsJson: """{"markSent":true}""",
            StartActive: false,
            Category: AutomationTemplateCategories.Invoicing),

        new("email-invoice-paid",
            "Email me when an invoice is paid",
            "When an invoice is paid in full, send a notification email (set the recipient).",
            "invoice.paid",
            AutomationActionType.SendNotificationEmail,
            ConditionsJson: null,
            ActionParamsJson: """{"includePayload":true}""",
            StartActive: false,
            Category: AutomationTemplateCategories.Invoicing),

        new("email-large-invoice",
            "Email me about large invoices",
            "When an invoice totalling 5,000 or more is created, send a notification email for review " +
            "(set the recipient; adjust the amount in the condition).",
            "invoice.created",
            AutomationActionType.SendNotificationEmail,
            ConditionsJson: """{"all":[{"field":"total","op":"gte","value":5000}]}""",
            ActionParamsJson: """{"subject":"Large invoice created","includePayload":true}""",
            StartActive: false,
            Category: AutomationTemplateCategories.Invoicing),

        // ---- Inventory & purchasing ---------------------------------------------------------

        new("draft-po-low-stock",
            "Draft a PO when an item runs low",
            "When an item hits its reorder point, draft a purchase order to its preferred vendor.",
            "inventory.low_stock",
            AutomationActionType.DraftPurchaseOrderForLowStock,
            ConditionsJson: null,
            ActionParamsJson: null,
            StartActive: true,
            Category: AutomationTemplateCategories.InventoryPurchasing),

        new("email-low-stock",
            "Email me when an item runs low",
            "When an item hits its reorder point, send a notification email with the item, location and " +
            "stock level — useful for items with no preferred vendor, which the PO template skips " +
            "(set the recipient).",
            "inventory.low_stock",
            AutomationActionType.SendNotificationEmail,
            ConditionsJson: null,
            ActionParamsJson: """{"subject":"Item running low","includePayload":true}""",
            StartActive: false,
            Category: AutomationTemplateCategories.InventoryPurchasing),

        new("email-po-received",
            "Email me when a purchase order is received",
            "When a purchase order's status changes to Received, send a notification email (set the recipient).",
            "purchase_order.status_changed",
            AutomationActionType.SendNotificationEmail,
            ConditionsJson: """{"all":[{"field":"status","op":"eq","value":"Received"}]}""",
            ActionParamsJson: """{"subject":"Purchase order received","includePayload":true}""",
            StartActive: false,
            Category: AutomationTemplateCategories.InventoryPurchasing),

        // ---- Customers & sales --------------------------------------------------------------

        new("email-new-customer",
            "Email me when a customer is added",
            "When a new customer is created (in Flex, the API or an integration), send a notification " +
            "email with their details (set the recipient).",
            "customer.created",
            AutomationActionType.SendNotificationEmail,
            ConditionsJson: null,
            ActionParamsJson: """{"subject":"New customer added","includePayload":true}""",
            StartActive: false,
            Category: AutomationTemplateCategories.CustomersSales),

        new("email-sales-order-shipped",
            "Email me when a sales order ships",
            "When a sales order's status changes to Shipped, send a notification email (set the recipient).",
            "sales_order.status_changed",
            AutomationActionType.SendNotificationEmail,
            ConditionsJson: """{"all":[{"field":"status","op":"eq","value":"Shipped"}]}""",
            ActionParamsJson: """{"subject":"Sales order shipped","includePayload":true}""",
            StartActive: false,
            Category: AutomationTemplateCategories.CustomersSales),
    };

    /// <summary>Finds a template by its stable key (used by the UI's one-click actions).</summary>
    public static AutomationTemplate? Find(string key)
        => All.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase));
}

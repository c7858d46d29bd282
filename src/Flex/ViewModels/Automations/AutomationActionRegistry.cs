namespace Flex.ViewModels.Automations
{
    /// <summary>
    /// Operator-supplied parameters for <c>send_notification_email</c>.
    /// Controls the recipient list and whether the delivered notification
    /// payload is included in the email body. Serialized to the action's <c>ExecutionRecord</c>
    /// without modification (capped at 4000 chars on the way in).
    ///
    /// <para>
    /// <b><see cref="To"/> address handling:</b> comma- and/or semicolon-separated RFC-5321 email
    /// addresses. <c>MailService</c> validates each address via <c>MailAddress</c> and throws a
    /// <c>FormatException</c> on invalid input. Addresses are trimmed and empty separators are
    /// ignored. A blank <see cref="To"/> is valid: it delivers to all notification recipients
    /// (the platform admins + the event tenant owner).
    /// </para>
    ///
    /// <para>
    /// <b><see cref="Subject"/>:</b> optional override for the base subject the system always
    /// prepends the Flex domain-tag prefix to (<c>[Flex] [operator-notifications] …</c>).
    /// Plain text; HTML is not supported. When blank the system subject (event type name) is
    /// used unchanged.
    /// </para>
    ///
    /// <para>
    /// <b><see cref="IncludePayload"/>:</b> when <c>true</c> the email body includes the
    /// serialized <c>NotificationPayload</c> JSON as a code block. Defaults to <c>false</c>.
    /// </para>
    /// </summary>
    public sealed class SendNotificationEmailParams
    {
        /// <summary>
        /// Commas and semicolons both separate addresses. Empty entries between separators are
        /// skipped, so a trailing separator adds nothing. Null or blank sends to all notification
        /// recipients.
        /// </summary>
        public string? To { get; set; }
        /// <summary>
        /// Replaces only the base subject; the Flex prefix is always added in front. Blank keeps
        /// the event type name.
        /// </summary>
        public string? Subject { get; set; }
        /// <summary>
        /// Omitted in stored JSON means false, so the body leaves out the payload.
        /// </summary>
        public bool IncludePayload { get; set; }
    }

    /// <summary>
    /// Operator-supplied parameters for <c>create_invoice_from_job</c>.
    /// IncludeOpenExtras and CopyAssignees are fixed
    /// properties of this action (status-entered invoice creation is a system automation, not a
    /// user-driven Create invoice click), so the only operator-tunable knob is whether the new
    /// invoice should be sent in one step.
    /// </summary>
    public sealed class CreateInvoiceFromJobParams
    {
        /// <summary>
        /// Omitted means false, so the new invoice is created without being sent in the same step.
        /// </summary>
        public bool MarkSent { get; set; }
    }

    /// <summary>
    /// Operator-supplied parameters for the <c>draft_purchase_order</c> automation action.
    /// Today the only tunable knob is the quantity the new draft PO should
    /// order on the replenishment line, so a single nullable int covers the contract.
    /// </summary>
    public sealed class DraftPurchaseOrderParams
    {
        /// <summary>
        /// Quantity (in <see cref="Flex.Models.Item.BaseUnit"/>) the draft PO should order on
        /// the line. Nullable so an operator who leaves the field blank inherits the action's
        /// default reorder quantity. The action's executor resolves the effective qty as
        /// <c>Quantity ?? item.ReorderQuantity ?? 1</c> (and clamps a non-positive value to 1).
        /// </summary>
        public int? Quantity { get; set; }
    }

    /// <summary>
    /// Operator-supplied parameters for the <c>assign_job</c> automation action.
    /// Captures the assignee selection the
    /// function used to have hardcoded as its single ASSIGNEE (the dispatcher) — unlike
    /// <c>draft_purchase_order</c>'s quantity knob, this one is load-bearing: an empty list still
    /// assigns the selected user, but a list that names users drives the whole selection.
    /// </summary>
    public sealed class AssignJobParams
    {
        /// <summary>
        /// The users to assign, as ASP.NET user-id strings in the operator-chosen order. The first
        /// entry becomes the primary assignee; the rest become co-assignees. May be empty —
        /// <c>FunctionPropertyAssigner</c> falls back to the function's currently-selected user.
        /// </summary>
        public List<string> AssigneeUserIds { get; set; } = new();
    }

    /// <summary>
    /// Operator-supplied parameters for the <c>set_job_status</c> automation action:
    /// the job's workflow
    /// status to transition to, as an operator option id (a <c>FindingListData</c> option id).
    /// The replacement for the single <c>set_status_value</c> action, which
    /// was hardcoded to the tenant's statically tagged "Ready for Invoice" option.
    /// </summary>
    public sealed class SetJobStatusParams
    {
        /// <summary>
        /// The target status's operator option id, mirroring <c>AssignJobParams.AssigneeUserIds</c>'s
        /// raw-id pass-through into the action's <c>ExecutionRecord.PayloadJson</c> audit trail — no
        /// separate URL-path id defence is needed because this flows into a DB record, never a route.
        /// </summary>
        public int StatusDefinitionId { get; set; }
    }

    /// <summary>
    /// Operator-supplied parameters for the <c>add_labor_charge_to_job</c> automation action:
    /// the labor rate to attach
    /// to a job as a chargeable line item. Stores exactly one id — the single "labour" rate the
    /// operator picks once in the action-edit modal.
    /// </summary>
    public sealed class AddLaborChargeToJobParams
    {
        /// <summary>The attempt step's default always-apply pass count.</summary>
        public const decimal DefaultQuantity = 1m;

        /// <summary>
        /// Mirrors <c>Flex.Core.Services.AutomationRunner.AutomationExecutionGuards.MaxLaborChargeQuantity</c>
        /// — kept in sync by the architecture-guard ratchet.
        /// </summary>
        public const decimal MaxQuantity = 1000m;

        /// <summary>
        /// Plain int, so configuration JSON that omits it binds to 0. Nothing in this class checks
        /// that the id names a rate.
        /// </summary>
        public int LaborRateId { get; set; }

        /// <summary>
        /// How many times the attempt step re-applies the action's labor rate. Nullable so a
        /// configuration saved before this field existed (and JSON that omits it) resolves to
        /// <see cref="DefaultQuantity"/> with no schema work. The runner normalizes a null or
        /// non-positive value up to <see cref="DefaultQuantity"/>, so existing single-pass actions
        /// behave unchanged. Out-of-range positive values flow unchanged into
        /// <c>AddLaborChargeExecuteInput</c> (which refuses oversized queues) and are capped at
        /// <see cref="MaxQuantity"/> only by the standalone admin-form path.
        /// </summary>
        public decimal? Quantity { get; set; }
    }

    /// <summary>
    /// Operator-supplied parameters for the <c>queue_on_my_way</c> automation action.
    ///
    /// <para>
    /// <b><see cref="EtaMinutes"/>:</b> minutes from queue time to PostAt. Server-clamped to
    /// <c>[10, 120]</c> by the wrapper layer (in that range regardless of the user-facing menu's
    /// 10/20/30/60 picker so the admin form can express values the menu doesn't expose).
    /// </para>
    /// </summary>
    public sealed class QueueOnMyWayParams
    {
        /// <summary>
        /// Dispatcher's ETA promise, in minutes from the time of queueing to PostAt. Raw user
        /// input, clamp to <c>[10, 120]</c> server-side at <c>SmsWrappers.PostMyWayServerSideAsync</c>;
        /// the user-facing menu picks from <c>{ 10, 20, 30, 60 }</c>, the admin builder can
        /// express values outside that set. Defaults to 30 (the same value the Send Service Update
        /// popup uses).
        /// </summary>
        public int EtaMinutes { get; set; } = 30;
    }
}

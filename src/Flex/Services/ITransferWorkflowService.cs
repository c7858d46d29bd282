/*
 * Declares the transfer workflow, in which every call carries the organization id and the acting
 * ApplicationUser and returns a TransferWorkflowResult. A transfer comes either from a job or from
 * a StandaloneTransferRequest. The later steps take the transfer id: picking everything, start,
 * complete, fail, cancel, submit, approve and reject. Reject requires a reason, while cancel and
 * creation from a job take an optional audit note. Line-level calls also take a line id, and the
 * waypoint calls take a waypoint id.
 */
using Flex.Models;
using Flex.ViewModels.Jobs;

namespace Flex.Services;

/// <summary>
/// The transfer workflow behind the REST transfers endpoints and the MCP transfer tools. Every
/// step answers a <see cref="TransferWorkflowResult"/> rather than throwing; the lookups are
/// scoped to <c>organizationId</c>.
/// </summary>
public interface ITransferWorkflowService
{
    Task<TransferWorkflowResult> CreateForJobAsync(
        int jobId, int organizationId, ApplicationUser actor, string? auditNote = null, CancellationToken ct = default);

    Task<TransferWorkflowResult> CreateStandaloneAsync(
        StandaloneTransferRequest request, int organizationId, ApplicationUser actor, CancellationToken ct = default);

    Task<TransferWorkflowResult> PickAllAsync(int transferId, int organizationId, ApplicationUser actor, CancellationToken ct = default);

    Task<TransferWorkflowResult> StartAsync(int transferId, int organizationId, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>
    /// Completion takes an optional list of TransferFailedLine entries, which is null by default.
    /// </summary>
    Task<TransferWorkflowResult> CompleteAsync(
        int transferId, int organizationId, ApplicationUser actor,
        IReadOnlyList<TransferFailedLine>? failedLines = null, CancellationToken ct = default);

    Task<TransferWorkflowResult> FailAsync(int transferId, int organizationId, ApplicationUser actor, CancellationToken ct = default);

    Task<TransferWorkflowResult> CancelAsync(
        int transferId, int organizationId, ApplicationUser actor, string? auditNote = null, CancellationToken ct = default);

    Task<TransferWorkflowResult> ApproveAsync(int transferId, int organizationId, ApplicationUser actor, CancellationToken ct = default);

    Task<TransferWorkflowResult> RejectAsync(
        int transferId, int organizationId, ApplicationUser actor, string reason, CancellationToken ct = default);

    Task<TransferWorkflowResult> SubmitAsync(int transferId, int organizationId, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>
    /// Picking and unpicking take an optional quantity, while SetLineQuantityAsync needs one.
    /// </summary>
    Task<TransferWorkflowResult> PickLineAsync(
        int transferId, int lineId, int? quantity, int organizationId, ApplicationUser actor, CancellationToken ct = default);

    Task<TransferWorkflowResult> UnpickLineAsync(
        int transferId, int lineId, int? quantity, int organizationId, ApplicationUser actor, CancellationToken ct = default);

    Task<TransferWorkflowResult> SetLineQuantityAsync(
        int transferId, int lineId, int quantity, int organizationId, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>
    /// A scan names the transfer and a barcode, with an optional location id.
    /// </summary>
    Task<TransferWorkflowResult> ScanAsync(
        int transferId, string barcode, int? locationId, int organizationId, ApplicationUser actor, CancellationToken ct = default);

    Task<TransferWorkflowResult> AdvanceWaypointAsync(
        int transferId, int waypointId, TransferWaypointStep step, int organizationId, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>
    /// Skipping a waypoint takes an optional redirect target, while RedirectLineAsync needs a
    /// target and takes an optional reason.
    /// </summary>
    Task<TransferWorkflowResult> SkipWaypointAsync(
        int transferId, int waypointId, TransferRedirectTarget? redirectTo, int organizationId, ApplicationUser actor,
        CancellationToken ct = default);

    Task<TransferWorkflowResult> RedirectLineAsync(
        int transferId, int lineId, TransferRedirectTarget target, string? reason, int organizationId, ApplicationUser actor,
        CancellationToken ct = default);
}

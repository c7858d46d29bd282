using System.Collections.Generic;
using System.Threading.Tasks;
using Flex.Models;

namespace Flex.Services;

    /// <summary>
    /// Service interface for managing transfer approval workflows
    /// </summary>
    public interface ITransferApprovalService
    {
        /// <summary>
        /// Checks if a transfer requires approval based on configured thresholds and requirements
        /// </summary>
        /// <param name="transfer">The transfer log to check</param>
        /// <returns>True if approval is required, false otherwise</returns>
        Task<bool> RequiresApproval(LocationTransferLog transfer);

        /// <summary>
        /// Creates a new approval request for a transfer
        /// </summary>
        /// <param name="transfer">The transfer log requiring approval</param>
        /// <param name="requesterId">The ID of the user requesting the approval</param>
        /// <returns>Created approval record</returns>
        Task<TransferApproval> RequestApproval(LocationTransferLog transfer, string requesterId);

        /// <summary>
        /// Approves a transfer approval request
        /// </summary>
        /// <param name="approvalId">ID of the approval to approve</param>
        /// <param name="approverId">ID of the approver</param>
        /// <returns>True if approval was successful, false otherwise</returns>
        Task<bool> ApproveTransfer(int approvalId, string approverId);

        /// <summary>
        /// Rejects a transfer approval request
        /// </summary>
        /// <param name="approvalId">ID of the approval to reject</param>
        /// <param name="approverId">ID of the approver</param>
        /// <param name="reason">Reason for rejection</param>
        /// <returns>True if rejection was successful, false otherwise</returns>
        Task<bool> RejectTransfer(int approvalId, string approverId, string reason);

        /// <summary>
        /// Gets all pending approval requests for an organization
        /// </summary>
        /// <param name="organizationId">Organization ID</param>
        /// <returns>List of pending approval records</returns>
        Task<IEnumerable<TransferApproval>> GetPendingApprovals(int organizationId);

        /// <summary>
        /// Calculates the total value of a transfer based on cost or retail pricing
        /// </summary>
        /// <param name="transfer">Transfer to calculate value for</param>
        /// <returns>Total transfer value</returns>
        Task<decimal> CalculateTransferValue(LocationTransferLog transfer);

        /// <summary>
        /// Gets the count of pending approvals for a specific organization (used for UI badge)
        /// </summary>
        /// <param name="organizationId">Organization ID</param>
        /// <returns>Count of pending approvals</returns>
        Task<int> GetPendingApprovalsCount(int organizationId);

        /// <summary>
        /// Persists a pending approval row and flags the transfer, without sending any email.
        /// </summary>
        Task<TransferApproval> RecordApprovalRequestAsync(LocationTransferLog transfer, string requesterId);

        /// <summary>
        /// Sends the approval-request emails to the organization's managers and admins.
        /// </summary>
        Task NotifyApprovalRequestedAsync(LocationTransferLog transfer, string requesterId);

        /// <summary>
        /// The reason the approval cannot go ahead (its units are on other active transfers), or null.
        /// </summary>
        Task<string?> ApprovalConflictAsync(int approvalId);
    }

/*
 * Runs the approval workflow for location transfers whose item value meets a configured threshold.
 * CalculateTransferValue sums the numeric "Value" properties of a transfer's items.
 * RequiresApproval compares that sum to the threshold, and RequestApproval records a pending
 * TransferApproval, marks the transfer pending and emails the organization's managers and admins.
 * ApproveTransfer and RejectTransfer act only on a pending approval: they record the decision,
 * move the transfer to InTransit or Cancelled, save, then email the requester. The two query
 * methods list or count the pending approvals for one organization.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Flex.Models;
using Flex.Data;
using Microsoft.AspNetCore.Identity;

namespace Flex.Services
{
    /// <summary>
    /// Service for handling transfer approval workflow
    /// </summary>
    public class TransferApprovalService : ITransferApprovalService
    {
        private readonly ApplicationDbContext _context;
        private readonly IConfiguration _configuration;
        private readonly ILogger<TransferApprovalService> _logger;
        private readonly IEmailService _emailService;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly decimal _approvalThreshold;

        public TransferApprovalService(
            ApplicationDbContext context,
            IConfiguration configuration,
            ILogger<TransferApprovalService> logger,
            IEmailService emailService,
            UserManager<ApplicationUser> userManager)
        {
            _context = context;
            _configuration = configuration;
            _logger = logger;
            _emailService = emailService;
            _userManager = userManager;
            // Read once at construction, so this instance keeps the value it started with; it
            // defaults to 1000 when the TransferApproval:ValueThreshold key is absent.
            _approvalThreshold = configuration.GetValue<decimal>("TransferApproval:ValueThreshold", 1000m);
        }

        /// <summary>
        /// Determines if a transfer requires approval based on value threshold
        /// </summary>
        public async Task<bool> RequiresApproval(LocationTransferLog transfer)
        {
            var totalValue = await CalculateTransferValue(transfer);
            // The comparison is inclusive: with a threshold of 1000, a transfer worth exactly 1000
            // needs approval and one worth 999.99 does not.
            return totalValue >= _approvalThreshold;
        }

        /// <summary>
        /// Creates an approval request for a transfer
        /// </summary>
        public async Task<TransferApproval> RequestApproval(LocationTransferLog transfer, string requesterId)
        {
            // The value is computed now and stored on the approval, so the record holds the total
            // as it stood at request time.
            var transferValue = await CalculateTransferValue(transfer);

            var approval = new TransferApproval
            {
                LocationTransferLogId = transfer.Id,
                RequesterId = requesterId,
                RequestedDate = DateTime.UtcNow,
                Status = ApprovalStatus.Pending,
                TransferValue = transferValue
            };

            // The approval and the transfer's new flags are saved before any email is attempted,
            // so a failing mail does not undo the request.
            _context.Add(approval);

            // Update transfer status
            transfer.RequiresApproval = true;
            transfer.Status = TransferStatus.Pending;
            await _context.SaveChangesAsync();

            // Send email to managers and admins
            var allUsers = await _context.Users
                .Where(u => u.OrganizationId == transfer.OrganizationId)
                .ToListAsync();

            // Check roles in memory for reliability across providers
            var managers = new List<ApplicationUser>();
            // Each user costs up to two role lookups. A user found in Manager is not checked again
            // for OrganizationAdmin, so someone holding both roles is added only once.
            foreach (var user in allUsers)
            {
                bool isManager = await _userManager.IsInRoleAsync(user, "Manager");
                if (!isManager) isManager = await _userManager.IsInRoleAsync(user, "OrganizationAdmin");
                
                if (isManager)
                {
                    managers.Add(user);
                }
            }

            // Looked up by primary key; the display name joins first and last name with a single
            // space.
            var requester = await _context.Users.FindAsync(requesterId);
            var requesterName = requester.FirstName + " " + requester.LastName;

            foreach (var manager in managers)
            {
                // Each send has its own try block, so a failure for one address is logged and the
                // remaining managers still get their email; the approval is returned either way.
                try
                {
                    await _emailService.SendApprovalRequestedEmail(
                        manager.Email,
                        manager.FirstName + " " + manager.LastName,
                        transfer.Id,
                        requesterName);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Failed to send approval request email to {manager.Email}");
                }
            }

            _logger.LogInformation($"Transfer {transfer.Id} approval requested by {requesterName}");

            return approval;
        }

        /// <summary>
        /// Approves a transfer request
        /// </summary>
        public async Task<bool> ApproveTransfer(int approvalId, string approverId)
        {
            // Transfer items are loaded with the transfer so the loop below can flag every item,
            // and Requester is loaded for the result email.
            var approval = await _context.Set<TransferApproval>()
                .Include(a => a.Transfer)
                    .ThenInclude(t => t.TransferItems)
                .Include(a => a.Requester)
                .FirstOrDefaultAsync(a => a.Id == approvalId);

            if (approval == null)
                return false;

            // Only a pending approval can be approved, so a decision already made is not overwritten.
            if (approval.Status != ApprovalStatus.Pending)
                return false;

            approval.Status = ApprovalStatus.Approved;
            approval.ApproverId = approverId;
            approval.ApprovalDate = DateTime.UtcNow;

            // Update transfer status to InTransit (approved means it can ship)
            approval.Transfer.Status = TransferStatus.InTransit;

            // Mark items as in-transit
            foreach (var transferItem in approval.Transfer.TransferItems)
            {
                // Each item is looked up by id. An id with no matching row is skipped without
                // error; a found item is marked in transit and tied to this transfer through
                // ActiveTransferId.
                var item = await _context.Set<Item>()
                    .FindAsync(transferItem.ItemId);
                if (item != null)
                {
                    item.IsInTransit = true;
                    item.ActiveTransferId = approval.Transfer.Id;
                }
            }

            // The approval fields, the transfer status and all item flags are written in this one
            // call, before the email is attempted.
            await _context.SaveChangesAsync();

            // Send email to requester
            try
            {
                // The true flag reports an approval; no reason is passed because an approval
                // carries none.
                await _emailService.SendApprovalResultEmail(
                    approval.Requester.Email,
                    approval.Requester.FirstName + " " + approval.Requester.LastName,
                    approval.Transfer.Id,
                    true,
                    null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to send approval notification email to {approval.Requester.Email}");
            }

            _logger.LogInformation($"Transfer {approval.Transfer.Id} approved by user {approverId}");

            return true;
        }

        /// <summary>
        /// Rejects a transfer request
        /// </summary>
        public async Task<bool> RejectTransfer(int approvalId, string approverId, string reason)
        {
            // Transfer items are not loaded here because a rejection does not touch them.
            var approval = await _context.Set<TransferApproval>()
                .Include(a => a.Transfer)
                .Include(a => a.Requester)
                .FirstOrDefaultAsync(a => a.Id == approvalId);

            if (approval == null)
                return false;

            // As with approval, only a pending approval can be refused, so no item has yet been
            // marked in transit by an approval of it.
            if (approval.Status != ApprovalStatus.Pending)
                return false;

            approval.Status = ApprovalStatus.Rejected;
            approval.ApproverId = approverId;
            approval.ApprovalDate = DateTime.UtcNow;
            // The reason is stored on the approval and also passed to the requester's email.
            approval.RejectionReason = reason;

            // Update transfer status to Cancelled
            approval.Transfer.Status = TransferStatus.Cancelled;

            // The rejected approval and the cancelled transfer are saved together before the email
            // is attempted.
            await _context.SaveChangesAsync();

            // Send email to requester
            try
            {
                await _emailService.SendApprovalResultEmail(
                    approval.Requester.Email,
                    approval.Requester.FirstName + " " + approval.Requester.LastName,
                    approval.Transfer.Id,
                    false,
                    reason);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to send rejection notification email to {approval.Requester.Email}");
            }

            _logger.LogInformation($"Transfer {approval.Transfer.Id} rejected by user {approverId}");

            return true;
        }

        /// <summary>
        /// Gets all pending approvals for an organization
        /// </summary>
        public async Task<IEnumerable<TransferApproval>> GetPendingApprovals(int organizationId)
        {
            // Transfer locations and each transfer item's Item and ItemTemplate are loaded so a
            // caller can display a pending approval without further queries; the newest requests
            // come first.
            return await _context.Set<TransferApproval>()
                .Include(a => a.Transfer)
                .Include(a => a.Requester)
                .Include(a => a.Transfer.SourceLocation)
                .Include(a => a.Transfer.DestinationLocation)
                .Include(a => a.Transfer.TransferItems)
                    .ThenInclude(ti => ti.Item)
                .Include(a => a.Transfer.TransferItems)
                    .ThenInclude(ti => ti.ItemTemplate)
                .Where(a => a.Status == ApprovalStatus.Pending && 
                           a.Transfer.OrganizationId == organizationId)
                .OrderByDescending(a => a.RequestedDate)
                .ToListAsync();
        }

        /// <summary>
        /// Gets count of pending approvals for an organization
        /// </summary>
        public async Task<int> GetPendingApprovalsCount(int organizationId)
        {
            // Uses the same filter as GetPendingApprovals, but the count is computed by the
            // database without loading the rows.
            return await _context.Set<TransferApproval>()
                .Where(a => a.Status == ApprovalStatus.Pending && 
                           a.Transfer.OrganizationId == organizationId)
                .CountAsync();
        }

        /// <summary>
        /// Calculates the total value of items in a transfer
        /// </summary>
        public async Task<decimal> CalculateTransferValue(LocationTransferLog transfer)
        {
            decimal totalValue = 0m;

            // Items are read from the database by transfer id rather than from
            // transfer.TransferItems, so only saved transfer items are counted.
            var transferItems = await _context.LocationTransferItems
                .Where(ti => ti.LocationTransferLogId == transfer.Id)
                .ToListAsync();

            foreach (var transferItem in transferItems)
            {
                // Get item value from ItemProperty
                var valueProperties = await _context.ItemProperties
                    .Where(p => p.ItemId == transferItem.ItemId && 
                               p.PropertyName == "Value")
                    .ToListAsync();

                foreach (var prop in valueProperties)
                {
                    // Parsing uses the current culture, and non-numeric text is skipped without
                    // error. For example, "12.50" and "7" give 19.50, while "n/a" adds nothing.
                    if (decimal.TryParse(prop.PropertyValue, out decimal value))
                    {
                        totalValue += value;
                    }
                }
            }

            // Returns 0 when the transfer has no items or no parseable values, so with a positive
            // threshold such a transfer does not require approval.
            return totalValue;
        }
    }
}

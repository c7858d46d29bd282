/*
 * Decides whether a location transfer needs approval, records the approval request, and resolves
 * it. A transfer needs approval when its value, summed from each listed unit's "Value" property,
 * reaches a configured threshold. A request saves a pending TransferApproval, marks the transfer
 * pending, and then emails each user in the organization who holds the Manager or
 * OrganizationAdmin role. Before approving, the code checks that none of the transfer's units are
 * on another transfer, then moves the transfer, its lines, its units and their bundles into
 * transit; rejecting cancels the transfer. Approve and reject act only on pending approvals, save
 * before emailing the requester, and log email failures instead of throwing them.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore.Query;

namespace Flex.Services;

public class TransferApprovalService : ITransferApprovalService
{
    private readonly ApplicationDbContext _context;
    private readonly IConfiguration _configuration;
    private readonly ILogger<TransferApprovalService> _logger;
    private readonly IEmailService _emailService;
    private readonly UserManager<ApplicationUser> _userManager;
    /// <summary>
    /// Read once in the constructor from TransferApproval:ValueThreshold, defaulting to 1000 when
    /// the key is absent.
    /// </summary>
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
        _approvalThreshold = configuration.GetValue<decimal>("TransferApproval:ValueThreshold", 1000);
    }

    /// <summary>
    /// Determines if a transfer requires approval based on value threshold
    /// </summary>
    public async Task<bool> RequiresApproval(LocationTransferLog transfer)
    {
        var totalValue = await CalculateTransferValue(transfer);
        // The comparison is inclusive, so with the default threshold a transfer worth exactly 1000
        // requires approval.
        return totalValue >= _approvalThreshold;
    }

    /// <summary>
    /// Creates an approval request for a transfer
    /// </summary>
    public async Task<TransferApproval> RequestApproval(LocationTransferLog transfer, string requesterId)
    {
        // The approval row is saved before any notification work starts, so an exception raised
        // while notifying leaves the pending row in place.
        var approval = await RecordApprovalRequestAsync(transfer, requesterId);
        await NotifyApprovalRequestedAsync(transfer, requesterId);
        return approval;
    }

    /// <summary>
    /// Persist a pending approval row and flag the transfer. No email — the
    /// caller sends notifications separately (see <see cref="NotifyApprovalRequestedAsync"/>).
    /// </summary>
    public async Task<TransferApproval> RecordApprovalRequestAsync(LocationTransferLog transfer, string requesterId)
    {
        // The value is stored as a snapshot; later edits to item Value properties do not update
        // TransferValue.
        var totalValue = await CalculateTransferValue(transfer);

        var approval = new TransferApproval
        {
            LocationTransferLogId = transfer.Id,
            RequesterId = requesterId,
            RequestedDate = DateTime.UtcNow,
            Status = ApprovalStatus.Pending,
            TransferValue = totalValue
        };

        _context.Add(approval);
        // These transfer flags are committed by the same SaveChangesAsync as the new approval row.
        transfer.RequiresApproval = true;
        transfer.Status = TransferStatus.Pending;
        await _context.SaveChangesAsync();

        return approval;
    }

    /// <summary>
    /// Sends approval-request notification emails to all managers and organization admins in the org.
    /// </summary>
    public async Task NotifyApprovalRequestedAsync(LocationTransferLog transfer, string requesterId)
    {
        // Loads every user in the organization and then filters by role one user at a time, which
        // costs up to two role queries per user.
        var managersInOrg = await _context.Users
            .Where(u => u.OrganizationId == transfer.OrganizationId)
            .ToListAsync();

        var managers = new List<ApplicationUser>();
        foreach (var user in managersInOrg)
        {
            var isManager = await _userManager.IsInRoleAsync(user, "Manager");
            if (!isManager)
            {
                // OrganizationAdmin is checked only when Manager is false, so a user holding both
                // roles is added once.
                isManager = await _userManager.IsInRoleAsync(user, "OrganizationAdmin");
            }
            if (isManager)
            {
                managers.Add(user);
            }
        }

        // requesterId is expected to match an existing user; if FindAsync returns null, the
        // dereference on the next line throws.
        var requester = await _context.Users.FindAsync(requesterId);
        var requesterName = $"{requester!.FirstName} {requester.LastName}";

        foreach (var manager in managers)
        {
            // Each send has its own try block, so one failed email is logged and the remaining
            // managers are still notified.
            try
            {
                await _emailService.SendApprovalRequestedEmail(
                    manager.Email!,
                    $"{manager.FirstName} {manager.LastName}",
                    transfer.Id,
                    requesterName,
                    transfer.OrganizationId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to send approval request email to {Email}", manager.Email);
            }
        }

        _logger.LogInformation("Transfer {TransferId} approval requested by {Requester}", transfer.Id, requesterName);
    }

    /// <summary>
    /// Checks if units in this approval are on other active transfers
    /// </summary>
    public async Task<string?> ApprovalConflictAsync(int approvalId)
    {
        // TransferItems are included so that the transfer passed to UnitsOnAnotherTransferAsync
        // carries its lines.
        var approval = await _context.Set<TransferApproval>()
            .Include(a => a.Transfer)
                .ThenInclude(t => t.TransferItems)
            .FirstOrDefaultAsync(a => a.Id == approvalId);

        // An unknown approval id or a missing transfer returns null, the same result as having no
        // conflict.
        if (approval?.Transfer == null)
            return null;

        var conflicts = await StockTransferLines.UnitsOnAnotherTransferAsync(
            _context,
            approval.Transfer,
            approval.Transfer.OrganizationId);

        // Null means approval may proceed; otherwise the conflicting units are joined with ", "
        // into the message.
        return conflicts.Count == 0
            ? null
            : $"Cannot approve. These units are already on another transfer: {string.Join(", ", conflicts)}";
    }

    /// <summary>
    /// Approves a transfer request
    /// </summary>
    public async Task<bool> ApproveTransfer(int approvalId, string approverId)
    {
        var approval = await _context.Set<TransferApproval>()
            .Include(a => a.Transfer)
                .ThenInclude(t => t.TransferItems)
            .Include(a => a.Requester)
            .FirstOrDefaultAsync(a => a.Id == approvalId);

        // A missing approval, one that is no longer pending, or one with conflicting units all
        // return false without any reason; ApprovalConflictAsync supplies the reason for
        // conflicts. Approving twice, or approving after a rejection, changes nothing.
        if (approval == null)
            return false;

        if (approval.Status != ApprovalStatus.Pending)
            return false;

        if ((await StockTransferLines.UnitsOnAnotherTransferAsync(_context, approval.Transfer, approval.Transfer.OrganizationId)).Count > 0)
            return false;

        approval.Status = ApprovalStatus.Approved;
        approval.ApproverId = approverId;
        approval.ApprovalDate = DateTime.UtcNow;

        // The transfer moves straight from Pending to InTransit.
        approval.Transfer.Status = TransferStatus.InTransit;

        // A set, so a bundle shared by several units is collected once.
        var bundleIds = new HashSet<int>();

        foreach (var ti in approval.Transfer.TransferItems)
        {
            // Returned or Failed lines keep their status, and their units are not marked as in
            // transit.
            if (ti.Status == TransferItemStatus.Returned || ti.Status == TransferItemStatus.Failed)
                continue;

            ti.Status = TransferItemStatus.InTransit;
            ti.IsPendingSync = true;

            // One query per line; limiting it to the transfer's organization means listed ids
            // belonging to another organization are left untouched.
            var rowIds = StockTransferLines.ItemIds(ti);
            var items = await _context.Set<Item>()
                .Where(i => rowIds.Contains(i.Id)
                    && i.OrganizationId == approval.Transfer.OrganizationId)
                .ToListAsync();

            foreach (var item in items)
            {
                item.IsInTransit = true;
                item.ActiveTransferId = approval.Transfer.Id;
                // Both the transfer Id and its SyncId are stamped on the unit, and IsPendingSync
                // is raised for it.
                item.ActiveTransferSyncId = approval.Transfer.SyncId;
                item.IsPendingSync = true;

                if (item.BundleId.HasValue)
                    bundleIds.Add(item.BundleId.Value);
            }
        }

        // The bundle query is skipped when no affected unit belongs to a bundle.
        if (bundleIds.Count > 0)
        {
            var bundles = await _context.Bundles
                .Where(b => bundleIds.Contains(b.Id))
                .ToListAsync();
            foreach (var bundle in bundles)
                bundle.IsInTransit = true;
        }

        // Every status change is committed in this single save, and the requester is emailed only
        // after it succeeds.
        await _context.SaveChangesAsync();

        // Notify requester
        try
        {
            // Requester was loaded by the Include above; Email is assumed to be set.
            await _emailService.SendApprovalResultEmail(
                approval.Requester.Email!,
                $"{approval.Requester.FirstName} {approval.Requester.LastName}",
                approval.Transfer.Id,
                approved: true,
                rejectionReason: null,
                approval.Transfer.OrganizationId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send approval notification email to {Email}", approval.Requester.Email);
        }

        _logger.LogInformation("Transfer {TransferId} approved by user {ApproverId}", approval.Transfer.Id, approverId);

        // Returns true even when the notification email failed, because the approval itself was
        // saved.
        return true;
    }

    /// <summary>
    /// Rejects a transfer request
    /// </summary>
    public async Task<bool> RejectTransfer(int approvalId, string approverId, string reason)
    {
        // TransferItems are not loaded, because rejection changes only the approval and the
        // transfer; lines and units keep their state.
        var approval = await _context.Set<TransferApproval>()
            .Include(a => a.Transfer)
            .Include(a => a.Requester)
            .FirstOrDefaultAsync(a => a.Id == approvalId);

        if (approval == null)
            return false;

        if (approval.Status != ApprovalStatus.Pending)
            return false;

        approval.Status = ApprovalStatus.Rejected;
        approval.ApproverId = approverId;
        approval.ApprovalDate = DateTime.UtcNow;
        approval.RejectionReason = reason;

        // The transfer is cancelled rather than returned to a draft state.
        approval.Transfer.Status = TransferStatus.Cancelled;

        await _context.SaveChangesAsync();

        // Notify requester
        try
        {
            await _emailService.SendApprovalResultEmail(
                approval.Requester.Email!,
                $"{approval.Requester.FirstName} {approval.Requester.LastName}",
                approval.Transfer.Id,
                approved: false,
                reason,
                approval.Transfer.OrganizationId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send rejection notification email to {Email}", approval.Requester.Email);
        }

        _logger.LogInformation("Transfer {TransferId} rejected by user {ApproverId}", approval.Transfer.Id, approverId);

        return true;
    }

    /// <summary>
    /// Gets pending approval requests for an organization
    /// </summary>
    public async Task<IEnumerable<TransferApproval>> GetPendingApprovals(int organizationId)
    {
        // Eager-loads both locations and each line's Item and ItemTemplate for display, with the
        // newest request first.
        return await _context.Set<TransferApproval>()
            .Include(a => a.Transfer)
                .ThenInclude(t => t.SourceLocation)
            .Include(a => a.Transfer)
                .ThenInclude(t => t.DestinationLocation)
            .Include(a => a.Transfer)
                .ThenInclude(t => t.TransferItems)!
                    .ThenInclude(ti => ti.Item)
            .Include(a => a.Transfer)
                .ThenInclude(t => t.TransferItems)!
                    .ThenInclude(ti => ti.ItemTemplate)
            .Include(a => a.Requester)
            .Where(a => a.Status == ApprovalStatus.Pending && a.Transfer.OrganizationId == organizationId)
            .OrderByDescending(a => a.RequestedDate)
            .ToListAsync();
    }

    /// <summary>
    /// Gets count of pending approvals for dashboard
    /// </summary>
    public async Task<int> GetPendingApprovalsCount(int organizationId)
    {
        // Uses the same filter as GetPendingApprovals, so the count matches the length of that
        // list.
        return await _context.Set<TransferApproval>()
            .Where(a => a.Status == ApprovalStatus.Pending && a.Transfer.OrganizationId == organizationId)
            .CountAsync();
    }

    /// <summary>
    /// Calculates the total value of a transfer from the items' "Value" properties.
    /// Lines whose quantity exceeds their listed units are extrapolated
    /// from the average value of the listed units.
    /// </summary>
    public async Task<decimal> CalculateTransferValue(LocationTransferLog transfer)
    {
        // Lines are read from the database by transfer id, not from transfer.TransferItems, so
        // lines that have not been saved are not counted.
        var lines = await _context.LocationTransferItems
            .Where(ti => ti.LocationTransferLogId == transfer.Id)
            .ToListAsync();

        var parsed = lines
            .Select(ti => (ti, Ids: StockTransferLines.ItemIds(ti)))
            .ToList();

        // Distinct, so a unit listed on several lines is queried once; with no listed units the
        // value is 0 and no property query runs.
        var allRowIds = parsed.SelectMany(x => x.Ids).Distinct().ToList();
        if (allRowIds.Count == 0) return 0m;

        // Only properties named exactly "Value" count toward the total.
        var valueProps = await _context.ItemProperties
            .Where(p => p.ItemId != null
                && allRowIds.Contains(p.ItemId.Value)
                && p.PropertyName == "Value")
            .Select(p => new { p.ItemId, p.PropertyValue })
            .ToListAsync();

        // When a unit has several Value properties they are summed; a value that fails
        // decimal.TryParse under the current culture counts as 0.
        var rowValue = valueProps
            .GroupBy(p => p.ItemId!.Value)
            .ToDictionary(
                g => g.Key,
                g => g.Sum(p => decimal.TryParse(p.PropertyValue, out var v) ? v : 0m));

        // A unit with no Value property contributes 0.
        decimal LineValue(int id) => rowValue.TryGetValue(id, out var v) ? v : 0m;

        decimal total = 0;
        foreach (var (ti, ids) in parsed)
        {
            // A line with no listed units adds nothing, whatever its Quantity. A unit listed on
            // two lines counts in both lines' sums.
            if (ids.Count == 0) continue;
            var lineSum = ids.Sum(LineValue);
            // Extrapolation applies only when Quantity exceeds the listed count. For Quantity 5
            // with units worth 30 and 50, the line sum is 80 and the average is 40, so 3 × 40 =
            // 120 is added, giving 200. A Quantity at or below the count leaves the sum of all
            // listed units unchanged.
            if (ti.Quantity > ids.Count)
            {
                lineSum += (ti.Quantity - ids.Count) * (lineSum / ids.Count);
            }
            total += lineSum;
        }
        return total;
    }
}

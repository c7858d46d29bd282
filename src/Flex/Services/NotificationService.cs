/*
 * Keeps each organization's in-app notifications in step with its jobs, location transfers,
 * invoices and purchase-order shipments, and serves them to users. The generator methods follow a
 * common pattern: they delete notifications whose source record has reached a finished state, then
 * look up each still-open source record and insert a notification only if one of that type is not
 * already linked to it. The link is checked by related id or sync id, or by link URL for
 * shipments. Every insert goes through CreateNotificationAsync, which fills in a default priority
 * and saves at once. Readers fetch a user's visible list and record per-user dismissals, and the
 * cleanup method purges expired rows and old dismissals.
 */
using Flex.Data;
using Flex.Models;
using Flex.Services.Scheduling;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    /// <summary>
    /// Holds no state beyond the injected context and logger, so every effect of these methods
    /// lands in the database or in the context's change tracker.
    /// </summary>
    public class NotificationService : INotificationService
    {
        /// <summary>
        /// The one unit of work shared by all methods. Changes queued with Update or RemoveRange
        /// stay pending until the next SaveChangesAsync, which may be the one inside
        /// CreateNotificationAsync.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly ILogger<NotificationService> _logger;

        public NotificationService(ApplicationDbContext context, ILogger<NotificationService> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// Builds the list in two stages. The database query returns at most 100 rows:
        /// organization-wide notifications (null UserId) plus those addressed to this user, not
        /// expired, and not dismissed by this user, ordered by priority and then by newest. An
        /// in-memory filter then drops stale job notifications and keeps the first 50 that remain.
        /// Because the cap of 100 applies before the filter, the result can hold fewer than 50 even
        /// when more qualifying rows exist further down the order.
        /// </summary>
        public async Task<List<Notification>> GetActiveNotificationsForUserAsync(string userId, int organizationId)
        {
            // Get completed and cancelled job IDs
            var completedJobIds = new HashSet<int>(
                await _context.Jobs
                    .Where(j => j.OrganizationId == organizationId &&
                               (j.Status == JobStatus.Completed || j.Status == JobStatus.Cancelled))
                    .Select(j => j.Id)
                    .ToListAsync());

            // Get active notifications for this user
            var allActiveNotifications = await _context.Notifications
                .Where(n => n.OrganizationId == organizationId &&
                           (n.UserId == null || n.UserId == userId) &&
                           (n.ExpiresDate == null || n.ExpiresDate > DateTime.UtcNow) &&
                           !n.Dismissals.Any(d => d.UserId == userId))
                .OrderByDescending(n => n.Priority)
                .ThenByDescending(n => n.CreatedDate)
                .Take(100)
                .ToListAsync();

            // Filter out in-progress and scheduled notifications for completed/cancelled jobs
            var filteredNotifications = allActiveNotifications
                .Where(n =>
                {
                    // A notification for a job that is already Completed or Cancelled is hidden
                    // only if it is JobInProgress or JobScheduled, so it stays hidden until
                    // GenerateJobNotificationsAsync deletes it. Other types tied to such a job
                    // still show. completedJobIds is a HashSet, so each lookup here runs in memory
                    // without another query.
                    if (n.RelatedJobId.HasValue && completedJobIds.Contains(n.RelatedJobId.Value))
                    {
                        // Only include if it's not an "in progress" or "scheduled" notification
                        return n.Type != NotificationType.JobInProgress &&
                               n.Type != NotificationType.JobScheduled;
                    }
                    // Notifications with no related job, or whose job is still open, pass through
                    // unchanged.
                    return true;
                })
                .Take(50)
                .ToList();

            return filteredNotifications;
        }

        /// <summary>
        /// Treats a Priority of 0 as unset and replaces it with the type's default; any other
        /// value, negative included, is kept. For example, a PaymentDue notification with Priority
        /// 0 is stored with 8. The insert is saved straight away, and that save also commits any
        /// other changes already pending on the shared context.
        /// </summary>
        public async Task<Notification> CreateNotificationAsync(Notification notification)
        {
            if (notification.Priority == 0)
            {
                notification.Priority = GetDefaultPriority(notification.Type);
            }

            _context.Notifications.Add(notification);
            // This save commits more than the new row. It also commits earlier Update or
            // RemoveRange calls made by the caller, such as the PaymentDue removals queued in the
            // overdue loop.
            await _context.SaveChangesAsync();

            _logger.LogInformation($"Created notification: {notification.Title} for organization {notification.OrganizationId}");
            return notification;
        }

        /// <summary>
        /// Records that one user has hidden one notification. The notification is first looked up
        /// by id and organization, so an id from another organization is never dismissed.
        /// </summary>
        public async Task DismissNotificationAsync(int notificationId, string userId, int organizationId)
        {
            var notification = await _context.Notifications
                .FirstOrDefaultAsync(n => n.Id == notificationId && n.OrganizationId == organizationId);

            // If the id is unknown in this organization, the method logs a warning and returns
            // without throwing, leaving nothing changed.
            if (notification == null)
            {
                _logger.LogWarning($"Ignored dismissal of notification {notificationId} by user {userId}: not found in organization {organizationId}");
                return;
            }

            var existingDismissal = await _context.NotificationDismissals
                .FirstOrDefaultAsync(d => d.NotificationId == notificationId && d.UserId == userId);

            // A second dismissal by the same user adds no row, does no save and writes no log, so
            // repeated calls have the same effect as one.
            if (existingDismissal == null)
            {
                // DismissedDate is what CleanupExpiredNotificationsAsync compares against its
                // 30-day cutoff when it purges old dismissals.
                var dismissal = new NotificationDismissal
                {
                    NotificationId = notificationId,
                    UserId = userId,
                    DismissedDate = DateTime.UtcNow
                };

                _context.NotificationDismissals.Add(dismissal);
                await _context.SaveChangesAsync();

                _logger.LogInformation($"Dismissed notification {notificationId} by user {userId}");
            }
        }

        /// <summary>
        /// Runs in three phases. First it deletes TransferInProgress and TransferApprovalNeeded
        /// notifications for transfers that are Completed, Cancelled or Failed, and saves. Then it
        /// adds a TransferInProgress notification for each transfer in one of the four transit
        /// statuses that lacks one. Finally it adds a TransferApprovalNeeded notification for each
        /// Pending approval that lacks one.
        /// </summary>
        public async Task GenerateTransferNotificationsAsync(int organizationId)
        {
            // First, clean up notifications for transfers that are no longer in progress
            var inactiveTransferIds = await _context.LocationTransferLogs
                .Where(t => t.OrganizationId == organizationId &&
                           (t.Status == TransferStatus.Completed ||
                            t.Status == TransferStatus.Cancelled ||
                            t.Status == TransferStatus.Failed))
                .Select(t => t.Id)
                .ToListAsync();

            // When no transfer is finished, the notification query and the save are skipped
            // entirely.
            if (inactiveTransferIds.Any())
            {
                // An approval notification is removed here only once its transfer reaches a
                // finished status; the approval's own status is not checked in this cleanup.
                var notificationsToRemove = await _context.Notifications
                    .Where(n => n.OrganizationId == organizationId &&
                               n.RelatedTransferId != null &&
                               inactiveTransferIds.Contains(n.RelatedTransferId.Value) &&
                               (n.Type == NotificationType.TransferInProgress ||
                                n.Type == NotificationType.TransferApprovalNeeded))
                    .ToListAsync();

                if (notificationsToRemove.Any())
                {
                    _context.Notifications.RemoveRange(notificationsToRemove);
                    await _context.SaveChangesAsync();
                    _logger.LogInformation($"Removed {notificationsToRemove.Count} notifications for completed/cancelled transfers");
                }
            }

            // Transfers with active status
            var activeTransfers = await _context.LocationTransferLogs
                .Where(t => t.OrganizationId == organizationId &&
                           (t.Status == TransferStatus.InTransit ||
                            t.Status == TransferStatus.InTransitToWaypoint ||
                            t.Status == TransferStatus.AtWaypoint ||
                            t.Status == TransferStatus.InTransitToDestination))
                .Include(t => t.TransferItems)
                .ToListAsync();

            // Runs one existence query per active transfer. A notification matching either the
            // numeric id or the SyncId counts as present, so a row linked by only one of the two
            // still prevents a duplicate.
            foreach (var transfer in activeTransfers)
            {
                var transferSyncId = transfer.SyncId;

                var hasNotification = await _context.Notifications
                    .AnyAsync(n => n.OrganizationId == organizationId &&
                                  n.Type == NotificationType.TransferInProgress &&
                                  (n.RelatedTransferId == transfer.Id || n.RelatedTransferSyncId == transferSyncId));

                if (!hasNotification)
                {
                    // TransferItems comes from the Include above. If the collection is null, the
                    // count falls back to 0. For example, a transfer with 3 items gives the
                    // message "Transfer #<id> with 3 items is currently in progress".
                    var itemCount = transfer.TransferItems?.Count ?? 0;
                    // The explicit Priority of 5 equals this type's default, so
                    // CreateNotificationAsync keeps it as is.
                    var notification = new Notification
                    {
                        OrganizationId = transfer.OrganizationId,
                        Title = "Transfer in Progress",
                        Message = $"Transfer #{transfer.Id} with {itemCount} items is currently in progress",
                        Type = NotificationType.TransferInProgress,
                        Priority = 5,
                        RelatedTransferId = transfer.Id,
                        RelatedTransferSyncId = transferSyncId
                    };

                    await CreateNotificationAsync(notification);
                }
            }

            // Transfers requiring approval
            var pendingApprovals = await _context.TransferApprovals
                .Where(a => a.Status == ApprovalStatus.Pending &&
                           a.Transfer.OrganizationId == organizationId)
                .Include(a => a.Transfer)
                .ToListAsync();

            // Approvals are matched to the organization through the Transfer navigation, which the
            // Include also loads for the SyncId and OrganizationId used below.
            foreach (var approval in pendingApprovals)
            {
                // RelatedTransferId is taken from the approval's LocationTransferLogId foreign
                // key, so the existence check and the new row both link to the transfer itself,
                // not to the approval.
                var approvalTransferSyncId = approval.Transfer.SyncId;

                var hasApprovalNotification = await _context.Notifications
                    .AnyAsync(n => n.OrganizationId == organizationId &&
                                  n.Type == NotificationType.TransferApprovalNeeded &&
                                  (n.RelatedTransferId == approval.LocationTransferLogId || n.RelatedTransferSyncId == approvalTransferSyncId));

                if (!hasApprovalNotification)
                {
                    var notification = new Notification
                    {
                        OrganizationId = approval.Transfer.OrganizationId,
                        Title = "Transfer Approval Needed",
                        Message = $"Transfer #{approval.LocationTransferLogId} requires approval",
                        Type = NotificationType.TransferApprovalNeeded,
                        Priority = 7,
                        RelatedTransferId = approval.LocationTransferLogId,
                        RelatedTransferSyncId = approvalTransferSyncId
                    };

                    await CreateNotificationAsync(notification);
                }
            }
        }

        /// <summary>
        /// Removes JobInProgress and JobScheduled notifications for Completed or Cancelled jobs. It
        /// then ensures one JobInProgress notification per InProgress job, and one JobScheduled
        /// notification per open job scheduled for the current UTC day.
        /// </summary>
        public async Task GenerateJobNotificationsAsync(int organizationId)
        {
            // Captured once, so the scheduled-date filter and the once-per-day check compare
            // against the same UTC day even if the method runs across midnight.
            var now = DateTime.UtcNow;

            // --- Check for completed or cancelled jobs and remove notifications ---
            var inactiveJobIds = await _context.Jobs
                .Where(j => j.OrganizationId == organizationId &&
                           (j.Status == JobStatus.Completed || j.Status == JobStatus.Cancelled))
                .Select(j => j.Id)
                .ToListAsync();

            // Skips the lookup and the save when no job in the organization is finished.
            if (inactiveJobIds.Any())
            {
                // Find notifications related to these inactive jobs
                var notificationsToRemove = await _context.Notifications
                    .Where(n => n.OrganizationId == organizationId &&
                               n.RelatedJobId != null &&
                               inactiveJobIds.Contains(n.RelatedJobId.Value) &&
                               (n.Type == NotificationType.JobInProgress || n.Type == NotificationType.JobScheduled)) // Remove "In Progress" and "Scheduled" notifications
                    .ToListAsync();

                if (notificationsToRemove.Any())
                {
                    _context.Notifications.RemoveRange(notificationsToRemove);
                    await _context.SaveChangesAsync();
                    _logger.LogInformation($"Removed {notificationsToRemove.Count} notifications for completed/cancelled jobs");
                }
            }

            // --- Create notifications for jobs that are explicitly "In Progress" ---
            var inProgressJobs = await _context.Jobs
                .Where(j => j.OrganizationId == organizationId &&
                           j.Status == JobStatus.InProgress)
                .ToListAsync();

            // The in-progress notification carries no date condition. It is created once per job
            // and removed only when the job becomes Completed or Cancelled, so a job that leaves
            // InProgress for another open status keeps it.
            foreach (var job in inProgressJobs)
            {
                var jobSyncId = job.SyncId;

                var existingNotification = await _context.Notifications
                    .AnyAsync(n => n.OrganizationId == organizationId &&
                                  n.Type == NotificationType.JobInProgress &&
                                  (n.RelatedJobId == job.Id || n.RelatedJobSyncId == jobSyncId));

                if (!existingNotification)
                {
                    // A null Description shows as "No description". For example, job number 17
                    // gives "Job #17 - No description is currently in progress".
                    var notification = new Notification
                    {
                        OrganizationId = job.OrganizationId,
                        Title = "Job in Progress",
                        Message = $"Job #{job.JobNumber} - {job.Description ?? "No description"} is currently in progress",
                        Type = NotificationType.JobInProgress,
                        Priority = 5,
                        RelatedJobId = job.Id, // Keep for backward compatibility
                        RelatedJobSyncId = jobSyncId
                    };

                    await CreateNotificationAsync(notification);
                }
            }

            // "Today" means the UTC date of now. Every open status qualifies, InProgress included,
            // so a job can carry both a JobInProgress and a JobScheduled notification.
            var scheduledJobs = await _context.Jobs
                .Where(j => j.OrganizationId == organizationId &&
                           j.ScheduledDate != null &&
                           j.ScheduledDate.Value.Date == now.Date &&
                           j.Status != JobStatus.Completed &&
                           j.Status != JobStatus.Cancelled)
                .ToListAsync();

            foreach (var job in scheduledJobs)
            {
                var scheduledJobSyncId = job.SyncId;

                // The CreatedDate check makes the key per job per UTC day. A job still scheduled
                // for today gets a fresh notification each day the method runs, and notifications
                // from earlier days are not removed here. CreatedDate is not assigned in this
                // method.
                var existingNotification = await _context.Notifications
                    .AnyAsync(n => n.OrganizationId == organizationId &&
                                  n.Type == NotificationType.JobScheduled &&
                                  (n.RelatedJobId == job.Id || n.RelatedJobSyncId == scheduledJobSyncId) &&
                                  n.CreatedDate.Date == now.Date); // Only create once per day

                if (!existingNotification)
                {
                // The ! on ScheduledDate holds because the query excluded nulls. The time text
                // comes from ScheduleWindow.FormatTimeRange using the start time and
                // ScheduledDurationMinutes.
                var notification = new Notification
                {
                    OrganizationId = job.OrganizationId,
                    Title = "Job Scheduled Today",
                    Message = "Job #" + job.JobNumber + " is scheduled for today, " + ScheduleWindow.FormatTimeRange(job.ScheduledDate!.Value, job.ScheduledDurationMinutes),
                    Type = NotificationType.JobScheduled,
                    Priority = 6,
                    RelatedJobId = job.Id, // Keep for backward compatibility
                    RelatedJobSyncId = scheduledJobSyncId
                };                    await CreateNotificationAsync(notification);
                }
            }
        }

        /// <summary>
        /// The database-side balance is Subtotal plus tax minus AmountPaid, where tax is
        /// TaxAmountOverride if set and otherwise (TaxableSubtotal ?? Subtotal) * TaxRate / 100.
        /// For example, Subtotal 200, no TaxableSubtotal, TaxRate 8 and no override give tax 16 and
        /// total 216, so a payment of 216 leaves 0 and counts as fully paid. Removals and message
        /// updates are queued and committed by a later CreateNotificationAsync or by the final
        /// save.
        /// </summary>
        public async Task GeneratePaymentNotificationsAsync(int organizationId)
        {
            // One instant is used for both windows: due soon covers (now, now + 7 days] and
            // overdue covers DueDate < now. An invoice due exactly at now falls in neither.
            var now = DateTime.UtcNow;

            // --- Check for fully paid invoices and remove notifications ---
            var fullyPaidInvoiceIds = await _context.Invoices
                .Where(i => i.OrganizationId == organizationId &&
                           (i.Status == InvoiceStatus.Paid ||
                            (i.Subtotal + (i.TaxAmountOverride ?? (i.TaxableSubtotal ?? i.Subtotal) * i.TaxRate / 100)) - i.AmountPaid <= 0))
                .Select(i => i.Id)
                .ToListAsync();

            // Any invoice marked Paid or with no remaining balance loses both its PaymentDue and
            // its PaymentOverdue notifications, and that removal is saved at once.
            if (fullyPaidInvoiceIds.Any())
            {
                // Find notifications related to these fully paid invoices
                var notificationsToRemove = await _context.Notifications
                    .Where(n => n.OrganizationId == organizationId &&
                               n.RelatedInvoiceId != null &&
                               fullyPaidInvoiceIds.Contains(n.RelatedInvoiceId.Value) &&
                               (n.Type == NotificationType.PaymentDue || n.Type == NotificationType.PaymentOverdue))
                    .ToListAsync();

                if (notificationsToRemove.Any())
                {
                    _context.Notifications.RemoveRange(notificationsToRemove);
                    await _context.SaveChangesAsync();
                    _logger.LogInformation($"Removed {notificationsToRemove.Count} notifications for fully paid invoices");
                }
            }

            // Upcoming payments (due in next 7 days)
            var dueSoonInvoices = await _context.Invoices
                .Where(i => i.OrganizationId == organizationId &&
                           i.DueDate > now &&
                           i.DueDate <= now.AddDays(7) &&
                           i.Status != InvoiceStatus.Paid &&
                           i.Status != InvoiceStatus.Cancelled &&
                           (i.Subtotal + (i.TaxAmountOverride ?? (i.TaxableSubtotal ?? i.Subtotal) * i.TaxRate / 100)) - i.AmountPaid > 0)
                .Include(i => i.Job)
                .ToListAsync();

            // The window is inclusive at the far end: an invoice due exactly seven days from now
            // qualifies, but one due a minute later does not.
            foreach (var invoice in dueSoonInvoices)
            {
                // Calculate balance due including tax
                var balanceDue = invoice.Total - invoice.AmountPaid;
                // The balance is checked again in memory using invoice.Total. An invoice that
                // passed the SQL balance test but shows no balance here is skipped, and its
                // existing notifications are left as they are.
                if (balanceDue > 0)
                {
                    var dueSoonInvoiceSyncId = invoice.SyncId;

                    var existing = await _context.Notifications
                        .FirstOrDefaultAsync(n => n.OrganizationId == organizationId &&
                                                 n.Type == NotificationType.PaymentDue &&
                                                 (n.RelatedInvoiceId == invoice.Id || n.RelatedInvoiceSyncId == dueSoonInvoiceSyncId));

                    // Amounts are formatted with two decimals after a literal dollar sign. For
                    // example, a balance of 116.5 with 100 already paid gives "Invoice #<number> -
                    // $116.50 balance due ($100.00 already paid)".
                    var expectedMessage = invoice.AmountPaid > 0
                        ? $"Invoice #{invoice.InvoiceNumber} - ${balanceDue:F2} balance due (${invoice.AmountPaid:F2} already paid)"
                        : $"Invoice #{invoice.InvoiceNumber} - ${balanceDue:F2} due";

                    // An existing notification is edited in place instead of being replaced, so it
                    // keeps its id and any user dismissals that reference that id. Only a changed
                    // message marks it modified.
                    if (existing != null)
                    {
                        if (existing.Message != expectedMessage)
                        {
                            existing.Message = expectedMessage;
                            // Update only marks the row as modified. The write happens at the next
                            // SaveChangesAsync, either inside CreateNotificationAsync or at the
                            // end of this method.
                            _context.Notifications.Update(existing);
                        }
                    }
                    else
                    {
                        var notification = new Notification
                        {
                            OrganizationId = invoice.OrganizationId,
                            Title = "Payment Due Soon",
                            Message = expectedMessage,
                            Type = NotificationType.PaymentDue,
                            Priority = 8,
                            RelatedInvoiceId = invoice.Id, // Keep for backward compatibility
                            RelatedInvoiceSyncId = dueSoonInvoiceSyncId
                        };
                        await CreateNotificationAsync(notification);
                    }
                }
            }

            // Overdue payments
            var overdueInvoices = await _context.Invoices
                .Where(i => i.OrganizationId == organizationId &&
                           i.DueDate < now &&
                           i.Status != InvoiceStatus.Paid &&
                           i.Status != InvoiceStatus.Cancelled &&
                           (i.Subtotal + (i.TaxAmountOverride ?? (i.TaxableSubtotal ?? i.Subtotal) * i.TaxRate / 100)) - i.AmountPaid > 0)
                .Include(i => i.Job)
                .ToListAsync();

            // Runs after the due-soon loop, so an invoice can never be in both lists: it is either
            // still upcoming or already past due.
            foreach (var invoice in overdueInvoices)
            {
                // Calculate balance due including tax
                var balanceDue = invoice.Total - invoice.AmountPaid;
                if (balanceDue > 0)
                {
                    var overdueInvoiceSyncId = invoice.SyncId;

                    // Once an invoice is overdue, every PaymentDue notification linked to it is
                    // queued for deletion, so the user sees only the overdue one.
                    var existingDueSoon = await _context.Notifications
                        .Where(n => n.OrganizationId == organizationId &&
                                 n.Type == NotificationType.PaymentDue &&
                                 (n.RelatedInvoiceId == invoice.Id || n.RelatedInvoiceSyncId == overdueInvoiceSyncId))
                        .ToListAsync();

                    if (existingDueSoon.Any())
                    {
                        _context.Notifications.RemoveRange(existingDueSoon);
                    }

                    var existingOverdue = await _context.Notifications
                        .FirstOrDefaultAsync(n => n.OrganizationId == organizationId &&
                                                 n.Type == NotificationType.PaymentOverdue &&
                                                 (n.RelatedInvoiceId == invoice.Id || n.RelatedInvoiceSyncId == overdueInvoiceSyncId));

                    var expectedMessage = invoice.AmountPaid > 0
                        ? $"Invoice #{invoice.InvoiceNumber} - ${balanceDue:F2} balance overdue (${invoice.AmountPaid:F2} already paid)"
                        : $"Invoice #{invoice.InvoiceNumber} - ${balanceDue:F2} overdue";

                    // This follows the same in-place update rule as the due-soon branch, keeping
                    // dismissals attached while the balance text changes.
                    if (existingOverdue != null)
                    {
                        if (existingOverdue.Message != expectedMessage)
                        {
                            existingOverdue.Message = expectedMessage;
                            _context.Notifications.Update(existingOverdue);
                        }
                    }
                    else
                    {
                        var notification = new Notification
                        {
                            OrganizationId = invoice.OrganizationId,
                            Title = "Payment Overdue",
                            Message = expectedMessage,
                            Type = NotificationType.PaymentOverdue,
                            Priority = 10,
                            RelatedInvoiceId = invoice.Id, // Keep for backward compatibility
                            RelatedInvoiceSyncId = overdueInvoiceSyncId
                        };

                        await CreateNotificationAsync(notification);
                    }
                }
            }

            // Commits updates and removals that were queued after the last
            // CreateNotificationAsync, or when no notification was created at all.
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Cleans up shipment-delivery notifications, then creates one per shipment expected today
        /// or tomorrow by UTC date. Every notification here uses the ShipmentDeliveryToday type,
        /// and each is told apart by its LinkUrl.
        /// </summary>
        public async Task GeneratePurchaseOrderNotificationsAsync(int organizationId)
        {
            var today = DateTime.UtcNow.Date;

            // First, clean up notifications for shipments that are delivered or purchase orders that are no longer partial/delivered
            // Remove "deliver to job today" notifications for delivered shipments
            var deliveredShipmentIds = await _context.PurchaseOrderShipments
                .Where(s => s.PurchaseOrder.OrganizationId == organizationId &&
                           s.Status == ShipmentStatus.Delivered &&
                           !s.IsDeleted)
                .Select(s => s.Id)
                .ToListAsync();

            // The whole cleanup, including the purchase-order branch, runs only when the
            // organization has at least one delivered, non-deleted shipment.
            if (deliveredShipmentIds.Any())
            {
                // Loads every ShipmentDeliveryToday notification in the organization and sorts
                // them by the shape of LinkUrl, because the shipment id exists only inside that
                // URL.
                var shipmentNotifications = await _context.Notifications
                    .Where(n => n.OrganizationId == organizationId &&
                               n.Type == NotificationType.ShipmentDeliveryToday)
                    .ToListAsync();

                // Notifications are collected here and removed in one batch after the loop,
                // instead of being removed while the loop is still going through the list.
                var toRemove = new List<Notification>();

                foreach (var notification in shipmentNotifications)
                {
                    // Check if it's for a shipment
                    if (!string.IsNullOrEmpty(notification.LinkUrl) &&
                        notification.LinkUrl.Contains("/ShipmentDetails/"))
                    {
                        // For example, "/PurchaseOrders/ShipmentDetails/15" splits into "",
                        // "PurchaseOrders", "ShipmentDetails", "15", which is 4 parts with
                        // shipment id 15. A URL ending in a slash leaves an empty last part,
                        // TryParse fails, and the notification is kept.
                        var parts = notification.LinkUrl.Split('/');
                        if (parts.Length >= 4 && int.TryParse(parts[parts.Length - 1], out var shipmentId))
                        {
                            if (deliveredShipmentIds.Contains(shipmentId))
                            {
                                toRemove.Add(notification);
                            }
                        }
                    }
                    // Check if it's for a purchase order (PO no longer has partial/delivered shipments)
                    else if (!string.IsNullOrEmpty(notification.LinkUrl) &&
                             notification.LinkUrl.Contains("/Edit/"))
                    {
                        // This is the PO notification - check if PO still has partial/delivered shipments
                        if (notification.RelatedPurchaseOrderId.HasValue)
                        {
                            // The flag is true while the purchase order still has at least one
                            // non-deleted shipment whose status is anything other than Delivered.
                            // The notification is removed only when no such shipment remains.
                            var hasPartialOrDelivered = await _context.PurchaseOrderShipments
                                .AnyAsync(s => s.PurchaseOrder.OrganizationId == organizationId &&
                                              s.PurchaseOrderId == notification.RelatedPurchaseOrderId.Value &&
                                              s.Status != ShipmentStatus.Delivered &&
                                              !s.IsDeleted);

                            // This method never creates an "/Edit/" link, so this branch acts only
                            // on existing notifications of this type that already carry one.
                            if (!hasPartialOrDelivered)
                            {
                                toRemove.Add(notification);
                            }
                        }
                    }
                }

                if (toRemove.Any())
                {
                    _context.Notifications.RemoveRange(toRemove);
                    await _context.SaveChangesAsync();
                    _logger.LogInformation($"Removed {toRemove.Count} notifications for delivered shipments");
                }
            }

            // Upcoming shipment deliveries (expected to arrive today or tomorrow)
            var tomorrow = today.AddDays(1);

            // Picks shipments whose estimated UTC date is today or tomorrow. Delivered, cancelled
            // or deleted shipments, and shipments on a deleted purchase order, are left out.
            var shipmentsArrivingSoon = await _context.PurchaseOrderShipments
                .Where(s => s.PurchaseOrder.OrganizationId == organizationId &&
                           s.EstimatedDeliveryDate.HasValue &&
                           s.EstimatedDeliveryDate.Value.Date >= today &&
                           s.EstimatedDeliveryDate.Value.Date <= tomorrow &&
                           s.Status != ShipmentStatus.Delivered &&
                           s.Status != ShipmentStatus.Cancelled &&
                           !s.IsDeleted &&
                           !s.PurchaseOrder.IsDeleted)
                .Include(s => s.PurchaseOrder)
                .ToListAsync();

            // A shipment expected tomorrow gets a "Tomorrow" notification. On the next day no
            // "Today" notification replaces it, because the LinkUrl check below already finds the
            // earlier row.
            foreach (var shipment in shipmentsArrivingSoon)
            {
                // Check for existing shipment notification by LinkUrl
                var shipmentNotification = await _context.Notifications
                    .FirstOrDefaultAsync(n =>
                        n.OrganizationId == organizationId &&
                        n.LinkUrl != null && n.LinkUrl.Contains($"/PurchaseOrders/ShipmentDetails/{shipment.Id}") &&
                        n.Type == NotificationType.ShipmentDeliveryToday);

                if (shipmentNotification == null)
                {
                    // Create SHIPMENT-SPECIFIC notification
                    var trackingInfo = string.IsNullOrEmpty(shipment.TrackingNumber)
                        ? $"from {shipment.ShippingCompany ?? "vendor"}"
                        : $"{shipment.TrackingNumber}";

                    // isToday sets the title, the wording and the priority: 7 for today and 5 for
                    // tomorrow. Because the priority is set explicitly, the type's default of 6 is
                    // not used.
                    var isToday = shipment.EstimatedDeliveryDate!.Value.Date == today;

                    // ExpiresDate is midnight after the estimated day. After that,
                    // GetActiveNotificationsForUserAsync stops returning the notification and
                    // CleanupExpiredNotificationsAsync deletes it.
                    var notification = new Notification
                    {
                        OrganizationId = shipment.PurchaseOrder.OrganizationId,
                        Title = isToday ? "Shipment Expected Today" : "Shipment Expected Tomorrow",
                        Message = $"Shipment {trackingInfo} for PO #{shipment.PurchaseOrder.OrderNumber} is expected for delivery {(isToday ? "today" : "tomorrow")}",
                        Type = NotificationType.ShipmentDeliveryToday,
                        Priority = isToday ? 7 : 5,
                        LinkUrl = $"/PurchaseOrders/ShipmentDetails/{shipment.Id}",
                        RelatedPurchaseOrderId = shipment.PurchaseOrderId,
                        ExpiresDate = shipment.EstimatedDeliveryDate!.Value.Date.AddDays(1)
                    };

                    await CreateNotificationAsync(notification);
                }
            }
        }

        /// <summary>
        /// Works in two independent steps, each saved on its own. It deletes notifications whose
        /// ExpiresDate has passed, then deletes dismissal records more than 30 days old. For
        /// example, a dismissal made 31 days ago is purged, while one made 29 days ago is kept.
        /// </summary>
        public async Task CleanupExpiredNotificationsAsync(int organizationId)
        {
            // Remove expired notifications
            var expiredNotifications = await _context.Notifications
                .Where(n => n.OrganizationId == organizationId &&
                           n.ExpiresDate != null &&
                           n.ExpiresDate < DateTime.UtcNow)
                .ToListAsync();

            if (expiredNotifications.Any())
            {
                _context.Notifications.RemoveRange(expiredNotifications);
                await _context.SaveChangesAsync();
                _logger.LogInformation($"Cleaned up {expiredNotifications.Count} expired notifications");
            }

            // Remove old dismissals (keep for 30 days)
            var oldDismissals = await _context.NotificationDismissals
                .Where(d => d.Notification.OrganizationId == organizationId &&
                           d.DismissedDate < DateTime.UtcNow.AddDays(-30))
                .ToListAsync();

            if (oldDismissals.Any())
            {
                _context.NotificationDismissals.RemoveRange(oldDismissals);
                await _context.SaveChangesAsync();
                _logger.LogInformation($"Cleaned up {oldDismissals.Count} old dismissal records");
            }
        }

        /// <summary>
        /// Supplies a priority only when a caller passes 0 to CreateNotificationAsync. Higher
        /// numbers sort first in GetActiveNotificationsForUserAsync, and any type not listed falls
        /// back to 1.
        /// </summary>
        private int GetDefaultPriority(NotificationType type)
        {
            return type switch
            {
                NotificationType.PaymentOverdue => 10,
                NotificationType.PaymentDue => 8,
                NotificationType.TransferApprovalNeeded => 7,
                NotificationType.ShipmentDeliveryToday => 6,
                NotificationType.JobScheduled => 6,
                NotificationType.TransferInProgress => 5,
                NotificationType.JobInProgress => 5,
                NotificationType.LowStock => 4,
                NotificationType.SystemAlert => 3,
                _ => 1
            };
        }
    }
}

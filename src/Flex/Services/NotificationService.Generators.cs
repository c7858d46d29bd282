/*
 * Keeps per-organization notification rows in step with the state of jobs, transfers, invoices and
 * purchase order shipments, and serves and dismisses them per user through Entity Framework Core.
 * Each Generate method first deletes notifications whose source record has reached a finished
 * state. It then queries the records that still need attention and creates one notification per
 * record, unless one matching the record's Id or SyncId already exists. New rows go through
 * CreateNotificationAsync, which fills in a priority and saves, so every created notification also
 * flushes any other pending changes on the shared context. Reading filters by user, expiry and
 * dismissal, and CleanupExpiredNotificationsAsync purges expired rows and dismissals older than 30
 * days.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;

namespace Flex.Services
{
    public class NotificationService : INotificationService
    {
        /// <summary>
        /// Shared by every method. Because SaveChangesAsync commits all tracked changes, a save in
        /// one step also writes removals or message updates queued earlier on this context.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly ILogger<NotificationService> _logger;

        public NotificationService(ApplicationDbContext context, ILogger<NotificationService> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// Returns at most 50 notifications visible to the user: those addressed to the whole
        /// organization (null UserId) or to this user, not yet expired and not dismissed by this
        /// user. They are ordered highest Priority first and newest first within equal priority.
        /// The database query stops at 100 rows before the in-memory job filter runs, so if many of
        /// those 100 are dropped the result can hold fewer than 50 even when more qualifying rows
        /// exist.
        /// </summary>
        public async Task<List<Notification>> GetActiveNotificationsForUserAsync(string userId, int organizationId)
        {
            // Pre-fetch completed job IDs to filter out stale notifications
            var completedJobIds = await _context.Jobs
                .Where(j => j.OrganizationId == organizationId && 
                           (j.Status == JobStatus.Completed || j.Status == JobStatus.Cancelled))
                .Select(j => j.Id)
                .ToListAsync();

            // A set makes each per-notification lookup in the filter below constant time instead
            // of a scan of the list.
            var completedJobIdSet = new HashSet<int>(completedJobIds);

            var notifications = await _context.Notifications
                .Where(n => n.OrganizationId == organizationId &&
                           (n.UserId == null || n.UserId == userId) &&
                           (n.ExpiresDate == null || n.ExpiresDate > DateTime.UtcNow) &&
                           !n.Dismissals.Any(d => d.UserId == userId))
                .OrderByDescending(n => n.Priority)
                .ThenByDescending(n => n.CreatedDate)
                .Take(100)
                .ToListAsync();

            // Filter out job notifications for completed/cancelled jobs as a safety net
            return notifications
                .Where(n => 
                {
                    // If notification references a job that's completed/cancelled, filter it out
                    if (n.RelatedJobId.HasValue && completedJobIdSet.Contains(n.RelatedJobId.Value))
                    {
                        // Only filter job-specific notification types
                        return n.Type != NotificationType.JobInProgress && 
                               n.Type != NotificationType.JobScheduled;
                    }
                    // Keep all other notifications
                    return true;
                })
                .Take(50)
                .ToList();
        }

        /// <summary>
        /// Fills in a priority only when the caller left it at 0, so explicit values such as the
        /// generators' 7 or 5 for shipments take precedence over the table in GetDefaultPriority.
        /// Saves immediately and returns the same instance. Because the save covers the whole
        /// context, calling this from a generator also commits any removals or updates that
        /// generator queued earlier.
        /// </summary>
        public async Task<Notification> CreateNotificationAsync(Notification notification)
        {
            // Set default priority if not specified
            if (notification.Priority == 0)
            {
                // Example: a PaymentDue notification created with Priority 0 gets 8, and a type
                // absent from the switch gets 1.
                notification.Priority = GetDefaultPriority(notification.Type);
            }

            _context.Notifications.Add(notification);
            await _context.SaveChangesAsync();

            _logger.LogInformation($"Created notification: {notification.Title} for organization {notification.OrganizationId}");

            return notification;
        }

        /// <summary>
        /// Records that one user has hidden one notification; the notification itself stays for
        /// other users. The lookup is scoped to the organization, so an Id from another
        /// organization is treated like a missing one: a warning is logged and the call returns
        /// without throwing. Repeating the call for the same user and notification adds nothing,
        /// since an existing dismissal is left as it is.
        /// </summary>
        public async Task DismissNotificationAsync(int notificationId, string userId, int organizationId)
        {
            var notification = await _context.Notifications
                .FirstOrDefaultAsync(n => n.Id == notificationId && n.OrganizationId == organizationId);

            if (notification == null)
            {
                _logger.LogWarning(
                    $"Ignored dismissal of notification {notificationId} by user {userId}: " +
                    $"not found in organization {organizationId}");
                return;
            }

            var existingDismissal = await _context.NotificationDismissals
                .FirstOrDefaultAsync(d => d.NotificationId == notificationId && d.UserId == userId);

            if (existingDismissal == null)
            {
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
        /// Keeps transfer notifications in line with LocationTransferLogs for one organization in
        /// three passes. It deletes in-progress and approval notifications for transfers now
        /// Completed, Cancelled or Failed, adds a TransferInProgress notification for each transfer
        /// in one of the four in-transit or waypoint statuses, then adds a TransferApprovalNeeded
        /// notification for each pending approval. Cleanup removes only these two types; other
        /// notifications tied to the same transfer remain.
        /// </summary>
        public async Task GenerateTransferNotificationsAsync(int organizationId)
        {
            // Clean up notifications for completed/cancelled transfers
            var inactiveTransferIds = await _context.LocationTransferLogs
                .Where(t => t.OrganizationId == organizationId && 
                           (t.Status == TransferStatus.Completed || 
                            t.Status == TransferStatus.Cancelled ||
                            t.Status == TransferStatus.Failed))
                .Select(t => t.Id)
                .ToListAsync();

            // Skips the second query when nothing is inactive; with an empty list the Contains
            // condition could match no rows anyway.
            if (inactiveTransferIds.Any())
            {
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

            // Check for transfers that need attention (in-progress transfers, pending approvals)
            var pendingTransfers = await _context.LocationTransferLogs
                .Include(t => t.TransferItems)
                .Where(t => t.OrganizationId == organizationId && 
                           (t.Status == TransferStatus.InTransit || 
                            t.Status == TransferStatus.InTransitToWaypoint ||
                            t.Status == TransferStatus.AtWaypoint ||
                            t.Status == TransferStatus.InTransitToDestination))
                .ToListAsync();

            // Each transfer costs one existence query and, when none is found, one save through
            // CreateNotificationAsync, so the loop makes round trips in proportion to the number
            // of pending transfers. A notification matching either the Id or the SyncId counts as
            // existing, so a row whose RelatedTransferId differs but whose SyncId matches still
            // prevents a duplicate.
            foreach (var transfer in pendingTransfers)
            {
                var transferSyncId = transfer.SyncId;
                
                // Use SyncId for deduplication to handle local/remote sync scenarios
                var existingNotification = await _context.Notifications
                    .AnyAsync(n => n.OrganizationId == organizationId &&
                                  n.Type == NotificationType.TransferInProgress &&
                                  (n.RelatedTransferId == transfer.Id || n.RelatedTransferSyncId == transferSyncId));

                if (!existingNotification)
                {
                    // TransferItems was loaded by the Include above; the null fallback reports 0
                    // items instead of throwing if the collection is null.
                    var itemCount = transfer.TransferItems?.Count ?? 0;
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
                    // Priority 5 is set explicitly, so GetDefaultPriority is not consulted for
                    // these rows.
                    await CreateNotificationAsync(notification);
                }
            }

            // Check for transfers needing approval
            var transfersNeedingApproval = await _context.TransferApprovals
                .Include(a => a.Transfer)
                .Where(a => a.Status == ApprovalStatus.Pending && a.Transfer.OrganizationId == organizationId)
                .ToListAsync();

            // Approvals come from their own table with Status Pending, and the organization check
            // goes through the included Transfer. The notification links to the transfer's Id
            // (LocationTransferLogId), not to the approval row. The existence check has no status
            // condition, so once a TransferApprovalNeeded notification exists for a transfer, no
            // new one is created for it until the cleanup pass above removes that notification.
            foreach (var approval in transfersNeedingApproval)
            {
                var approvalTransferSyncId = approval.Transfer.SyncId;
                
                // Use SyncId for deduplication to handle local/remote sync scenarios
                var existingApprovalNotification = await _context.Notifications
                    .AnyAsync(n => n.OrganizationId == organizationId &&
                                  n.Type == NotificationType.TransferApprovalNeeded &&
                                  (n.RelatedTransferId == approval.LocationTransferLogId || 
                                   n.RelatedTransferSyncId == approvalTransferSyncId));

                if (!existingApprovalNotification)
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
        /// Follows the same three-pass pattern as the transfer generator, driven by Jobs. It
        /// removes JobInProgress and JobScheduled notifications for Completed or Cancelled jobs and
        /// adds one JobInProgress notification per InProgress job. It then adds a JobScheduled
        /// notification for each unfinished job whose ScheduledDate falls on the current UTC date.
        /// </summary>
        public async Task GenerateJobNotificationsAsync(int organizationId)
        {
            // Captured once, so every date comparison in this run uses the same instant even if
            // the run crosses midnight.
            var now = DateTime.UtcNow;

            // Clean up notifications for completed/cancelled jobs FIRST
            var inactiveJobIds = await _context.Jobs
                .Where(j => j.OrganizationId == organizationId && 
                           (j.Status == JobStatus.Completed || j.Status == JobStatus.Cancelled))
                .Select(j => j.Id)
                .ToListAsync();

            if (inactiveJobIds.Any())
            {
                var notificationsToRemove = await _context.Notifications
                    .Where(n => n.OrganizationId == organizationId &&
                               n.RelatedJobId != null &&
                               inactiveJobIds.Contains(n.RelatedJobId.Value) &&
                               (n.Type == NotificationType.JobInProgress || 
                                n.Type == NotificationType.JobScheduled))
                    .ToListAsync();

                if (notificationsToRemove.Any())
                {
                    _context.Notifications.RemoveRange(notificationsToRemove);
                    await _context.SaveChangesAsync();
                    _logger.LogInformation($"Removed {notificationsToRemove.Count} notifications for completed/cancelled jobs");
                }
            }

            // Check for jobs in progress - use SyncId for deduplication
            var inProgressJobs = await _context.Jobs
                .Where(j => j.OrganizationId == organizationId && j.Status == JobStatus.InProgress)
                .ToListAsync();

            // The in-progress check has no date condition, so a job gets at most one JobInProgress
            // notification for as long as one matching its Id or SyncId exists.
            foreach (var job in inProgressJobs)
            {
                var jobSyncId = job.SyncId;
                
                // Use SyncId for deduplication to handle local/remote sync scenarios
                var existingNotification = await _context.Notifications
                    .AnyAsync(n => n.OrganizationId == organizationId &&
                                  n.Type == NotificationType.JobInProgress &&
                                  (n.RelatedJobId == job.Id || n.RelatedJobSyncId == jobSyncId));

                if (!existingNotification)
                {
                    // A null Description appears as "No description" in the message text.
                    var notification = new Notification
                    {
                        OrganizationId = job.OrganizationId,
                        Title = "Job in Progress",
                        Message = $"Job #{job.JobNumber} - {job.Description ?? "No description"} is currently in progress",
                        Type = NotificationType.JobInProgress,
                        Priority = 5,
                        RelatedJobId = job.Id,
                        RelatedJobSyncId = jobSyncId
                    };
                    await CreateNotificationAsync(notification);
                }
            }

            // Check for jobs scheduled for today - use SyncId for deduplication
            var todayJobs = await _context.Jobs
                .Where(j => j.OrganizationId == organizationId &&
                           j.ScheduledDate != null &&
                           j.ScheduledDate.Value.Date == now.Date &&
                           j.Status != JobStatus.Completed &&
                           j.Status != JobStatus.Cancelled)
                .ToListAsync();

            // The existence check here also requires CreatedDate to fall on today's UTC date. A
            // JobScheduled notification made on an earlier day for the same job, for instance
            // before the job was moved to today, therefore does not stop a new one from being
            // created.
            foreach (var job in todayJobs)
            {
                var scheduledJobSyncId = job.SyncId;
                
                // Use SyncId for deduplication to handle local/remote sync scenarios
                var existingScheduledNotification = await _context.Notifications
                    .AnyAsync(n => n.OrganizationId == organizationId &&
                                  n.Type == NotificationType.JobScheduled &&
                                  (n.RelatedJobId == job.Id || n.RelatedJobSyncId == scheduledJobSyncId) &&
                                  n.CreatedDate.Date == now.Date);

                if (!existingScheduledNotification)
                {
                    var notification = new Notification
                    {
                        OrganizationId = job.OrganizationId,
                        Title = "Job Scheduled Today",
                        Message = $"Job #{job.JobNumber} is scheduled for today",
                        Type = NotificationType.JobScheduled,
                        Priority = 6,
                        RelatedJobId = job.Id,
                        RelatedJobSyncId = scheduledJobSyncId
                    };
                    await CreateNotificationAsync(notification);
                }
            }
        }

        /// <summary>
        /// Keeps invoice notifications in step with balances. It removes PaymentDue and
        /// PaymentOverdue notifications for invoices whose balance has reached zero. It then
        /// creates or rewrites a PaymentDue notification for each invoice due within the next seven
        /// days and a PaymentOverdue notification for each invoice past due. Message rewrites and
        /// the removal of due-soon notifications are only queued on the context; they are written
        /// by the next CreateNotificationAsync call or by the final SaveChangesAsync.
        /// </summary>
        public async Task GeneratePaymentNotificationsAsync(int organizationId)
        {
            var now = DateTime.UtcNow;

            // Clean up notifications for invoices that are already fully paid
            var fullyPaidInvoiceIds = await _context.Invoices
                .Where(i => i.OrganizationId == organizationId &&
                           i.Status != InvoiceStatus.Paid &&
                           i.Status != InvoiceStatus.Cancelled &&
                           (i.Subtotal + (i.TaxAmountOverride ?? (i.TaxableSubtotal ?? i.Subtotal) * i.TaxRate / 100m)) - i.AmountPaid <= 0)
                .Select(i => i.Id)
                .ToListAsync();

            // The query above picks invoices not yet marked Paid or Cancelled whose computed
            // balance is zero or less. It computes the total as Subtotal plus tax, where tax is
            // TaxAmountOverride if set, otherwise TaxableSubtotal (or Subtotal when that is null)
            // times TaxRate percent. Example: Subtotal 100, TaxRate 8 and no override or taxable
            // subtotal give 108; with AmountPaid 108 the balance is 0 and the invoice's payment
            // notifications are removed.
            if (fullyPaidInvoiceIds.Any())
            {
                var notificationsToRemove = await _context.Notifications
                    .Where(n => n.OrganizationId == organizationId &&
                               n.RelatedInvoiceId != null &&
                               fullyPaidInvoiceIds.Contains(n.RelatedInvoiceId.Value) &&
                               (n.Type == NotificationType.PaymentDue ||
                                n.Type == NotificationType.PaymentOverdue))
                    .ToListAsync();

                if (notificationsToRemove.Any())
                {
                    _context.Notifications.RemoveRange(notificationsToRemove);
                    await _context.SaveChangesAsync();
                    _logger.LogInformation($"Removed {notificationsToRemove.Count} notifications for fully paid invoices");
                }
            }

            // Check for invoices due soon - use SyncId for deduplication
            var dueSoonInvoices = await _context.Invoices
                .Include(i => i.Job)
                .Where(i => i.OrganizationId == organizationId &&
                           i.DueDate > now &&
                           i.DueDate <= now.AddDays(7) &&
                           i.Status != InvoiceStatus.Paid &&
                           i.Status != InvoiceStatus.Cancelled)
                .ToListAsync();

            // Due soon means DueDate after now and no later than now plus seven days; the overdue
            // pass below uses DueDate before now, so an invoice due exactly at now falls in
            // neither. Example: run at noon on the 1st, an invoice due at 11:00 on the 8th is
            // included and one due at 13:00 on the 8th is not.
            foreach (var invoice in dueSoonInvoices)
            {
                // A zero or negative balance skips the invoice, and any existing notification for
                // it is left untouched by this loop.
                var balanceDue = invoice.Total - invoice.AmountPaid;

                // Only create notification if there's still a balance due
                if (balanceDue <= 0)
                    continue;

                var dueSoonInvoiceSyncId = invoice.SyncId;

                // Use SyncId for deduplication to handle local/remote sync scenarios
                var existingInvoice = await _context.Notifications
                    .FirstOrDefaultAsync(n => n.OrganizationId == organizationId &&
                                  n.Type == NotificationType.PaymentDue &&
                                  (n.RelatedInvoiceId == invoice.Id || 
                                   n.RelatedInvoiceSyncId == dueSoonInvoiceSyncId));

                // Build message for due soon
                var dueSoonMessage = invoice.AmountPaid > 0
                    ? $"Invoice #{invoice.InvoiceNumber} - ${balanceDue:F2} balance due (${invoice.AmountPaid:F2} already paid)"
                    : $"Invoice #{invoice.InvoiceNumber} - ${balanceDue:F2} due";

                // An existing PaymentDue notification keeps its row and only its Message is
                // rewritten, so Priority, CreatedDate and any dismissals stay; a partial payment
                // changes the text without showing it again to users who dismissed it. Example:
                // balance 40 after 60 paid reads "$40.00 balance due ($60.00 already paid)", and
                // with nothing paid it reads "$40.00 due".
                if (existingInvoice != null)
                {
                    // Update existing notification message if balance has changed
                    if (existingInvoice.Message != dueSoonMessage)
                    {
                        existingInvoice.Message = dueSoonMessage;
                        // Update marks the entity as modified; nothing is written until a later
                        // save in this method.
                        _context.Notifications.Update(existingInvoice);
                    }
                }
                else
                {
                    // Create new notification
                    var notification = new Notification
                    {
                        OrganizationId = invoice.OrganizationId,
                        Title = "Payment Due Soon",
                        Message = dueSoonMessage,
                        Type = NotificationType.PaymentDue,
                        Priority = 8,
                        RelatedInvoiceId = invoice.Id,
                        RelatedInvoiceSyncId = dueSoonInvoiceSyncId
                    };
                    await CreateNotificationAsync(notification);
                }
            }

            // Check for overdue invoices - use SyncId for deduplication
            var overdueInvoices = await _context.Invoices
                .Include(i => i.Job)
                .Where(i => i.OrganizationId == organizationId &&
                           i.DueDate < now &&
                           i.Status != InvoiceStatus.Paid &&
                           i.Status != InvoiceStatus.Cancelled &&
                           i.Status != InvoiceStatus.Overdue)
                .ToListAsync();

            // Only invoices with DueDate before now and a status other than Paid, Cancelled or
            // Overdue are selected. Invoices already in Overdue status are skipped by this loop
            // entirely, including message rewrites.
            foreach (var invoice in overdueInvoices)
            {
                var balanceDue = invoice.Total - invoice.AmountPaid;

                // Only create notification if there's still a balance due
                if (balanceDue <= 0)
                    continue;

                // Delete any PaymentDue notifications for this invoice since it's overdue now
                var dueSoonNotifications = await _context.Notifications
                    .Where(n => n.OrganizationId == organizationId && 
                               n.RelatedInvoiceId == invoice.Id && 
                               n.Type == NotificationType.PaymentDue)
                    .ToListAsync();

                // Removal is queued here, not saved; it takes effect with the next save on the
                // context, either inside CreateNotificationAsync below or at the end of the
                // method.
                if (dueSoonNotifications.Any())
                {
                    _context.Notifications.RemoveRange(dueSoonNotifications);
                }

                var overdueInvoiceSyncId = invoice.SyncId;

                // Use SyncId for deduplication to handle local/remote sync scenarios
                var existingOverdueNotification = await _context.Notifications
                    .FirstOrDefaultAsync(n => n.OrganizationId == organizationId &&
                                  n.Type == NotificationType.PaymentOverdue &&
                                  (n.RelatedInvoiceId == invoice.Id || 
                                   n.RelatedInvoiceSyncId == overdueInvoiceSyncId));

                // Build message for overdue
                var overdueMessage = invoice.AmountPaid > 0
                    ? $"Invoice #{invoice.InvoiceNumber} - ${balanceDue:F2} balance overdue (${invoice.AmountPaid:F2} already paid)"
                    : $"Invoice #{invoice.InvoiceNumber} - ${balanceDue:F2} overdue";

                // As with due-soon, an existing overdue notification keeps its row and gets a new
                // message only when the balance text differs.
                if (existingOverdueNotification != null)
                {
                    // Update existing notification message if balance has changed
                    if (existingOverdueNotification.Message != overdueMessage)
                    {
                        existingOverdueNotification.Message = overdueMessage;
                        _context.Notifications.Update(existingOverdueNotification);
                    }
                }
                else
                {
                    // Create new notification
                    var notification = new Notification
                    {
                        OrganizationId = invoice.OrganizationId,
                        Title = "Payment Overdue",
                        Message = overdueMessage,
                        Type = NotificationType.PaymentOverdue,
                        Priority = 10,
                        RelatedInvoiceId = invoice.Id,
                        RelatedInvoiceSyncId = overdueInvoiceSyncId
                    };
                    await CreateNotificationAsync(notification);
                }
            }

            // Save any updates to notifications
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Works on purchase order shipments. It first removes ShipmentDeliveryToday notifications
        /// whose shipment is now delivered. It then adds one notification per shipment expected on
        /// the current or next UTC date that is not delivered, cancelled or deleted and whose
        /// purchase order is not deleted.
        /// </summary>
        public async Task GeneratePurchaseOrderNotificationsAsync(int organizationId)
        {
            // Truncated to midnight UTC, so the window below compares calendar days, not times.
            var today = DateTime.UtcNow.Date;

            // Clean up shipment delivery notifications for already delivered shipments
            var deliveredShipmentIds = await _context.PurchaseOrderShipments
                .Where(s => s.PurchaseOrder.OrganizationId == organizationId &&
                           s.Status == ShipmentStatus.Delivered &&
                           !s.IsDeleted)
                .Select(s => s.Id)
                .ToListAsync();

            // The whole cleanup, including the check of Edit-page notifications, runs only when
            // the organization has at least one delivered shipment. Every ShipmentDeliveryToday
            // notification is then loaded and judged in memory, because the shipment Id exists
            // only inside LinkUrl.
            if (deliveredShipmentIds.Any())
            {
                // Find notifications that link to delivered shipments
                var allShipmentNotifications = await _context.Notifications
                    .Where(n => n.OrganizationId == organizationId &&
                               n.Type == NotificationType.ShipmentDeliveryToday)
                    .ToListAsync();

                var toRemove = new List<Notification>();
                foreach (var notification in allShipmentNotifications)
                {
                    // Check if notification links to a delivered shipment via LinkUrl
                    if (!string.IsNullOrEmpty(notification.LinkUrl) && 
                        notification.LinkUrl.Contains("/ShipmentDetails/"))
                    {
                        var parts = notification.LinkUrl.Split('/');
                        // Example: "/PurchaseOrders/ShipmentDetails/42" splits into "",
                        // "PurchaseOrders", "ShipmentDetails" and "42", which is four parts, and
                        // the last parses as 42. A trailing slash leaves an empty last part,
                        // TryParse fails and the notification is kept.
                        if (parts.Length >= 4 && int.TryParse(parts[parts.Length - 1], out int shipmentId))
                        {
                            if (deliveredShipmentIds.Contains(shipmentId))
                            {
                                toRemove.Add(notification);
                            }
                        }
                    }
                    // Also check if notification links to PO edit page without an undelivered shipment
                    else if (!string.IsNullOrEmpty(notification.LinkUrl) && 
                             notification.LinkUrl.Contains("/Edit/"))
                    {
                        // This is an old-style notification - check if PO has any undelivered shipments
                        if (notification.RelatedPurchaseOrderId.HasValue)
                        {
                            // Notifications that link to an Edit page carry no shipment Id, so
                            // they are judged by their purchase order. They are removed when the
                            // order has no shipment that is neither Delivered nor deleted,
                            // whatever its delivery date. One without a RelatedPurchaseOrderId is
                            // always kept.
                            var poHasUndeliveredShipmentToday = await _context.PurchaseOrderShipments
                                .AnyAsync(s => s.PurchaseOrder.OrganizationId == organizationId &&
                                              s.PurchaseOrderId == notification.RelatedPurchaseOrderId.Value &&
                                              s.Status != ShipmentStatus.Delivered &&
                                              !s.IsDeleted);

                            if (!poHasUndeliveredShipmentToday)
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

            // Find vendor shipments expected today or tomorrow that haven't been delivered or cancelled
            var tomorrow = today.AddDays(1);
            // With today being the 10th, estimated dates on the 10th or the 11th qualify;
            // comparing .Date ignores the time of day.
            var shipments = await _context.PurchaseOrderShipments
                .Include(s => s.PurchaseOrder)
                .Where(s => s.PurchaseOrder.OrganizationId == organizationId &&
                           s.EstimatedDeliveryDate.HasValue &&
                           s.EstimatedDeliveryDate.Value.Date >= today &&
                           s.EstimatedDeliveryDate.Value.Date <= tomorrow &&
                           s.Status != ShipmentStatus.Delivered &&
                           s.Status != ShipmentStatus.Cancelled &&
                           !s.IsDeleted &&
                           !s.PurchaseOrder.IsDeleted)
                .ToListAsync();

            // An existing notification is recognized by the shipment's path inside LinkUrl, the
            // same path written below, since notifications store no separate shipment Id.
            foreach (var shipment in shipments)
            {
                // Check for existing notification for this specific shipment
                var existingNotification = await _context.Notifications
                    .FirstOrDefaultAsync(n => n.OrganizationId == organizationId &&
                                              n.LinkUrl != null &&
                                              n.LinkUrl.Contains($"/PurchaseOrders/ShipmentDetails/{shipment.Id}") &&
                                              n.Type == NotificationType.ShipmentDeliveryToday);

                if (existingNotification == null)
                {
                    // The null-forgiving operator relies on the HasValue filter in the query.
                    // Example: a shipment expected on the 11th when today is the 10th gets the
                    // Tomorrow title, priority 5 and ExpiresDate at midnight UTC on the 12th.
                    // Because the check above then finds it, it keeps that wording on the 11th.
                    var isToday = shipment.EstimatedDeliveryDate!.Value.Date == today;
                    // The message names the tracking number when one is present, otherwise "from"
                    // followed by ShippingCompany, or "from vendor" when that is null as well.
                    var notification = new Notification
                    {
                        OrganizationId = shipment.PurchaseOrder.OrganizationId,
                        Title = isToday ? "Shipment Expected Today" : "Shipment Expected Tomorrow",
                        Message = $"Shipment {(string.IsNullOrEmpty(shipment.TrackingNumber) ? "from " + (shipment.ShippingCompany ?? "vendor") : shipment.TrackingNumber)} for PO #{shipment.PurchaseOrder.OrderNumber} is expected for delivery {(isToday ? "today" : "tomorrow")}",
                        Type = NotificationType.ShipmentDeliveryToday,
                        Priority = isToday ? 7 : 5,
                        LinkUrl = $"/PurchaseOrders/ShipmentDetails/{shipment.Id}",
                        RelatedPurchaseOrderId = shipment.PurchaseOrderId,
                        ExpiresDate = shipment.EstimatedDeliveryDate!.Value.Date.AddDays(1) // Expires at end of delivery day
                    };
                    await CreateNotificationAsync(notification);
                }
            }
        }

        /// <summary>
        /// Deletes the organization's notifications whose ExpiresDate has passed, then dismissal
        /// records older than 30 days, each with its own save. Once a dismissal is removed it no
        /// longer hides its notification, so a dismissed notification that is still stored and
        /// unexpired appears again for that user in GetActiveNotificationsForUserAsync.
        /// </summary>
        public async Task CleanupExpiredNotificationsAsync(int organizationId)
        {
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

            // Also cleanup old dismissals
            var oldDismissals = await _context.NotificationDismissals
                .Where(d => d.Notification.OrganizationId == organizationId &&
                           d.DismissedDate < DateTime.UtcNow.AddDays(-30))
                .ToListAsync();

            // Dismissals are tied to the organization through their Notification navigation, and
            // the 30-day cutoff is computed from the current UTC time.
            if (oldDismissals.Any())
            {
                _context.NotificationDismissals.RemoveRange(oldDismissals);
                await _context.SaveChangesAsync();
                _logger.LogInformation($"Cleaned up {oldDismissals.Count} old dismissal records");
            }
        }

        /// <summary>
        /// Maps each type to the priority that CreateNotificationAsync uses when a caller passes 0.
        /// Higher means more urgent, since the read path sorts by Priority descending. Any type
        /// value not listed falls to 1.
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

/*
 * Builds an organization's home dashboard and serves a few site-level pages. Index loads the
 * signed-in user and sends system admins to their own dashboard. It reads the organization's
 * settings once and uses them for the jobs and counter-sales flags and for the setup checklist. It
 * then queries open jobs with their billing state, the ten latest job updates and the user's
 * notifications into one DashboardViewModel. ComputeNextSteps and the two update-type maps turn
 * the loaded rows into display text and CSS classes. The POST actions dismiss a notification,
 * close the setup checklist, or stop the host when it is not marked as web-hosted.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Extensions;
using Flex.Models;
using Flex.ViewModels;
using Flex.Services;

namespace Flex.Controllers
{
    /// <summary>
    /// Every action needs the ViewInventory policy unless it carries AllowAnonymous, as Privacy,
    /// Terms and Error do; FinishSetupLater also needs ManageOrganizations.
    /// </summary>
    [Authorize(Policy = "ViewInventory")]
    public class HomeController : Controller
    {
        private readonly ApplicationDbContext _context;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly SignInManager<ApplicationUser> _signInManager;
        private readonly IChangeLogService _changeLogService;
        private readonly IEmailService _emailService;
        private readonly INotificationService _notificationService;
        /// <summary>
        /// Used for policy checks decided inside actions: the setup permission set, the
        /// notification filter in Index and the dismissal check.
        /// </summary>
        private readonly IAuthorizationService _authorizationService;
        /// <summary>
        /// Used only by DoShutdown to stop the host process.
        /// </summary>
        private readonly IHostApplicationLifetime _lifetime;
        /// <summary>
        /// Read for the Hosting:WebHosted switch that disables the shutdown pages.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Both evaluates the dashboard setup panel in Index and marks it complete in
        /// FinishSetupLater.
        /// </summary>
        private readonly IOrgSetupChecklistService _setupChecklist;

        /// <summary>Session flag marking that the deferred first setup has run. Consumed once on the
        /// next dashboard render (so Refresh does not re-show it). Session-scoped.</summary>
        public const string SetupTakeoverPendingSessionKey = "SetupChecklist_TakeoverPending";

        public HomeController(
            ApplicationDbContext context,
            UserManager<ApplicationUser> userManager,
            SignInManager<ApplicationUser> signInManager,
            IChangeLogService changeLogService,
            IEmailService emailService,
            INotificationService notificationService,
            IAuthorizationService authorizationService,
            IHostApplicationLifetime lifetime,
            IConfiguration configuration,
            IOrgSetupChecklistService setupChecklist)
        {
            _context = context;
            _userManager = userManager;
            _signInManager = signInManager;
            _changeLogService = changeLogService;
            _emailService = emailService;
            _notificationService = notificationService;
            _authorizationService = authorizationService;
            _lifetime = lifetime;
            _configuration = configuration;
            _setupChecklist = setupChecklist;
        }

        /// <summary>
        /// Returns the dashboard with a DashboardViewModel; the jobs list, setup panel and hand-off
        /// banner are filled only when their conditions below hold.
        /// </summary>
        public async Task<IActionResult> Index()
        {
            // The negation applies to the nullable result, so only an identity that reports false
            // returns the model-less view; a null identity falls through to the user lookup.
            if (!User.Identity?.IsAuthenticated == true)
            {
                return View();
            }

            var user = await _userManager.GetUserAsync(User);
            // An authenticated cookie whose account can no longer be loaded is cleared here, so
            // the request does not loop back into this action.
            if (user == null)
            {
                await _signInManager.SignOutAsync();
                return RedirectToAction("LogoutRedirect", "Account");
            }

            // Check if user is system admin - redirect to system admin dashboard
            var isSystemAdmin = await _userManager.IsInRoleAsync(user, "SystemAdmin");
            // System admins never see an organization dashboard; they are redirected before any
            // organization query runs.
            if (isSystemAdmin)
            {
                return RedirectToAction("Index", "SystemAdmin");
            }

            var viewModel = new DashboardViewModel();
            
            // Fetch settings once for this request — reused by the flags and the checklist panel below.
            var settings = await _context.OrganizationSettings
                .FirstOrDefaultAsync(os => os.OrganizationId == user.OrganizationId);

            // Set inventory and setting flags
            var opMode = settings?.OperationMode ?? BusinessOperationMode.Hybrid;
            // With no settings row the mode falls back to Hybrid, so ShowJobsSections is true;
            // only Distributor hides the jobs sections and skips the open-jobs query.
            viewModel.ShowJobsSections = opMode != BusinessOperationMode.Distributor;
            // A missing settings row also means counter-sales mode, which changes both the
            // open-jobs filter and the Next Steps wording.
            viewModel.CounterSalesMode = settings?.CounterSalesMode ?? true;
            // Soft-deleted items do not count, so an organization whose items were all deleted
            // reports no inventory.
            viewModel.HasInventory = await _context.Items
                .AnyAsync(i => i.OrganizationId == user.OrganizationId && !i.IsDeleted);
            // Computed once and used both by the view and as an input to the checklist evaluation
            // below.
            viewModel.HasActiveChecklistTemplates = await _context.EstimatePreInspectionTemplates
                .AnyAsync(t => t.OrganizationId == user.OrganizationId && t.IsActive);

            // Setup checklist panel (ManageOrganizations users only).
            var canManageOrgsForSetup = (await _authorizationService.AuthorizeAsync(User, "ManageOrganizations")).Succeeded;
            // The eight extra policy checks run only for users who may manage the organization;
            // for everyone else SetupChecklist is never assigned and the hand-off banner cannot
            // show.
            if (canManageOrgsForSetup)
            {
                var setupPermissions = new OrgSetupPermissions
                {
                    CanManageInvoices = (await _authorizationService.AuthorizeAsync(User, "ManageInvoices")).Succeeded,
                    CanManageImports = (await _authorizationService.AuthorizeAsync(User, "ManageImports")).Succeeded,
                    CanManageLaborRates = (await _authorizationService.AuthorizeAsync(User, "ManageLaborRates")).Succeeded,
                    CanManageLocations = (await _authorizationService.AuthorizeAsync(User, "ManageLocations")).Succeeded,
                    CanManageJobs = (await _authorizationService.AuthorizeAsync(User, "ManageJobs")).Succeeded,
                    CanViewInventory = (await _authorizationService.AuthorizeAsync(User, "ViewInventory")).Succeeded,
                    CanViewInvoices = (await _authorizationService.AuthorizeAsync(User, "ViewInvoices")).Succeeded,
                    CanViewJobs = (await _authorizationService.AuthorizeAsync(User, "ViewJobs")).Succeeded
                };

                // Gets the same settings object read above, which may be null when the
                // organization has no settings row.
                viewModel.SetupChecklist = await _setupChecklist.EvaluateAsync(
                    user, settings, setupPermissions, viewModel.HasActiveChecklistTemplates);

                // One-time setup hand-off banner: once the deferred first setup is no longer pending,
                // show it and consume the session flag so a Refresh does not show it again.
                if (viewModel.SetupChecklist != null
                    && !viewModel.SetupChecklist.FirstPullPending
                    && HttpContext.Session.GetString(SetupTakeoverPendingSessionKey) != null)
                {
                    // While FirstPullPending is true the session flag is kept, so the banner waits
                    // for a later render after the pull finishes; once shown, the flag is removed
                    // and a refresh does not show it again.
                    viewModel.ShowSetupTakeover = true;
                    HttpContext.Session.Remove(SetupTakeoverPendingSessionKey);
                }
            }

            // OpenJobs and each job's Next Steps text are filled only in this branch, so in
            // Distributor mode they are left unset.
            if (viewModel.ShowJobsSections)
            {
                // Inside the query, a true value means pre-completion statuses alone no longer
                // keep a paid job open; only unpaid status or unbilled charges do.
                var counterSales = viewModel.CounterSalesMode;

                // A job is open if it is unpaid, or, outside counter-sales mode, still before
                // completion, or has charges not on a finalized invoice (one that is neither Draft
                // nor Cancelled). Job items match a line by local id, or by sync id when that is
                // not Guid.Empty. Labor and custom charges match by sync id only. They stop
                // counting as unbilled when any finalized invoice of the job has a Labor or Other
                // line with neither sync id. Example: a paid, completed job whose three items all
                // sit on a sent invoice drops out. Results sort by status, then scheduled date.
                viewModel.OpenJobs = await _context.Jobs
                    .Where(j => j.OrganizationId == user.OrganizationId &&
                               (
                                 // ── Not paid yet, or a non-counter-sales job still before completion ──
                                 j.PaymentStatus != "Paid" ||
                                 (!counterSales &&
                                    (j.Status == JobStatus.Draft ||
                                     j.Status == JobStatus.InspectionInProgress ||
                                     j.Status == JobStatus.Estimated ||
                                     j.Status == JobStatus.AwaitingOptionSelection ||
                                     j.Status == JobStatus.Scheduled ||
                                     j.Status == JobStatus.InProgress)) ||
                                 // ── OR an included job item not yet on a finalized invoice ──────
                                 j.Items.Any(i => i.Status != JobItemStatus.Cancelled &&
                                     !_context.InvoiceLineItems.Any(li =>
                                         // Match by local id OR by sync id
                                         (li.JobItemId == i.Id ||
                                          (i.SyncId != Guid.Empty && li.JobItemSyncId == i.SyncId)) &&
                                         li.Invoice!.Status != InvoiceStatus.Draft &&
                                         li.Invoice!.Status != InvoiceStatus.Cancelled)) ||
                                 // ── OR labor / custom charges not yet on a finalized invoice ────
                                 ((j.LaborItems.Any(l =>
                                       !_context.InvoiceLineItems.Any(li =>
                                           li.LaborItemSyncId == l.SyncId &&
                                           li.Invoice!.Status != InvoiceStatus.Draft &&
                                           li.Invoice!.Status != InvoiceStatus.Cancelled)) ||
                                   j.CustomCharges.Any(c =>
                                       !_context.InvoiceLineItems.Any(li =>
                                           li.CustomChargeSyncId == c.SyncId &&
                                           li.Invoice!.Status != InvoiceStatus.Draft &&
                                           li.Invoice!.Status != InvoiceStatus.Cancelled))) &&
                                  // ...unless the job's invoices hold labor/charge lines without a sync id
                                  !_context.InvoiceLineItems.Any(li =>
                                      li.Invoice!.JobId == j.Id &&
                                      li.Invoice!.Status != InvoiceStatus.Draft &&
                                      li.Invoice!.Status != InvoiceStatus.Cancelled &&
                                      (li.ItemType == InvoiceLineItemType.Labor ||
                                       li.ItemType == InvoiceLineItemType.Other) &&
                                      li.LaborItemSyncId == null &&
                                      li.CustomChargeSyncId == null))
                               ))
                    .OrderBy(j => j.Status)
                    .ThenBy(j => j.ScheduledDate)
                    .Select(j => new OpenJobViewModel
                    {
                        Id = j.Id,
                        JobNumber = j.JobNumber,
                        CustomerId = j.CustomerId,
                        CustomerName = j.Customer!.Name,
                        CustomerEmail = j.Customer!.Email,
                        Status = j.Status,
                        PaymentStatus = j.PaymentStatus,
                        ScheduledDate = j.ScheduledDate,
                        ChecklistCompleted = j.PreInspection != null
                            ? (bool?)(j.PreInspection.Status == InspectionCompletionStatus.Completed)
                            : null,
                        HasAnyCharges = j.Items.Any() || j.LaborItems.Any() || j.CustomCharges.Any(),
                        HasAnyInvoices = j.Invoices.Any(),
                        HasFinalizedInvoices = j.Invoices.Any(i => i.Status != Models.InvoiceStatus.Draft && i.Status != Models.InvoiceStatus.Cancelled),
                        HasDraftInvoice = j.Invoices.Any(i => i.Status == Models.InvoiceStatus.Draft),
                        HasUnbilledLines =
                            // Job-level charges not yet tied to a finalized invoice line.
                            // Job items match by local id or sync id; labor and custom charges match
                            // by sync id, unless the job's invoices hold labor/charge lines without one.
                            j.Items.Any(i => i.Status != JobItemStatus.Cancelled &&
                                !_context.InvoiceLineItems.Any(li =>
                                    (li.JobItemId == i.Id ||
                                     (i.SyncId != Guid.Empty && li.JobItemSyncId == i.SyncId)) &&
                                    li.Invoice!.Status != InvoiceStatus.Draft &&
                                    li.Invoice!.Status != InvoiceStatus.Cancelled)) ||
                            ((j.LaborItems.Any(l =>
                                  !_context.InvoiceLineItems.Any(li =>
                                      li.LaborItemSyncId == l.SyncId &&
                                      li.Invoice!.Status != InvoiceStatus.Draft &&
                                      li.Invoice!.Status != InvoiceStatus.Cancelled)) ||
                              j.CustomCharges.Any(c =>
                                  !_context.InvoiceLineItems.Any(li =>
                                      li.CustomChargeSyncId == c.SyncId &&
                                      li.Invoice!.Status != InvoiceStatus.Draft &&
                                      li.Invoice!.Status != InvoiceStatus.Cancelled))) &&
                             !_context.InvoiceLineItems.Any(li =>
                                 li.Invoice!.JobId == j.Id &&
                                 li.Invoice!.Status != InvoiceStatus.Draft &&
                                 li.Invoice!.Status != InvoiceStatus.Cancelled &&
                                 (li.ItemType == InvoiceLineItemType.Labor ||
                                  li.ItemType == InvoiceLineItemType.Other) &&
                                 li.LaborItemSyncId == null &&
                                 li.CustomChargeSyncId == null)),
                        FirstUnpaidInvoiceId = j.Invoices
                            .Where(i => i.Status != InvoiceStatus.Draft &&
                                i.Status != InvoiceStatus.Cancelled &&
                                i.Status != InvoiceStatus.Consolidated &&
                                i.Status != InvoiceStatus.Paid)
                            .OrderBy(i => i.Id)
                            .Select(i => (int?)i.Id)
                            .FirstOrDefault()
                    })
                    .ToListAsync();

                // Runs on the loaded list after the query; ComputeNextSteps also writes
                // NextStepsColor on the same job object.
                foreach (var job in viewModel.OpenJobs)
                {
                    job.StatusDisplay = job.Status.GetDisplayName();
                    job.NextSteps = ComputeNextSteps(job, viewModel.CounterSalesMode);
                }
            }

            // Single combined query for up to 10 most recent updates
            var updateRows = await _context.JobUpdates
                .Where(u => u.Job!.OrganizationId == user.OrganizationId)
                .OrderByDescending(u => u.CreatedDate)
                .Take(10)
                .Select(u => new
                {
                    u.CreatedDate,
                    u.UpdateType,
                    u.Description,
                    JobNumber = u.Job!.JobNumber,
                    u.JobId,
                    u.CreatedByName
                })
                .ToListAsync();

            // Built in memory from the ten rows; ActivityType is the enum member name and the icon
            // and color come from the two maps below.
            viewModel.RecentActivities = updateRows.Select(u => new RecentActivityViewModel
            {
                ActivityDate = u.CreatedDate,
                ActivityType = u.UpdateType.ToString(),
                Description = u.Description,
                JobNumber = u.JobNumber,
                JobId = u.JobId,
                Icon = GetUpdateTypeIcon(u.UpdateType),
                ColorClass = GetUpdateTypeColorClass(u.UpdateType)
            }).ToList();

            // Generate notifications on page load
            await _notificationService.GenerateTransferNotificationsAsync(user.OrganizationId);
            await _notificationService.GenerateJobNotificationsAsync(user.OrganizationId);
            await _notificationService.GeneratePaymentNotificationsAsync(user.OrganizationId);
            await _notificationService.GeneratePurchaseOrderNotificationsAsync(user.OrganizationId);
            // Cleanup runs after the four generators and before the active list is read. Each
            // dashboard load therefore refreshes the organization's notifications before the badge
            // is filled.
            await _notificationService.CleanupExpiredNotificationsAsync(user.OrganizationId);

            // Load active notifications for badge widget
            var activeNotifications = await _notificationService.GetActiveNotificationsForUserAsync(user.Id, user.OrganizationId);
            // Filter notifications by user's permissions
            var filteredNotifications = new List<Notification>();
            // Each notification type maps to one policy. Any type not named in the switch leaves
            // hasAccess false, so that notification is dropped. The policy is evaluated once per
            // notification, so a list of five payment notices runs five ViewInvoices checks.
            foreach (var notification in activeNotifications)
            {
                var hasAccess = false;
                switch (notification.Type)
                {
                    case NotificationType.TransferApprovalNeeded:
                    case NotificationType.TransferInProgress:
                        var transferPermission = await _authorizationService.AuthorizeAsync(User, "ManageTransfers");
                        hasAccess = transferPermission.Succeeded;
                        break;
                    case NotificationType.JobInProgress:
                    case NotificationType.JobScheduled:
                        var jobPermission = await _authorizationService.AuthorizeAsync(User, "ViewJobs");
                        hasAccess = jobPermission.Succeeded;
                        break;
                    case NotificationType.PaymentDue:
                    case NotificationType.PaymentOverdue:
                        var invoicePermission = await _authorizationService.AuthorizeAsync(User, "ViewInvoices");
                        hasAccess = invoicePermission.Succeeded;
                        break;
                    case NotificationType.ShipmentDeliveryToday:
                        var poPermission = await _authorizationService.AuthorizeAsync(User, "ViewInventory");
                        hasAccess = poPermission.Succeeded;
                        break;
                    case NotificationType.LowStock:
                        var oosPermission = await _authorizationService.AuthorizeAsync(User, "ViewInventory");
                        hasAccess = oosPermission.Succeeded;
                        break;
                    // General and system alerts need no permission and reach every user who gets
                    // past the controller policy.
                    case NotificationType.General:
                    case NotificationType.SystemAlert:
                        hasAccess = true;
                        break;
                }
                if (hasAccess)
                {
                    filteredNotifications.Add(notification);
                }
            }
            viewModel.Notifications = filteredNotifications;

            return View(viewModel);
        }

        /// <summary>
        /// Returns JSON rather than a view. A false result carries a message only for a missing,
        /// foreign or unpermitted notification, not for an unloadable user.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DismissNotification([FromBody] DismissNotificationRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Json(new { success = false });
            }

            // Verify the notification belongs to the user's organization
            var notification = await _context.Notifications.FindAsync(request.NotificationId);
            // A notification from another organization gets the same "not found" reply as a
            // missing id, so the reply does not reveal that it exists.
            if (notification == null || notification.OrganizationId != user.OrganizationId)
            {
                return Json(new { success = false, message = "Notification not found" });
            }

            // Verify user has permission for this notification type
            var hasPermission = false;
            // Mirrors the type-to-policy mapping in Index; a type shown there but refused here
            // could not be dismissed, and an unlisted type is refused.
            switch (notification.Type)
            {
                case NotificationType.TransferApprovalNeeded:
                case NotificationType.TransferInProgress:
                    var transferPermission = await _authorizationService.AuthorizeAsync(User, "ManageTransfers");
                    hasPermission = transferPermission.Succeeded;
                    break;
                case NotificationType.JobInProgress:
                case NotificationType.JobScheduled:
                    var jobPermission = await _authorizationService.AuthorizeAsync(User, "ViewJobs");
                    hasPermission = jobPermission.Succeeded;
                    break;
                case NotificationType.PaymentDue:
                case NotificationType.PaymentOverdue:
                    var invoicePermission = await _authorizationService.AuthorizeAsync(User, "ViewInvoices");
                    hasPermission = invoicePermission.Succeeded;
                    break;
                case NotificationType.ShipmentDeliveryToday:
                    var poPermission = await _authorizationService.AuthorizeAsync(User, "ViewInventory");
                    hasPermission = poPermission.Succeeded;
                    break;
                case NotificationType.LowStock:
                    var oosPermission = await _authorizationService.AuthorizeAsync(User, "ViewInventory");
                    hasPermission = oosPermission.Succeeded;
                    break;
                case NotificationType.General:
                case NotificationType.SystemAlert:
                    hasPermission = true;
                    break;
            }

            if (!hasPermission)
            {
                return Json(new { success = false, message = "Insufficient permissions" });
            }

            // Dismissal is recorded against the current user and organization, not the whole
            // organization.
            await _notificationService.DismissNotificationAsync(request.NotificationId, user.Id, user.OrganizationId);
            return Json(new { success = true });
        }

        /// <summary>
        /// Closes the dashboard setup checklist and then returns to Index through a redirect, with
        /// the outcome carried in TempData.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageOrganizations")]
        public async Task<IActionResult> FinishSetupLater()
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                // Challenge sends the caller back through the authentication scheme rather than
                // returning an error page.
                return Challenge();
            }

            var result = await _setupChecklist.MarkCompleteAsync(user);
            if (result.Success)
            {
                TempData["Success"] = "Setup checklist dismissed. You can change any of these later from Settings.";
            }
            else
            {
                // A failed result without its own message falls back to this generic text.
                TempData["Error"] = result.Error ?? "The setup checklist could not be dismissed.";
            }

            // Index then evaluates the checklist again, so the panel reflects the change on the
            // next render.
            return RedirectToAction(nameof(Index));
        }

        // Per-job "Next Steps" banner: the single most useful "what to do next", priority-ordered.
        // Invoice- and payment-state checks come first, then a switch on the job status.
        // Counter-sales jobs get their own, simpler guidance where the regular messages would mislead.
        private static string ComputeNextSteps(OpenJobViewModel j, bool counterSales)
        {
            // Every path sets NextStepsColor as well as returning the message, so the caller must
            // read both. CanGenerateInvoice and CanTakeSupplementalPayment are read from the view
            // model as given.
            if (counterSales && j.CanGenerateInvoice)
            {
                // checked before CanTakeSupplementalPayment below: this "invoice ready" guidance
                // is more specific than the generic "new charges" one
                j.NextStepsColor = "text-success";
                return "Invoice ready — take payment";
            }

            // Wording depends on mode: counter-sales jobs take payment directly, others need a
            // supplemental invoice.
            if (j.CanTakeSupplementalPayment)
            {
                j.NextStepsColor = "text-success";
                return counterSales
                    ? "New charges added — take payment"
                    : "New charges added — generate a supplemental invoice";
            }

            // Non-counter-sales job paid in full before it was completed.
            if (!counterSales && j.PaymentStatus == "Paid" && JobLifecycle.IsBeforeCompleted(j.Status))
            {
                j.NextStepsColor = "dash-step-mid";
                return "Paid — deliver the items and complete the job";
            }

            // Non-counter-sales job with a finalized invoice awaiting payment, before it was completed.
            if (!counterSales && j.HasFinalizedInvoices && JobLifecycle.IsBeforeCompleted(j.Status))
            {
                j.NextStepsColor = "dash-step-mid";
                // Only the exact string "Partial" selects the balance wording; any other payment
                // status gets the invoice-sent text.
                return j.PaymentStatus == "Partial"
                    ? "Partial payment received — collect the balance, deliver the items, and complete the job"
                    : "Invoice sent — collect payment, deliver the items, and complete the job";
            }

            // Reached only when none of the invoice or payment checks above applied. Example: a
            // Draft job with no charges yields "Add charges to the estimate" with "text-danger" in
            // either mode. Any status not listed, including new enum members, yields an empty
            // message with "text-muted".
            var (message, color) = j.Status switch
            {
                JobStatus.Draft => !j.HasAnyCharges
                    ? ("Add charges to the estimate", "text-danger")
                    : counterSales
                        ? ("Publish to take payment or add/remove charges", "dash-step-mid")
                        : ("Publish the estimate", "dash-step-mid"),
                JobStatus.InspectionInProgress => ("Finish the inspection checklist", "text-danger"),
                JobStatus.AwaitingOptionSelection => ("Customer needs to select an option", "dash-step-mid"),
                JobStatus.Estimated => counterSales
                    ? ("Awaiting next step", "dash-step-mid")
                    : ("Schedule, transfer items, or complete the job", "dash-step-mid"),
                JobStatus.Scheduled => !j.HasAnyCharges
                    ? (counterSales ? ("Add at least one charge before starting", "text-danger") : ("Add at least one charge before completing", "text-danger"))
                    : counterSales
                        ? ("Scheduled", "dash-step-mid")
                        : ("Transfer items or complete the job", "dash-step-mid"),
                JobStatus.InProgress => !j.HasAnyCharges
                    ? ("Add charges to complete the job", "text-danger")
                    : ("Complete outstanding tasks to finish", "dash-step-mid"),
                JobStatus.Completed => ("Generate an invoice to bill the customer", "text-success"),
                JobStatus.Invoiced => j.PaymentStatus == "Partial"
                    ? ("Partial payment received — collect the balance", "text-success")
                    : ("Invoice sent — awaiting payment", "text-success"),
                _ => ("", "text-muted")
            };
            // Only the switch result sets the color here; the earlier branches set their own
            // before returning.
            j.NextStepsColor = color;
            return message;
        }

        /// <summary>
        /// Maps each update type to an icon class for the recent-activity list; unlisted types get
        /// the generic comment icon.
        /// </summary>
        private string GetUpdateTypeIcon(JobUpdateType updateType)
        {
            return updateType switch
            {
                JobUpdateType.Issue => "fa-exclamation-triangle",
                JobUpdateType.CustomerRequest => "fa-user-comment",
                JobUpdateType.ChangeOrder => "fa-file-alt",
                JobUpdateType.StatusChange => "fa-clock",
                JobUpdateType.CompletionNote => "fa-flag-checkered",
                JobUpdateType.ScheduleChange => "fa-calendar-alt",
                JobUpdateType.MaterialNote => "fa-box",
                _ => "fa-comment"
            };
        }

        /// <summary>
        /// MaterialNote has an icon above but no color case here, so it falls to "text-secondary"
        /// like any unlisted type.
        /// </summary>
        private string GetUpdateTypeColorClass(JobUpdateType updateType)
        {
            return updateType switch
            {
                JobUpdateType.Issue => "text-danger",
                JobUpdateType.CustomerRequest => "text-info",
                JobUpdateType.ChangeOrder => "text-warning",
                JobUpdateType.StatusChange => "text-danger",
                JobUpdateType.CompletionNote => "text-success",
                JobUpdateType.ScheduleChange => "text-warning",
                _ => "text-secondary"
            };
        }

        /// <summary>
        /// AllowAnonymous lifts the class policy, so signed-out visitors can follow the link to the
        /// external privacy page.
        /// </summary>
        [AllowAnonymous]
        public IActionResult Privacy()
        {
            return Redirect("https://product-site.example/privacy");
        }

        /// <summary>
        /// Also open to signed-out visitors and redirects to the external terms page.
        /// </summary>
        [AllowAnonymous]
        public IActionResult Terms()
        {
            return Redirect("https://product-site.example/terms");
        }

        /// <summary>
        /// Marks the changelog as seen the first time a user opens it; later visits, or a user that
        /// cannot be loaded, skip the database write.
        /// </summary>
        public async Task<IActionResult> Changelog()
        {
            var user = await _userManager.GetUserAsync(User);
            if (user != null && !user.ViewedChangelog)
            {
                user.ViewedChangelog = true;
                await _userManager.UpdateAsync(user);
            }
            
            return View();
        }

        /// <summary>
        /// GetValue&lt;bool&gt; returns false for a missing key, so the shutdown page is available
        /// unless Hosting:WebHosted is explicitly true.
        /// </summary>
        public IActionResult Shutdown()
        {
            if (_configuration.GetValue<bool>("Hosting:WebHosted"))
                return NotFound();
            return View();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult DoShutdown()
        {
            // Same configuration check as Shutdown, repeated because this POST can be called
            // directly.
            if (_configuration.GetValue<bool>("Hosting:WebHosted"))
                return NotFound();
            // The action returns its JSON at once; the stop runs on the thread pool after 500 ms,
            // so the reply can reach the browser before the host begins shutting down.
            _ = Task.Run(async () =>
            {
                await Task.Delay(500);
                _lifetime.StopApplication();
            });
            return Json(new { success = true });
        }

        /// <summary>
        /// The error page is never cached and is open to signed-out users, so failures before
        /// sign-in can still render it.
        /// </summary>
        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        [AllowAnonymous]
        public IActionResult Error()
        {
            return View();
        }
    }
}

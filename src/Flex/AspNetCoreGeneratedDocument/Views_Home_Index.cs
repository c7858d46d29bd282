/*
 * Builds the dashboard view's Scripts section, and only for signed-in users: a module import that
 * sets up invoice modals when the model asks for jobs sections, then one inline script block. That
 * block begins with a poller, emitted only while the setup checklist reports a pending first pull.
 * The poller watches the account SyncStatus action and reloads the page once data has landed. The
 * rest of the block wires page elements by id and class: emailing an estimate from a job row, a
 * customer quick-edit modal, notification dismissal through the Home DismissNotification action,
 * and a customer creation modal. Server-side code only chooses which blocks appear and fills in
 * two action URLs; everything else runs in the browser against the page's markup.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Builder;
    using global::Microsoft.AspNetCore.Hosting;
    using global::Microsoft.AspNetCore.Http;
    using global::Microsoft.AspNetCore.Routing;
    using global::Microsoft.Extensions.Configuration;
    using global::Microsoft.Extensions.DependencyInjection;
    using global::Microsoft.Extensions.Logging;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "C:\dev\Quavarix\Quavarix.Flex\Flex\Views\_ViewImports.cshtml"
using Flex;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "C:\dev\Quavarix\Quavarix.Flex\Flex\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "C:\dev\Quavarix\Quavarix.Flex\Flex\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "C:\dev\Quavarix\Quavarix.Flex\Flex\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "C:\dev\Quavarix\Quavarix.Flex\Flex\Views\_ViewImports.cshtml"
using Flex.Data;

#line default
#line hidden
#nullable disable
#nullable restore
#line 6 "C:\dev\Quavarix\Quavarix.Flex\Flex\Views\_ViewImports.cshtml"
using Flex.Models;

#line default
#line hidden
#nullable disable
#nullable restore
#line 7 "C:\dev\Quavarix\Quavarix.Flex\Flex\Views\_ViewImports.cshtml"
using Flex.ViewModels;

#line default
#line hidden
#nullable disable
#nullable restore
#line 8 "C:\dev\Quavarix\Quavarix.Flex\Flex\Views\_ViewImports.cshtml"
using Flex.Services;

#line default
#line hidden
#nullable disable
#nullable restore
#line 9 "C:\dev\Quavarix\Quavarix.Flex\Flex\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 10 "C:\dev\Quavarix\Quavarix.Flex\Flex\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 11 "C:\dev\Quavarix\Quavarix.Flex\Flex\Views\_ViewImports.cshtml"
using Flex.Filters;

#line default
#line hidden
#nullable disable
#nullable restore
#line 12 "C:\dev\Quavarix\Quavarix.Flex\Flex\Views\_ViewImports.cshtml"
using Microsoft.AspNetCore.Identity;

#line default
#line hidden
#nullable disable
#nullable restore
#line 1 "C:\dev\Quavarix\Quavarix.Flex\Flex\Views\Home\Index.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "C:\dev\Quavarix\Quavarix.Flex\Flex\Views\Home\Index.cshtml"
using Microsoft.EntityFrameworkCore;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "C:\dev\Quavarix\Quavarix.Flex\Flex\Views\Home\Index.cshtml"
using System.Security.Claims;

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "C:\dev\Quavarix\Quavarix.Flex\Flex\Views\Home\Index.cshtml"
using Flex.Controllers;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Home/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed partial class Views_Home_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<Flex.ViewModels.DashboardViewModel>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Only registers the section callback and writes nothing directly, so the layout decides
        /// where the script markup lands.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The lambda runs when the layout renders the Scripts section, not when ExecuteAsync
            // runs, so Model, User and Url are read at that later point.
            DefineSection("Scripts", async () => {
                WriteLiteral(@"
");
#nullable restore
#line 64 "C:\dev\Quavarix\Quavarix.Flex\Flex\Views\Home\Index.cshtml"
                // Both script outputs sit inside this check, so anonymous visitors get an empty
                // section and none of the handlers below are attached.
                if (SignInManager.IsSignedIn(User))
                {
                    // The invoice modal module is emitted only when the model's ShowJobsSections
                    // flag is set; the inline script below does not depend on it.
                    if (Model.ShowJobsSections)
                    {

#line default
#line hidden
#nullable disable
                // Module scripts are deferred until the document is parsed, so
                // initializeInvoiceModals can reach elements anywhere in the page. Changing the
                // query string on the import path changes the module URL, which makes browsers
                // fetch it anew.
                WriteLiteral(@"            <script type=""module"">
                import { initializeInvoiceModals } from '/js/Jobs/Details/invoiceModals.js?v=2';
                initializeInvoiceModals();
            </script>
");
#nullable restore
#line 70 "C:\dev\Quavarix\Quavarix.Flex\Flex\Views\Home\Index.cshtml"
                    }
                    

#line default
#line hidden
#nullable disable
                // One classic script element holds every remaining block, so a syntax error
                // anywhere in it stops all of them from running.
                WriteLiteral("        <script>\n");
#nullable restore
#line 72 "C:\dev\Quavarix\Quavarix.Flex\Flex\Views\Home\Index.cshtml"
             // The null-conditional with a false default means a missing SetupChecklist skips the
             // sync poller entirely; the poller is written only while FirstPullPending is true.
             if (Model.SetupChecklist?.FirstPullPending ?? false)
            {

#line default
#line hidden
#nullable disable
                // The poller exits at once when the dashSetupDownloading panel is absent, so the
                // server flag and the panel markup must agree for polling to start. Its nested
                // functions share state. reloading stops further polls once a reload has begun.
                // timer holds the active interval. slowed makes the switch from 2500 ms to 10000
                // ms polling one-way. idleSince records when the first idle response arrived.
                WriteLiteral(@"
            // ===== First-run setup: wait for the org's first pull, then reload =====
            (function () {
                var panel = document.getElementById('dashSetupDownloading');
                if (!panel) return;
                var progressEl = document.getElementById('dashSetupDownloadProgress');
                var refreshBtn = document.getElementById('dashSetupDownloadRefresh');
                var statusUrl = '");
#nullable restore
#line 79 "C:\dev\Quavarix\Quavarix.Flex\Flex\Views\Home\Index.cshtml"
                           // The action URL is written HTML-encoded into a JavaScript string
                           // literal. If no route matches, Url.Action yields null, nothing is
                           // written, and the literal is empty.
                           Write(Url.Action("SyncStatus", "Account"));

#line default
#line hidden
#nullable disable
                // reloadOnce stores the reload time in sessionStorage, so the limit holds across
                // reloads within the same tab. Example: a reload stamped at time T, then a second
                // call at T+12000 ms gives 12000 < 30000, so slowDown runs instead of reloading.
                // An unparsable stored value becomes 0 through the || 0 fallbacks. A throwing
                // sessionStorage leaves last at 0, so the reload proceeds.
                WriteLiteral(@"';
                var reloading = false;
                var timer = null;
                var fastMs = 2500, slowMs = 10000;
                var slowed = false;
                var idleSince = null; // first non-syncing response with no lastSync

                // Reload at most once per ~30s across page loads (sessionStorage), so a
                // persistently broken status endpoint cannot spin the page in a reload loop;
                // after that we fall back to the slow poll + manual Refresh button.
                var reloadKey = 'dashSetupReloadedAt';
                function reloadOnce() {
                    if (reloading) return;
                    var last = 0;
                    try { last = parseInt(sessionStorage.getItem(reloadKey) || '0', 10) || 0; } catch (e) { }
                    if (Date.now() - last < 30000) {
                        slowDown();
                        return;
                    }
                    try { sessionStorage.setItem(reloadKey, String(Date.now())); }");
                WriteLiteral(" catch (e) { }");
                BeginWriteAttribute("reloading", "\n                    reloading =", 66849, "", 66881, 0);
                EndWriteAttribute();
                // The interval is cleared before location.reload so no further poll fires while
                // the page unloads; reloading also makes any in-flight poll callback return early.
                WriteLiteral(" true;\n                    if (timer) clearInterval(timer);");
                BeginWriteAttribute("timer", "\n                    timer =", 66940, "", 66968, 0);
                EndWriteAttribute();
                // slowDown runs at most once: it reveals the Refresh button and swaps the fast
                // interval for one at slowMs. Example: the first idle response at t=0, then a poll
                // every 2.5 s; the first poll at or after t=60 s calls slowDown, and polls then
                // run every 10 s. reloadOnce also calls it when a recent reload blocks another.
                WriteLiteral(@" null;
                    location.reload();
                }

                // After a minute of ""not syncing, nothing landed"" back off to every
                // 10 seconds and offer a manual Refresh next to the hint line.
                function slowDown() {
                    if (slowed) return;");
                BeginWriteAttribute("slowed", "\n                    slowed =", 67275, "", 67304, 0);
                EndWriteAttribute();
                WriteLiteral(" true;\n                    if (refreshBtn)");
                BeginWriteAttribute("refreshBtn.hidden", " refreshBtn.hidden =", 67346, "", 67366, 0);
                EndWriteAttribute();
                WriteLiteral(" false;\n                    if (timer) clearInterval(timer);");
                BeginWriteAttribute("timer", "\n                    timer =", 67426, "", 67454, 0);
                EndWriteAttribute();
                // cache no-store makes every poll reach the server instead of reusing a stored
                // response, and same-origin credentials send the sign-in cookie. A non-OK response
                // throws an Error whose message starts with 'status ', which the catch handler
                // below recognises.
                WriteLiteral(@" setInterval(poll, slowMs);
                }

                function poll() {
                    if (reloading) return;
                    fetch(statusUrl, { credentials: 'same-origin', cache: 'no-store' })
                        .then(function (r) {
                            // Non-OK (or a login-page redirect that isn't");
                BeginWriteAttribute("JSON)", " JSON) =", 67785, "", 67793, 0);
                EndWriteAttribute();
                // A missing body or a false success flag counts as idle rather than as an error.
                // The server's message, if any, goes into the progress line, and the same
                // 60-second idle clock drives the slow-down, so the Refresh button still appears.
                WriteLiteral(@" the
                            // session most likely expired — reload once to land on login.
                            if (!r.ok) throw new Error('status ' + r.status);
                            return r.json();
                        })
                        .then(function (s) {
                            if (!s || !s.success) {
                                // The status endpoint itself failed: treat as idle so the
                                // slow-down + Refresh button still arrive, and show why.
                                if (progressEl && s && s.message)");
                BeginWriteAttribute("progressEl.textContent", " progressEl.textContent =", 68382, "", 68407, 0);
                EndWriteAttribute();
                WriteLiteral(" String(s.message);\n                                if");
                BeginWriteAttribute("(idleSince", " (idleSince =", 68461, "", 68474, 0);
                EndWriteAttribute();
                // While syncing, the idle clock resets and the progress line shows the phase (or
                // 'Syncing') plus the applied count. Example: phase 'Jobs' with applied 120 gives
                // 'Jobs — 120 records so far', and an applied of 0 adds nothing. A truthy lastSync
                // means the first pull finished, so the page reloads once to render real data.
                WriteLiteral(@"== null) idleSince = Date.now();
                                else if (Date.now() - idleSince >= 60000) slowDown();
                                return;
                            }
                            if (s.syncing) {
                                idleSince = null;
                                if (progressEl) {
                                    var text = s.phase ? String(s.phase) : 'Syncing';
                                    if (s.applied) text += ' — ' + s.applied + ' records so far';
                                    progressEl.textContent = text;
                                }
                                return;
                            }
                            if (s.lastSync) {
                                reloadOnce();
                                return;
                            }
                            if (progressEl) {
                                if (s.lastError) {
                                    progressEl.textContent = 'Last sync erro");
                // Idle hints are checked in order: lastError first, then registered, then online.
                // The strict === false tests mean a missing field shows no hint, and the previous
                // text stays. Every idle response then starts or advances the 60-second clock
                // toward slowDown.
                WriteLiteral(@"r: ' + s.lastError;
                                } else if (s.registered === false) {
                                    progressEl.textContent = 'This device is not registered with the server yet — sign out and back in, or contact support.';
                                } else if (s.online === false) {
                                    progressEl.textContent = 'Waiting for a connection to the server — the download will start automatically once it is reachable.';
                                }
                            }
                            if (idleSince === null) idleSince = Date.now();
                            else if (Date.now() - idleSince >= 60000) slowDown();
                        })
                        .catch(function (e) {
                            // Non-OK response or unparsable JSON = probable expired session —
                            // reload once (lands on login, or right back here). A network
                            // failure (fetch itself rejected) is ");
                // A SyntaxError comes from r.json() on a non-JSON body, such as an HTML login
                // page. A 'status ' message comes from the non-OK check. Both lead to reloadOnce.
                // A rejected fetch from a network failure matches neither, so the interval simply
                // keeps polling. The first poll runs at once rather than after 2500 ms, and
                // pagehide stops the interval so a page kept in the back-forward cache does not
                // poll.
                WriteLiteral(@"transient: keep polling.
                            var sessionGone = e instanceof SyntaxError
                                || (e && typeof e.message === 'string' && e.message.indexOf('status ') === 0);
                            if (sessionGone) reloadOnce();
                        });
                }

                poll();
                timer = setInterval(poll, fastMs);
                window.addEventListener('pagehide', function () {
                    if (timer) clearInterval(timer);
                    timer = null;
                });
            })();
                ");
#nullable restore
#line 179 "C:\dev\Quavarix\Quavarix.Flex\Flex\Views\Home\Index.cshtml"
             }

#line default
#line hidden
#nullable disable
                // Each email button carries the job id, number, customer name and email in data
                // attributes. Opening the modal points the form at that job's EmailEstimate
                // action, stores the customer's current address as originalEmail, and resets the
                // update flag and the confirmed state, so nothing carries over from a previous
                // row.
                WriteLiteral(@"
            // ===== Email estimate/invoice from a job row (mirrors Job Details flow) =====
            document.addEventListener('DOMContentLoaded', function () {
                var emailModalEl = document.getElementById('dashEmailModal');
                var confirmModalEl = document.getElementById('dashEmailConfirmModal');
                if (!emailModalEl) return;

                var originalEmail = '';
                var confirmed = false;

                document.querySelectorAll('.dash-email-btn').forEach(function (btn) {
                    btn.addEventListener('click', function () {
                        var form = document.getElementById('dashEmailForm');
                        form.action = '/Jobs/EmailEstimate/' + this.dataset.jobId;
                        document.getElementById('dashEmailJobNumber').textContent = this.dataset.jobNumber;
                        document.getElementById('dashEmailCustomerName').textContent = this.dataset.customerName;
                        originalEmail ");
                WriteLiteral(@"= this.dataset.customerEmail || '';
                        document.getElementById('dashEmailAddress').value = originalEmail;
                        document.getElementById('dashEmailUpdateFlag').value = 'false';
                        confirmed = false;
                        new bootstrap.Modal(emailModalEl).show();
                    });
                });

                document.getElementById('dashEmailForm').addEventListener('submit', function (e) {
                    var entered = document.getElementById('dashEmailAddress').value.trim();
                    if (!confirmed && originalEmail && entered.toLowerCase() !== originalEmail.toLowerCase()) {
                        e.preventDefault();
                        bootstrap.Modal.getInstance(emailModalEl).hide();
                        new bootstrap.Modal(confirmModalEl).show();
                    }
                });

                document.getElementById('dashEmailConfirmBtn')?.addEventListener('click', function () {
                   ");
                // The confirm button copies the update-customer checkbox into the hidden flag
                // before submitting. form.submit() does not fire the submit event, so the request
                // goes out without passing the check above again.
                WriteLiteral(@" document.getElementById('dashEmailUpdateFlag').value =
                        document.getElementById('dashEmailUpdateCustomer').checked ? 'true' : 'false';
                    confirmed = true;
                    bootstrap.Modal.getInstance(confirmModalEl).hide();
                    document.getElementById('dashEmailForm').submit();
                });

                document.getElementById('dashEmailCancelBtn')?.addEventListener('click', function () {
                    bootstrap.Modal.getInstance(confirmModalEl).hide();
                });
            });

            // ===== Customer quick-edit modal (opened from job-row customer links) =====
            document.addEventListener('DOMContentLoaded', function () {
                var modalEl = document.getElementById('dashCustomerModal');
                if (!modalEl) return;

                document.querySelectorAll('.dash-customer-btn').forEach(function (btn) {
                    btn.addEventListener('click', function (e) {
                    ");
                // preventDefault keeps the customer link from navigating. The quick-edit data is
                // fetched by the button's customer id, and any non-OK status, JSON failure or
                // missing field access falls through to a single alert, with no modal shown.
                WriteLiteral(@"    e.preventDefault();
                        var customerId = this.dataset.customerId;
                        fetch('/Customers/GetQuickEdit/' + customerId)
                            .then(function (r) {
                                if (!r.ok) throw new Error();
                                return r.json();
                            })
                            .then(function (c) {
                                document.getElementById('dcm-id').value = c.id;
                                document.getElementById('dcm-name').value = c.name || '';
                                document.getElementById('dcm-companyName').value = c.companyName || '';
                                document.getElementById('dcm-customerType').value = c.customerType;
                                document.getElementById('dcm-customerStatus').value = c.customerStatus;
                                document.getElementById('dcm-primaryContact').value = c.primaryContact || '';
                                doc");
                // Text fields fall back to empty strings so that null values do not appear as
                // 'null' in inputs. Store credit is shown in every case but disabled, with a
                // tooltip, when the server reports no permission to manage it. Any error left from
                // an earlier save is hidden before the modal opens.
                WriteLiteral(@"ument.getElementById('dcm-email').value = c.email || '';
                                document.getElementById('dcm-phone').value = c.phone || '';
                                document.getElementById('dcm-mobilePhone').value = c.mobilePhone || '';
                                document.getElementById('dcm-notes').value = c.notes || '';
                                document.getElementById('dcm-taxExempt').checked = c.isTaxExempt;
                                var credit = document.getElementById('dcm-storeCredit');
                                credit.value = c.storeCreditBalance;
                                credit.disabled = !c.canManageStoreCredit;
                                credit.title = c.canManageStoreCredit ? '' : ""You don't have permission to change store credit"";
                                document.getElementById('dcm-detailsLink').href = '/Customers/Details/' + c.id;
                                document.getElementById('dcm-error').classList.add('d-none');
             ");
                // The submit handler posts by fetch instead of navigating, with the
                // X-Requested-With header marking it as an AJAX request. The save button stays
                // disabled until a failure re-enables it; success reloads the page, so the button
                // is never re-enabled in that case.
                WriteLiteral(@"                   new bootstrap.Modal(modalEl).show();
                            })
                            .catch(function () {
                                alert('Could not load customer details.');
                            });
                    });
                });

                document.getElementById('dashCustomerForm').addEventListener('submit', function (e) {
                    e.preventDefault();
                    var form = this;
                    var errBox = document.getElementById('dcm-error');
                    var btn = document.getElementById('dcm-saveBtn');
                    errBox.classList.add('d-none');
                    btn.disabled = true;
                    // A disabled store-credit input drops out of FormData and the value
                    // would bind as 0 — re-enable it for serialization, it's unchanged
                    var credit = document.getElementById('dcm-storeCredit');
                    var wasDisabled = credit.disabled;
              ");
                // The field is disabled again right after the FormData snapshot is taken, so the
                // user never sees it unlocked. A JSON body without success shows the server's
                // message, or a generic one, and lets the user retry.
                WriteLiteral(@"      if (wasDisabled) credit.disabled = false;
                    var formData = new FormData(form);
                    if (wasDisabled) credit.disabled = true;
                    fetch('/Customers/UpdateQuickEdit', {
                        method: 'POST',
                        body: formData,
                        headers: { 'X-Requested-With': 'XMLHttpRequest' }
                    })
                    .then(function (r) { return r.json(); })
                    .then(function (data) {
                        if (data && data.success) {
                            window.location.reload();
                        } else {
                            errBox.textContent = (data && data.message) ? data.message : 'Could not save changes.';
                            errBox.classList.remove('d-none');
                            btn.disabled = false;
                        }
                    })
                    .catch(function () {
                        errBox.textContent = 'An error occurre");
                // The catch covers network failures and non-JSON responses alike. In the dismiss
                // setup, each button is replaced by a clone before handlers are attached;
                // cloneNode does not copy event listeners, so a second call to setupDismissButtons
                // would not stack duplicate handlers.
                WriteLiteral(@"d while saving.';
                        errBox.classList.remove('d-none');
                        btn.disabled = false;
                    });
                });
            });

            // Notification dismiss functionality
            document.addEventListener('DOMContentLoaded', function() {
                function setupDismissButtons() {
                    const dismissButtons = document.querySelectorAll('.dismiss-notification');

                    dismissButtons.forEach(button => {
                        button.replaceWith(button.cloneNode(true));
                    });

                    const newDismissButtons = document.querySelectorAll('.dismiss-notification');

                    newDismissButtons.forEach(button => {
                        button.addEventListener('click', function(e) {
                            e.preventDefault();
                            e.stopPropagation();

                            const notificationId = this.getAttribute('data-notification-id');
      ");
                // The button is disabled for the length of the request to block double dismissals.
                // The antiforgery token is read from the first hidden __RequestVerificationToken
                // input on the page. Without one, the request is not sent, the user is alerted,
                // and the button is re-enabled.
                WriteLiteral("                      const notificationItem = this.closest(\'.notification-item\');\n" +
"                            const buttonElement = this;\n" +
"\n" +
"                            buttonElement.disabled = true;\n" +
"\n" +
"                            const token = document.querySelector(\'input[name=\"__RequestVerificationToken\"]\')?.value;\n" +
"\n" +
"                            if (!token) {\n" +
"                                alert(\'Unable to dismiss notification. Please refresh the page and try again.\');\n" +
"                                buttonElement.disabled = false;\n" +
"                                return;\n" +
"                            }\n" +
"\n" +
"                            fetch(\'");
#nullable restore
#line 515 "C:\dev\Quavarix\Quavarix.Flex\Flex\Views\Home\Index.cshtml"
                             // The dismiss URL is written from the Home DismissNotification action
                             // when the section renders, so it follows the app's routing.
                             Write(Url.Action("DismissNotification", "Home"));

#line default
#line hidden
#nullable disable
                // The token travels in a header because the body is JSON, not a form. The id comes
                // from a data attribute through parseInt; a non-numeric value gives NaN, which
                // JSON.stringify writes as null.
                WriteLiteral(@"', {
                                method: 'POST',
                                headers: {
                                    'Content-Type': 'application/json',
                                    'RequestVerificationToken': token
                                },
                                body: JSON.stringify({ notificationId: parseInt(notificationId) })
                            })
                            .then(response => {
                                if (!response.ok) {
                                    throw new Error('Network response was not ok');
                                }
                                return response.json();
                            })
                            .then(data => {
                                if (data.success) {
                                    notificationItem.style.transition = 'opacity 0.3s';
                                    notificationItem.style.opacity = '0';
                                    setTimeout(() => {
   ");
                // The 300 ms timeout matches the 0.3 s opacity transition, so the item is removed
                // only after it has faded out. When no notification items remain, the whole row
                // holding the card with the bell icon is removed instead of leaving an empty card.
                WriteLiteral(@"                                     notificationItem.remove();

                                        const remainingNotifications = document.querySelectorAll('.notification-item');
                                        if (remainingNotifications.length === 0) {
                                            const bellIcon = document.querySelector('.fa-bell');
                                            if (bellIcon) {
                                                let card = bellIcon.closest('.card');
                                                if (card) {
                                                    const parentRow = card.closest('.row');
                                                    if (parentRow) {
                                                        parentRow.remove();
                                                    }
                                                }
                                            }
                                        } else {
                 ");
                // Otherwise the first badge in any card header takes the remaining count. Example:
                // three notifications, one dismissed, so the badge reads 2. A false success or any
                // thrown error only re-enables the button and leaves the item in place.
                WriteLiteral(@"                           const badge = document.querySelector('.card-header .badge');
                                            if (badge) {
                                                badge.textContent = remainingNotifications.length;
                                            }
                                        }
                                    }, 300);
                                } else {
                                    buttonElement.disabled = false;
                                }
                            })
                            .catch(error => {
                                console.error('Error dismissing notification:', error);
                                buttonElement.disabled = false;
                            });
                        });
                    });
                }

                setupDismissButtons();
            });

            // Customer creation modal
            var statesLoaded = false;
            function showCustomerModal(");
                // The states list is fetched on the first open only. statesLoaded turns true only
                // after the options are built, so a failed fetch is retried on the next open. The
                // modal opens right away without waiting, so the select may fill after it appears.
                // Each option uses the state code as both value and label.
                WriteLiteral(") {\n                if (!statesLoaded) {\n                    fetch(\'/api/Common/GetStates\')\n                        .then(response => response.json())\n                        .then(states => {\n                            var select = document.getElementById(\'customerState\');\n                            select.innerHTML = \'<option value=\"\">-- Select State --</option>\';\n                            states.forEach(function(s) {\n                                var opt = document.createElement(\'option\');\n                                opt.value = s.code;\n                                opt.textContent = s.code;\n                                select.appendChild(opt);\n                            });\n                            statesLoaded = true;\n                        });\n                }\n                var modal = new bootstrap.Modal(document.getElementById(\'customerCreationModal\'));\n                modal.show();\n            }\n\n            document.getElementById(\'saveCustomerBtn\')?.addEventListener(\'click\', ");
                // checkValidity runs the form's native constraints. On failure, the was-validated
                // class turns on Bootstrap's validation styles and nothing is sent. After that,
                // the button is disabled and the spinner replaces its text until the finally
                // handler restores them.
                WriteLiteral(@"function() {
                var form = document.getElementById('customerCreationForm');
                if (!form.checkValidity()) {
                    form.classList.add('was-validated');
                    return;
                }

                var btn = this;
                btn.disabled = true;
                document.getElementById('saveCustomerBtnText').classList.add('d-none');
                document.getElementById('saveCustomerBtnSpinner').classList.remove('d-none');

                var customerData = {
                    name: document.getElementById('customerName').value,
                    companyName: document.getElementById('companyName').value || null,
                    email: document.getElementById('customerEmail').value || null,
                    phone: document.getElementById('customerPhone').value || null,
                    address: document.getElementById('customerAddress').value || null,
                    address2: document.getElementById('customerAddress2').value || n");
                // Empty optional fields are sent as null rather than empty strings. customerType
                // and paymentTerms go through parseInt, so an empty select gives NaN, which
                // serialises as null.
                WriteLiteral(@"ull,
                    city: document.getElementById('customerCity').value || null,
                    state: document.getElementById('customerState').value || null,
                    postalCode: document.getElementById('customerPostalCode').value || null,
                    country: document.getElementById('customerCountry').value || null,
                    customerType: parseInt(document.getElementById('customerType').value),
                    paymentTerms: parseInt(document.getElementById('paymentTerms').value),
                    isTaxExempt: document.getElementById('customerTaxExempt').checked
                };

                fetch('/api/Customers/CreateQuick', {
                    method: 'POST',
                    headers: { 'Content-Type': 'application/json' },
                    body: JSON.stringify(customerData)
                })
                .then(response => {
                    if (!response.ok) return response.json().then(err => { throw err; });
                    return r");
                // On a non-OK status, the parsed error body is thrown so that the catch can read
                // its message. On success, the modal closes, and the form is reset and its
                // validation styling cleared. The new name is set through textContent and the id
                // through encodeURIComponent, so server values are never parsed as HTML. The alert
                // goes at the top of the first .col-lg-9 element, if one exists.
                WriteLiteral(@"esponse.json();
                })
                .then(data => {
                    bootstrap.Modal.getInstance(document.getElementById('customerCreationModal')).hide();
                    form.reset();
                    form.classList.remove('was-validated');

                    var alertDiv = document.createElement('div');
                    alertDiv.className = 'alert alert-success alert-dismissible fade show mt-2';
                    alertDiv.innerHTML = '<i class=""fas fa-check-circle me-2""></i>Customer <strong></strong> created successfully!' +
                        ' <a class=""alert-link"">View details</a>' +
                        '<button type=""button"" class=""btn-close"" data-bs-dismiss=""alert""></button>';
                    alertDiv.querySelector('strong').textContent = data.name;
                    alertDiv.querySelector('a.alert-link').setAttribute('href', '/Customers/Details/' + encodeURIComponent(data.id));
                    var mainContent = document.querySelector('.col-lg-9');
                    if (mainContent) mainContent.insertBefore(alertDiv, mainContent.firstChild);
                })
                .catch(error => {
      ");
                // An error body without a message falls back to a generic text. A non-JSON error
                // body rejects with a SyntaxError, whose own message is shown. finally restores
                // the button whatever the outcome. Closing the modal by any route resets the form,
                // so a reopened modal starts blank.
                WriteLiteral("              var message = error.message || \'Error creating customer\';\n" +
"                    alert(message);\n" +
"                })\n" +
"                .finally(function() {\n" +
"                    btn.disabled = false;\n" +
"                    document.getElementById(\'saveCustomerBtnText\').classList.remove(\'d-none\');\n" +
"                    document.getElementById(\'saveCustomerBtnSpinner\').classList.add(\'d-none\');\n" +
"                });\n" +
"            });\n" +
"\n" +
"            document.getElementById(\'customerCreationModal\')?.addEventListener(\'hidden.bs.modal\', function() {\n" +
"                var form = document.getElementById(\'customerCreationForm\');\n" +
"                form.reset();\n" +
"                form.classList.remove(\'was-validated\');\n" +
"            });\n" +
"        </script>\n");
#nullable restore
#line 718 "C:\dev\Quavarix\Quavarix.Flex\Flex\Views\Home\Index.cshtml"
                }
                

#line default
#line hidden
#nullable disable
            }
            );
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591

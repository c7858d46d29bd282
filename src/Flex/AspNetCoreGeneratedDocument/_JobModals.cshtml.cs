/*
 * Renders the job details page's modal dialogs as one continuous stream of literal HTML, inline
 * scripts and tag-helper elements, written in a fixed order by ExecuteAsync. Each form or option
 * goes through a small set of helpers. A Begin call opens a tag-helper scope and creates its
 * helpers. Add calls then set helper properties and record attributes. EndTagHelperAsync runs the
 * helpers, writes the element and closes the scope, so for every element these calls must stay in
 * exactly that order. Element bodies come from callbacks on a JobModalsScope object shared by the
 * whole page, or on per-option and per-customer scope objects that link back to it. Inline scripts
 * receive server values such as the job id, action URLs and a job-discount flag written straight
 * into their text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Flex.ViewModels.Jobs.Details;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Razor.TagHelpers;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.TagHelpers;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace AspNetCoreGeneratedDocument
{
	/// <summary>
	/// Modal dialogs rendered on the job details page (scheduling, charges, discounts,
	/// options, status, email, customer edit, merge, line removal and store credit).
	/// </summary>
	internal sealed partial class Views_Jobs_Details__JobModals : RazorPage<JobDetailsViewModel>
	{
		/// <summary>
		/// Writes every dialog from top to bottom. The literal text between tag-helper calls closes
		/// the previous dialog's markup and opens the next one. Moving or removing a dialog
		/// therefore means moving its literal fragments together with its Begin, Add and End calls,
		/// or the surrounding div nesting breaks. Two dialogs, edit customer and store credit,
		/// depend on permission flags in Model.CustomerInfo. When those flags are false, the
		/// dialogs and their scripts are left out of the page entirely.
		/// </summary>
		public override async Task ExecuteAsync()
		{
			// A single scope object owns the content callbacks for all top-level forms and
			// options, and setting Page lets its methods write through this page. It has to be set
			// up before the first BeginFormTag, because the callbacks handed over there run later,
			// inside EndTagHelperAsync.
			var scope = new JobModalsScope();
			scope.Page = this;

			// Schedule Job
			WriteLiteral("\n<!-- Schedule Job Modal -->\n<div class=\"modal fade\" id=\"scheduleModal\" tabindex=\"-1\" aria-labelledby=\"scheduleModalLabel\" aria-hidden=\"true\">\n    <div class=\"modal-dialog\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header\">\n                <h5 class=\"modal-title\" id=\"scheduleModalLabel\">Schedule Job</h5>\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\n            </div>\n            ");
			// BeginFormTag replaces __tagHelperExecutionContext and the form helper field, and
			// each Add call that follows writes into whatever those fields hold at that moment.
			// Every Add must therefore come after its Begin and before the matching
			// EndTagHelperAsync, or it would change a different form.
			BeginFormTag("877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d9758721514704", scope.RenderScheduleFormAsync);
			AddFormAction(__tagHelperAttribute_0);
			// The schedule form carries the job id as a route value but names no controller.
			// ASP.NET Core's FormTagHelper then resolves the action against the controller of the
			// current request.
			AddFormRouteId();
			// The same method attribute object is reused by every form on this page, so its one
			// value sets the HTTP method of all of them.
			AddFormMethod(__tagHelperAttribute_1);
			// Runs the form helpers and fills the form body from RenderScheduleFormAsync if no
			// helper already set the content. It then writes the finished form and returns to the
			// outer context, so the literal that follows lands after the closing form tag.
			await EndTagHelperAsync();

			// Single-charge discount
			WriteLiteral("\n        </div>\n    </div>\n</div>\n\n\n<!-- Single-Charge Discount Modal (materials / labor / custom charges) -->\n<div class=\"modal fade\" id=\"lineDiscountModal\" tabindex=\"-1\" aria-labelledby=\"lineDiscountModalLabel\" aria-hidden=\"true\">\n    <div class=\"modal-dialog modal-sm\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header\">\n                <h5 class=\"modal-title\" id=\"lineDiscountModalLabel\"><i class=\"fas fa-percent\"></i> Single-Charge Discount</h5>\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\n            </div>\n            <div class=\"modal-body\">\n                <label for=\"lineDiscountValue\" class=\"form-label\">Discount</label>\n                <div class=\"input-group\">\n                    <select class=\"form-select\" id=\"lineDiscountType\" style=\"max-width: 70px;\">\n                        ");
			// Two fixed entries for the discount type select. The emitted script reads and assigns
			// this select's value as 'percent' or 'amount', so the values of these two options
			// have to match those strings for the preselection in openLineDiscountModal and the
			// percent test in saveLineDiscount to work.
			BeginOptionTag("877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d9758721523699", scope.RenderLineDiscountTypeFirstOptionAsync);
			AddOptionValue(__tagHelperAttribute_2);
			await EndTagHelperAsync();
			WriteLiteral("\n                        ");
			BeginOptionTag("877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d9758721524900", scope.RenderLineDiscountTypeSecondOptionAsync);
			AddOptionValue(__tagHelperAttribute_3);
			await EndTagHelperAsync();
			// This literal ends partway through a JavaScript statement, just after the equals
			// sign. The boolean written next completes it, and the following literal begins with
			// the semicolon, so nothing else may be written between them.
			WriteLiteral("\n                    </select>\n                    <input type=\"number\" class=\"form-control\" id=\"lineDiscountValue\" min=\"0\" step=\"0.01\" value=\"0\" />\n                </div>\n                <div class=\"form-text\">\n                    A flat amount or a percentage off this charge. The discounted total\n                    shows on the line. (Bulk/tier pricing applies before any discount.)\n                </div>\n            </div>\n            <div class=\"modal-footer\">\n                <button type=\"button\" class=\"btn btn-outline-danger me-auto\" onclick=\"saveLineDiscount(true)\">Clear Discount</button>\n                <button type=\"button\" class=\"btn btn-primary\" onclick=\"saveLineDiscount(false)\">Save</button>\n            </div>\n        </div>\n    </div>\n</div>\n\n<script>\n    let _lineDiscountType = null;\n    let _lineDiscountId = null;\n    // Mirrors the server guard in UpdateLineDiscount (configured fields, not applied amount)\n    const _hasActiveJobDiscount = ");
			var summary = Model.FinancialSummary;
			// A job discount counts as active when either configured field is above zero. Example:
			// percent 0 and configured amount 25 gives true, so the browser asks before a
			// single-charge discount is saved. Percent 0 and amount 0 gives false, so no prompt is
			// shown and the request goes out with confirmClearJobDiscount false.
			bool hasActiveJobDiscount = summary.JobDiscountPercent > 0 || summary.JobDiscountAmountConfigured > 0;
			// Json.Serialize turns the bool into the JavaScript literal true or false. The script
			// gets a real boolean rather than the C# text True or False, which would not parse
			// there.
			Write(Json.Serialize(hasActiveJobDiscount));
			// In the emitted saveLineDiscount, the type select decides which field carries the
			// entered value. Choosing amount and typing 15 sends discountPercent 0 and
			// discountAmount 15. Clear sends both as 0 and never sets the confirm flag. A percent
			// of 120, or a negative amount, is stopped by an alert before any request is made.
			WriteLiteral(";\n\n    function openLineDiscountModal(lineType, lineId, currentPercent, currentAmount) {\n        _lineDiscountType = lineType;\n        _lineDiscountId = lineId;\n        // A line carries EITHER a percent or a flat discount, never both\n        if (currentAmount > 0) {\n            document.getElementById('lineDiscountType').value = 'amount';\n            document.getElementById('lineDiscountValue').value = currentAmount;\n        } else {\n            document.getElementById('lineDiscountType').value = 'percent';\n            document.getElementById('lineDiscountValue').value = currentPercent || 0;\n        }\n        new bootstrap.Modal(document.getElementById('lineDiscountModal')).show();\n    }\n\n    function saveLineDiscount(clear) {\n        const isPercent = document.getElementById('lineDiscountType').value === 'percent';\n        const value = clear ? 0 : (parseFloat(document.getElementById('lineDiscountValue').value) || 0);\n        const percent = isPercent ? value : 0;\n        const amount = isPercent ? 0 : value;\n\n        if (percent < 0 || percent > 100) { alert('Percent must be between 0 and 100.'); return; }\n        if (amount < 0) { alert('Amount cannot be negative.'); return; }\n\n        const willClearJobDiscount = !clear && value > 0 && _hasActiveJobDiscount;\n        if (willClearJobDiscount &&\n            !confirm('This job has a JOB-LEVEL discount. Applying a single-charge discount will REMOVE the job-level discount. ' +\n                     '(Bulk/tier pricing is unaffected.) Continue?')) {\n            return;\n        }\n\n        const data = new URLSearchParams({\n            jobId: '");
			// The job id ends up inside a single-quoted JavaScript string. Write HTML-encodes it
			// first, just like every other value written with Write in this method.
			Write(Model.Header.JobId);
			WriteLiteral("',\n            lineType: _lineDiscountType,\n            lineId: _lineDiscountId,\n            discountPercent: percent,\n            discountAmount: amount,\n            confirmClearJobDiscount: willClearJobDiscount\n        });\n\n        fetch('");
			// Url.Action builds the path of the Jobs controller's UpdateLineDiscount action from
			// the app's routes. The identical path is written again below for the second request
			// in the confirmation round.
			Write(Url.Action("UpdateLineDiscount", "Jobs"));
			// When the server answers with requiresConfirmation, the emitted script asks once
			// more. It then resends the same URLSearchParams with confirmClearJobDiscount set to
			// 'true'. Any other failure, or a failed second request, ends in an alert, and the
			// page is not reloaded.
			WriteLiteral("', {\n            method: 'POST',\n            headers: {\n                'Content-Type': 'application/x-www-form-urlencoded',\n                'RequestVerificationToken': document.querySelector('input[name=\"__RequestVerificationToken\"]')?.value || ''\n            },\n            body: data\n        })\n        .then(r => r.json())\n        .then(result => {\n            if (result.success) {\n                // Row totals, section footers, and the financial summary all change — reload\n                location.reload();\n            } else if (result.requiresConfirmation) {\n                // Page loaded before the job discount existed — server 409 backstop\n                if (confirm('This job has a JOB-LEVEL discount. Applying a single-charge discount will REMOVE the job-level discount. ' +\n                            '(Bulk/tier pricing is unaffected.) Continue?')) {\n                    data.set('confirmClearJobDiscount', 'true');\n                    fetch('");
			Write(Url.Action("UpdateLineDiscount", "Jobs"));
			WriteLiteral("', {\n                        method: 'POST',\n                        headers: {\n                            'Content-Type': 'application/x-www-form-urlencoded',\n                            'RequestVerificationToken': document.querySelector('input[name=\"__RequestVerificationToken\"]')?.value || ''\n                        },\n                        body: data\n                    })\n                    .then(r => r.json())\n                    .then(res2 => { if (res2.success) location.reload(); else alert('Error: ' + (res2.message || 'Failed to save discount')); })\n                    .catch(() => alert('Failed to save discount'));\n                }\n            } else {\n                alert('Error: ' + (result.message || 'Failed to save discount'));\n            }\n        })\n        .catch(() => alert('Failed to save discount'));\n    }\n</script>\n\n<!-- Add Update Modal -->\n<div class=\"modal fade\" id=\"addJobUpdateModal\" tabindex=\"-1\" aria-labelledby=\"addJobUpdateModalLabel\" aria-hidden=\"true\">\n    <div class=\"modal-dialog\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header\">\n                <h5 class=\"modal-title\" id=\"addJobUpdateModalLabel\">Add Job Update</h5>\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\n            </div>\n            ");

			// Add job update
			BeginFormTag("877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d9758721532403", scope.RenderAddJobUpdateFormAsync);
			// AddHtmlAttribute copies an ordinary HTML attribute onto the form element as it is.
			// Unlike the Add helpers below, it sets no property on the form helper.
			__tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_5);
			AddFormAction(__tagHelperAttribute_6);
			// This form names a controller and sets no route id, so its action URL has no id
			// segment. It shares its controller attribute object with every other form on this
			// page that calls AddFormController.
			AddFormController(__tagHelperAttribute_7);
			AddFormMethod(__tagHelperAttribute_1);
			await EndTagHelperAsync();

			// Reschedule
			WriteLiteral("\n        </div>\n    </div>\n</div>\n\n<!-- Reschedule Job Modal -->\n<div class=\"modal fade\" id=\"rescheduleModal\" tabindex=\"-1\" aria-labelledby=\"rescheduleModalLabel\" aria-hidden=\"true\">\n    <div class=\"modal-dialog\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header\">\n                <h5 class=\"modal-title\" id=\"rescheduleModalLabel\">Reschedule Job</h5>\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\n            </div>\n            ");
			// The reschedule form follows the same sequence as the schedule form: action, job id
			// route value, then the shared method. It has no controller, so it resolves against
			// the current request's controller.
			BeginFormTag("877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d9758721541203", scope.RenderRescheduleFormAsync);
			AddFormAction(__tagHelperAttribute_8);
			AddFormRouteId();
			AddFormMethod(__tagHelperAttribute_1);
			await EndTagHelperAsync();

			// Assign people
			WriteLiteral("\n        </div>\n    </div>\n</div>\n\n<!-- Assign People Modal (scheduling) -->\n<div class=\"modal fade\" id=\"assignModal\" tabindex=\"-1\" aria-labelledby=\"assignModalLabel\" aria-hidden=\"true\">\n    <div class=\"modal-dialog\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header\">\n                <h5 class=\"modal-title\" id=\"assignModalLabel\"><i class=\"fas fa-user-plus me-1\"></i> Assign People</h5>\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\n            </div>\n            ");
			// The assign form follows that same sequence. The script further down looks for an
			// element with class fap inside both scheduleModal and assignModal, so whatever these
			// two forms render is what the picker mounts into.
			BeginFormTag("877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d9758721551100", scope.RenderAssignFormAsync);
			AddFormAction(__tagHelperAttribute_9);
			AddFormRouteId();
			AddFormMethod(__tagHelperAttribute_1);
			await EndTagHelperAsync();
			// Closes the assign dialog before the picker's script and stylesheet, which sit
			// outside every modal.
			WriteLiteral("\n        </div>\n    </div>\n</div>\n");

			// Assignment picker script and stylesheet
			__tagHelperExecutionContext = __tagHelperScopeManager.Begin("script", TagMode.StartTagAndEndTag, "877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d9758721554770", () => Task.CompletedTask);
			// UrlResolutionTagHelper turns an app-relative path, such as one starting with ~/,
			// into a path under the app's base.
			__Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper = CreateTagHelper<UrlResolutionTagHelper>();
			__tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper);
			__Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper = CreateTagHelper<ScriptTagHelper>();
			__tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper);
			// The helper's Src property and the recorded attribute both come from the same
			// attribute object, so what the helper resolves and what the element lists stay the
			// same.
			__Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.Src = (string)__tagHelperAttribute_10.Value;
			__tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_10);
			// With AppendVersion set, ScriptTagHelper adds a query string built from the file's
			// contents. Browsers then fetch a new copy whenever the file changes instead of
			// reusing a cached one.
			__Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion = true;
			__tagHelperExecutionContext.AddTagHelperAttribute("asp-append-version", __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion, HtmlAttributeValueStyle.DoubleQuotes);
			await EndTagHelperAsync();
			// In the emitted script, each of the two modals keeps its own loaded flag. The picker
			// is mounted on the first show. If mount rejects, the flag goes back to false so the
			// next show tries again. A modal with no fap element, or a page where
			// FlexAssignmentPicker is undefined, returns early without setting the flag, so it is
			// retried on every later show.
			WriteLiteral("\n<script>\n    // Load the people picker lazily the first time each modal opens (the modal partial is\n    // rendered on every job page; the picker itself is a small JSON fetch).\n    (function () {\n        var url = '");
			// The picker URL is written once and shared by both modals. The job id is not part of
			// this URL; it comes from each element's data-picker-job attribute.
			Write(Url.Action("GetAssignmentPicker", "Jobs"));
			WriteLiteral("';\n        ['scheduleModal', 'assignModal'].forEach(function (modalId) {\n            var modal = document.getElementById(modalId);\n            if (!modal) return;\n            var loaded = false;\n            modal.addEventListener('show.bs.modal', function () {\n                if (loaded) return;\n                var el = modal.querySelector('.fap');\n                if (!el || typeof FlexAssignmentPicker === 'undefined') return;\n                loaded = true;\n                FlexAssignmentPicker.mount(el, { url: url, jobId: el.getAttribute('data-picker-job'), name: 'assignees' }).catch(function () { loaded = false; });\n            });\n        });\n    })();\n</script>\n");
			// A self-closing link element for the stylesheet. It gets the same URL resolution and
			// the same content-based version query string as the script above.
			__tagHelperExecutionContext = __tagHelperScopeManager.Begin("link", TagMode.SelfClosing, "877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d9758721557842", () => Task.CompletedTask);
			__Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper = CreateTagHelper<UrlResolutionTagHelper>();
			__tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper);
			__Microsoft_AspNetCore_Mvc_TagHelpers_LinkTagHelper = CreateTagHelper<LinkTagHelper>();
			__tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_LinkTagHelper);
			// This attribute is passed through as plain HTML. Only the href below is bound to a
			// LinkTagHelper property.
			__tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_11);
			__Microsoft_AspNetCore_Mvc_TagHelpers_LinkTagHelper.Href = (string)__tagHelperAttribute_12.Value;
			__tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_12);
			__Microsoft_AspNetCore_Mvc_TagHelpers_LinkTagHelper.AppendVersion = true;
			__tagHelperExecutionContext.AddTagHelperAttribute("asp-append-version", __Microsoft_AspNetCore_Mvc_TagHelpers_LinkTagHelper.AppendVersion, HtmlAttributeValueStyle.DoubleQuotes);
			await EndTagHelperAsync();

			// Complete job
			WriteLiteral("\n\n<!-- Complete Job Modal -->\n<div class=\"modal fade\" id=\"completeJobModal\" tabindex=\"-1\" aria-labelledby=\"completeJobModalLabel\" aria-hidden=\"true\">\n    <div class=\"modal-dialog modal-lg\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header\">\n                <h5 class=\"modal-title\" id=\"completeJobModalLabel\">Complete Job</h5>\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\n            </div>\n            ");
			// The complete-job form adds one plain HTML attribute, then the action, the job id
			// route value and the shared method. It carries no controller.
			BeginFormTag("877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d9758721560351", scope.RenderCompleteJobFormAsync);
			__tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_13);
			AddFormAction(__tagHelperAttribute_14);
			AddFormRouteId();
			AddFormMethod(__tagHelperAttribute_1);
			await EndTagHelperAsync();

			// Add labor charge
			WriteLiteral("\n        </div>\n    </div>\n</div>\n\n<!-- Add Labor Item Modal -->\n<div class=\"modal fade\" id=\"addLaborModal\" tabindex=\"-1\" aria-labelledby=\"addLaborModalLabel\" aria-hidden=\"true\">\n    <div class=\"modal-dialog\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header\">\n                <h5 class=\"modal-title\" id=\"addLaborModalLabel\">Add Labor Charge</h5>\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\n            </div>\n            ");
			// The labor, material and custom-charge forms below all follow one pattern. Each adds
			// a plain attribute, its own action, the shared controller attribute and the shared
			// method, and none sets a route id.
			BeginFormTag("877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d9758721565442", scope.RenderAddLaborFormAsync);
			__tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_15);
			AddFormAction(__tagHelperAttribute_16);
			AddFormController(__tagHelperAttribute_7);
			AddFormMethod(__tagHelperAttribute_1);
			await EndTagHelperAsync();

			// Add kit
			WriteLiteral("\n        </div>\n    </div>\n</div>\n\n<!-- Add Kit Modal -->\n<div class=\"modal fade\" id=\"addKitModal\" tabindex=\"-1\" aria-labelledby=\"addKitModalLabel\" aria-hidden=\"true\">\n    <div class=\"modal-dialog modal-lg\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header\">\n                <h5 class=\"modal-title\" id=\"addKitModalLabel\">Add Kit Items</h5>\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\n            </div>\n            <div class=\"modal-body\">\n                <div class=\"mb-3\">\n                    <label for=\"kitSelect\" class=\"form-label\">Select Kit</label>\n                    <select class=\"form-select\" id=\"kitSelect\">\n                        ");
			// Only a placeholder option is rendered into the kit select. Any kits have to be
			// inserted into #kitSelect on the client, and the Add Kit Items button starts out
			// disabled.
			BeginOptionTag("877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d9758721573791", scope.RenderKitPlaceholderOptionAsync);
			AddOptionValue(__tagHelperAttribute_4);
			await EndTagHelperAsync();
			WriteLiteral("\n                    </select>\n                </div>\n                <div id=\"kitItemsPreview\" style=\"display: none;\">\n                    <h6>Kit Items:</h6>\n                    <div id=\"kitItemsList\" class=\"list-group mb-3\"></div>\n                    <div class=\"alert alert-info mt-3\">\n                        <i class=\"fas fa-info-circle\"></i> Each item will be added with its default pricing from the template. You can adjust individual prices after adding.\n                    </div>\n                </div>\n            </div>\n            <div class=\"modal-footer\">\n                <button type=\"button\" class=\"btn btn-secondary\" data-bs-dismiss=\"modal\">Cancel</button>\n                <button type=\"button\" class=\"btn btn-info\" id=\"addKitItemsBtn\" onclick=\"addKitItemsToJob()\" disabled>\n                    <i class=\"fas fa-plus\"></i> Add Kit Items\n                </button>\n            </div>\n        </div>\n    </div>\n</div>\n\n<!-- Edit Material Item Modal -->\n<div class=\"modal fade\" id=\"editMaterialModal\" tabindex=\"-1\" aria-labelledby=\"editMaterialModalLabel\" aria-hidden=\"true\">\n    <div class=\"modal-dialog modal-lg\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header\">\n                <h5 class=\"modal-title\" id=\"editMaterialModalLabel\">Edit Item</h5>\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\n            </div>\n            ");

			// Edit material
			BeginFormTag("877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d9758721576503", scope.RenderEditMaterialFormAsync);
			__tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_17);
			AddFormAction(__tagHelperAttribute_18);
			AddFormController(__tagHelperAttribute_7);
			AddFormMethod(__tagHelperAttribute_1);
			await EndTagHelperAsync();

			// Add custom charge
			WriteLiteral("\n        </div>\n    </div>\n</div>\n\n<!-- Add Custom Charge Modal -->\n<div class=\"modal fade\" id=\"addCustomChargeModal\" tabindex=\"-1\" aria-labelledby=\"addCustomChargeModalLabel\" aria-hidden=\"true\">\n    <div class=\"modal-dialog\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header\">\n                <h5 class=\"modal-title\" id=\"addCustomChargeModalLabel\">Add Custom Charge</h5>\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\n            </div>\n            ");
			// The add-custom-charge form follows the same pattern.
			BeginFormTag("877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d9758721582808", scope.RenderAddCustomChargeFormAsync);
			__tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_19);
			AddFormAction(__tagHelperAttribute_20);
			AddFormController(__tagHelperAttribute_7);
			AddFormMethod(__tagHelperAttribute_1);
			await EndTagHelperAsync();

			// Edit custom charge
			WriteLiteral("\n        </div>\n    </div>\n</div>\n\n<!-- Edit Custom Charge Modal -->\n<div class=\"modal fade\" id=\"editCustomChargeModal\" tabindex=\"-1\" aria-labelledby=\"editCustomChargeModalLabel\" aria-hidden=\"true\">\n    <div class=\"modal-dialog\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header\">\n                <h5 class=\"modal-title\" id=\"editCustomChargeModalLabel\">Edit Custom Charge</h5>\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\n            </div>\n            ");
			// The edit-custom-charge form follows the same pattern.
			BeginFormTag("877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d9758721587798", scope.RenderEditCustomChargeFormAsync);
			__tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_21);
			AddFormAction(__tagHelperAttribute_22);
			AddFormController(__tagHelperAttribute_7);
			AddFormMethod(__tagHelperAttribute_1);
			await EndTagHelperAsync();

			// Edit labor
			WriteLiteral("\n        </div>\n    </div>\n</div>\n\n<!-- Edit Labor Item Modal -->\n<div class=\"modal fade\" id=\"editLaborModal\" tabindex=\"-1\" aria-labelledby=\"editLaborModalLabel\" aria-hidden=\"true\">\n    <div class=\"modal-dialog\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header\">\n                <h5 class=\"modal-title\" id=\"editLaborModalLabel\">Edit Labor Item</h5>\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\n            </div>\n            ");
			// The edit-labor form follows the same pattern.
			BeginFormTag("877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d9758721592133", scope.RenderEditLaborFormAsync);
			__tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_23);
			AddFormAction(__tagHelperAttribute_24);
			AddFormController(__tagHelperAttribute_7);
			AddFormMethod(__tagHelperAttribute_1);
			await EndTagHelperAsync();

			// Move charges between options
			WriteLiteral("\n        </div>\n    </div>\n</div>\n\n<!-- Move Charges Modal -->\n<div class=\"modal fade\" id=\"moveChargesModal\" tabindex=\"-1\" aria-labelledby=\"moveChargesModalLabel\" aria-hidden=\"true\">\n    <div class=\"modal-dialog modal-lg\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header\">\n                <h5 class=\"modal-title\" id=\"moveChargesModalLabel\"><i class=\"fas fa-exchange-alt\"></i> Move Charges Between Options</h5>\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\n            </div>\n            <div class=\"modal-body\">\n                <input type=\"hidden\" id=\"moveChargesJobId\"");
			// Writes a value attribute holding the job id on the hidden moveChargesJobId input.
			// BeginWriteAttribute, WriteAttributeValue and EndWriteAttribute must run in that
			// order to produce value="…" around the encoded id.
			BeginWriteAttribute("value", " value=\"", 39834, "\"", 39861, 1);
			WriteAttributeValue("", 39842, Model.Header.JobId, 39842, 19, false);
			EndWriteAttribute();
			WriteLiteral(" />\n\n                <div class=\"row mb-3\">\n                    <div class=\"col-md-6\">\n                        <label for=\"moveFromSourceSelect\" class=\"form-label fw-bold\">Move From:</label>\n                        <select class=\"form-select\" id=\"moveFromSourceSelect\" onchange=\"onMoveSourceChangedDetails()\">\n                            ");
			// Two fixed entries come before the per-option ones: a placeholder, and an entry whose
			// value comes from __tagHelperAttribute_25. The Move To select repeats this same pair.
			BeginOptionTag("877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d97587215100654", scope.RenderMoveFromPlaceholderOptionAsync);
			AddOptionValue(__tagHelperAttribute_4);
			await EndTagHelperAsync();
			WriteLiteral("\n                            ");
			BeginOptionTag("877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d97587215101878", scope.RenderMoveFromFixedOptionAsync);
			AddOptionValue(__tagHelperAttribute_25);
			await EndTagHelperAsync();
			WriteLiteral("\n");
			// If EstimateOptions is null, or its Options list is null, the select holds only the
			// two fixed entries. An empty list has the same result.
			if (Model.EstimateOptions?.Options != null)
			{
				foreach (var option in Model.EstimateOptions.Options)
				{
					// Each option gets its own scope object carrying that option and the outer
					// scope. The content callback for this entry therefore reads this option and
					// not one shared between loop turns.
					var moveFrom = new MoveFromOptionScope();
					moveFrom.Outer = scope;
					moveFrom.opt = option;
					WriteLiteral("                                    ");
					BeginOptionTag("877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d97587215103642", moveFrom.RenderOptionAsync);
					// The entry's value becomes option- followed by the id. For an option with Id
					// 7, the value is "option-7", which lets a script tell estimate options apart
					// from the fixed entry.
					AddOptionIdValue(moveFrom.opt.Id);
					await EndTagHelperAsync();
					WriteLiteral("\n");
				}
			}
			WriteLiteral("                        </select>\n                    </div>\n                    <div class=\"col-md-6\">\n                        <label for=\"moveToOptionSelectDetails\" class=\"form-label fw-bold\">Move To:</label>\n                        <select class=\"form-select\" id=\"moveToOptionSelectDetails\" disabled>\n                            ");
			// The Move To select is built the same way as Move From but is written disabled, so it
			// cannot be changed until something on the client enables it.
			BeginOptionTag("877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d97587215106195", scope.RenderMoveToPlaceholderOptionAsync);
			AddOptionValue(__tagHelperAttribute_4);
			await EndTagHelperAsync();
			WriteLiteral("\n                            ");
			BeginOptionTag("877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d97587215107424", scope.RenderMoveToFixedOptionAsync);
			AddOptionValue(__tagHelperAttribute_25);
			await EndTagHelperAsync();
			WriteLiteral("\n");
			// Follows the same null rule as Move From, so both selects always list the same
			// options in the same order.
			if (Model.EstimateOptions?.Options != null)
			{
				foreach (var option in Model.EstimateOptions.Options)
				{
					// Move To entries use a separate scope type with the same Outer and opt
					// fields. Their content callback is RenderOptionAsync on that type.
					var moveTo = new MoveToOptionScope();
					moveTo.Outer = scope;
					moveTo.opt = option;
					WriteLiteral("                                    ");
					BeginOptionTag("877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d97587215109180", moveTo.RenderOptionAsync);
					// Uses the same option-{Id} value scheme as Move From, so an option has the
					// same value in both selects.
					AddOptionIdValue(moveTo.opt.Id);
					await EndTagHelperAsync();
					WriteLiteral("\n");
				}
			}
			WriteLiteral("                        </select>\n                    </div>\n                </div>\n\n                <div id=\"moveChargesContentDetails\" style=\"display: none;\">\n                    <!-- Materials Section -->\n                    <div class=\"mb-3\" id=\"moveMaterialsSectionDetails\">\n                        <h6 class=\"text-info\"><i class=\"fas fa-box\"></i> Materials</h6>\n                        <div id=\"moveMaterialsListDetails\" class=\"list-group list-group-flush\" style=\"max-height: 150px; overflow-y: auto;\">\n                            <div class=\"text-muted small p-2\">Select a source to see items...</div>\n                        </div>\n                    </div>\n\n                    <!-- Labor Section -->\n                    <div class=\"mb-3\" id=\"moveLaborSectionDetails\">\n                        <h6 class=\"text-success\"><i class=\"fas fa-clock\"></i> Labor</h6>\n                        <div id=\"moveLaborListDetails\" class=\"list-group list-group-flush\" style=\"max-height: 150px; overflow-y: auto;\">\n                            <div class=\"text-muted small p-2\">Select a source to see items...</div>\n                        </div>\n                    </div>\n\n                    <!-- Custom Charges Section -->\n                    <div class=\"mb-3\" id=\"moveChargesSectionDetails\">\n                        <h6 class=\"text-warning\"><i class=\"fas fa-dollar-sign\"></i> Custom Charges</h6>\n                        <div id=\"moveChargesListDetails\" class=\"list-group list-group-flush\" style=\"max-height: 150px; overflow-y: auto;\">\n                            <div class=\"text-muted small p-2\">Select a source to see items...</div>\n                        </div>\n                    </div>\n                </div>\n\n                <div id=\"noChargesToMoveDetails\" class=\"alert alert-info\" style=\"display: none;\">\n                    <i class=\"fas fa-check-circle\"></i> No charges found in the selected source.\n                </div>\n\n                <div id=\"selectSourcePromptDetails\" class=\"alert alert-secondary\">\n                    <i class=\"fas fa-hand-point-up\"></i> Please select a source to view charges that can be moved.\n                </div>\n            </div>\n            <div class=\"modal-footer\">\n                <button type=\"button\" class=\"btn btn-secondary\" data-bs-dismiss=\"modal\">Cancel</button>\n                <button type=\"button\" class=\"btn btn-primary\" id=\"moveSelectedChargesBtnDetails\" onclick=\"moveSelectedChargesDetails()\" disabled>\n                    <i class=\"fas fa-check\"></i> Move Selected Charges\n                </button>\n            </div>\n        </div>\n    </div>\n</div>\n\n<!-- Create New Option Modal -->\n<div class=\"modal fade\" id=\"newOptionModal\" tabindex=\"-1\" aria-labelledby=\"newOptionModalLabel\" aria-hidden=\"true\">\n    <div class=\"modal-dialog\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header bg-success text-white\">\n                <h5 class=\"modal-title\" id=\"newOptionModalLabel\"><i class=\"fas fa-plus-circle\"></i> Create New Estimate Option</h5>\n                <button type=\"button\" class=\"btn-close btn-close-white\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\n            </div>\n            <div class=\"modal-body\">\n                <input type=\"hidden\" id=\"newOptionJobId\"");

			// New estimate option
			BeginWriteAttribute("value", " value=\"", 44768, "\"", 44795, 1);
			// Gives the hidden newOptionJobId input the job id, written and encoded the same way
			// as on the Move Charges input.
			WriteAttributeValue("", 44776, Model.Header.JobId, 44776, 19, false);
			EndWriteAttribute();
			WriteLiteral(" />\n                <div class=\"mb-3\">\n                    <label for=\"newOptionName\" class=\"form-label\">Option Name <span class=\"text-danger\">*</span></label>\n                    <input type=\"text\" class=\"form-control\" id=\"newOptionName\" required placeholder=\"e.g., Basic Package, Premium Package\">\n                </div>\n                <div class=\"mb-3\">\n                    <label for=\"newOptionDescription\" class=\"form-label\">Description</label>\n                    <textarea class=\"form-control\" id=\"newOptionDescription\" rows=\"2\" placeholder=\"Brief description of this option\"></textarea>\n                </div>\n                <div class=\"form-check\">\n                    <input class=\"form-check-input\" type=\"checkbox\" id=\"newOptionIsRecommended\">\n                    <label class=\"form-check-label\" for=\"newOptionIsRecommended\">\n                        <i class=\"fas fa-star text-warning\"></i> Mark as Recommended\n                    </label>\n                </div>\n            </div>\n            <div class=\"modal-footer\">\n                <button type=\"button\" class=\"btn btn-secondary\" data-bs-dismiss=\"modal\">Cancel</button>\n                <button type=\"button\" class=\"btn btn-success\" id=\"saveNewOptionBtn\" onclick=\"saveNewOption()\">\n                    <i class=\"fas fa-save\"></i> Create Option\n                </button>\n            </div>\n        </div>\n    </div>\n</div>\n\n<!-- Change Status Modal -->\n<div class=\"modal fade\" id=\"changeStatusModal\" tabindex=\"-1\" aria-labelledby=\"changeStatusModalLabel\" aria-hidden=\"true\">\n    <div class=\"modal-dialog\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header\">\n                <h5 class=\"modal-title\" id=\"changeStatusModalLabel\">Change Job Status</h5>\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\n            </div>\n            ");

			// Change status
			BeginFormTag("877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d97587215117261", scope.RenderChangeStatusFormAsync);
			// Here the controller is set before the action. Both are properties on the same
			// helper, so swapping these two calls only changes the order in which the attributes
			// are recorded.
			AddFormController(__tagHelperAttribute_7);
			AddFormAction(__tagHelperAttribute_26);
			AddFormRouteId();
			AddFormMethod(__tagHelperAttribute_1);
			await EndTagHelperAsync();

			// Email estimate / invoice
			WriteLiteral("\n        </div>\n    </div>\n</div>\n\n<!-- Email Estimate Modal -->\n");
			// Counter-sales mode labels the document "Invoice"; every other job uses "Estimate".
			// The value is stored on the shared scope, which the email form's content callback
			// belongs to, and is also written into the heading and the confirmation text below.
			scope.emailDocName = Model.Header.CounterSalesMode ? "Invoice" : "Estimate";
			WriteLiteral("<div class=\"modal fade\" id=\"emailEstimateModal\" tabindex=\"-1\" aria-labelledby=\"emailEstimateModalLabel\" aria-hidden=\"true\">\n    <div class=\"modal-dialog\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header bg-primary text-white\">\n                <h5 class=\"modal-title\" id=\"emailEstimateModalLabel\"><i class=\"fas fa-envelope\"></i> Email ");
			Write(scope.emailDocName);
			WriteLiteral("</h5>\n                <button type=\"button\" class=\"btn-close btn-close-white\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\n            </div>\n            ");
			// The email form adds a plain attribute, the shared controller, its action, the job id
			// route value and the shared method, in that order.
			BeginFormTag("877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d97587215138339", scope.RenderEmailEstimateFormAsync);
			__tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_27);
			AddFormController(__tagHelperAttribute_7);
			AddFormAction(__tagHelperAttribute_28);
			AddFormRouteId();
			AddFormMethod(__tagHelperAttribute_1);
			await EndTagHelperAsync();
			WriteLiteral("\n        </div>\n    </div>\n</div>\n\n<!-- Confirm Different Email for Estimate Modal -->\n<div class=\"modal fade\" id=\"confirmEstimateEmailModal\" tabindex=\"-1\" aria-hidden=\"true\" data-bs-backdrop=\"static\" data-bs-keyboard=\"false\">\n    <div class=\"modal-dialog\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header bg-warning\">\n                <h5 class=\"modal-title\"><i class=\"fas fa-exclamation-triangle\"></i> Different Email Address</h5>\n            </div>\n            <div class=\"modal-body\">\n                <p>You are sending this ");
			// Lowercases with invariant rules, so "Invoice" becomes "invoice" whatever the request
			// culture is.
			Write(scope.emailDocName.ToLowerInvariant());
			WriteLiteral(" to a different email address than the one on file for this customer.</p>\n                <div class=\"form-check\">\n                    <input class=\"form-check-input\" type=\"checkbox\" id=\"updateEstimateCustomerEmail\">\n                    <label class=\"form-check-label\" for=\"updateEstimateCustomerEmail\">\n                        Update this customer's email address to the new one\n                    </label>\n                </div>\n            </div>\n            <div class=\"modal-footer\">\n                <button type=\"button\" class=\"btn btn-secondary\" id=\"cancelEstimateEmailBtn\">Cancel</button>\n                <button type=\"button\" class=\"btn btn-warning\" id=\"confirmEstimateEmailBtn\">\n                    <i class=\"fas fa-paper-plane\"></i> Send Anyway\n                </button>\n            </div>\n        </div>\n    </div>\n</div>\n\n");

			// Edit customer (only for users who can manage customers)
			if (Model.CustomerInfo.CanManageCustomers)
			{
				// The edit-customer dialog gets its own scope. It links back to the shared scope
				// and carries the customer data, the state list and a culture for its form body's
				// callback.
				var editCustomer = new EditCustomerScope();
				editCustomer.Outer = scope;
				editCustomer.cust = Model.CustomerInfo;
				// If ViewBag.CustomerStates is missing or is not a List<SelectListItem>, an empty
				// list is used instead. The callback always receives a non-null list.
				editCustomer.customerStates = ViewBag.CustomerStates as List<SelectListItem> ?? new List<SelectListItem>();
				// The invariant culture is handed to the edit-customer scope, so anything that
				// scope formats with it does not depend on the request culture.
				editCustomer.inv = CultureInfo.InvariantCulture;
				WriteLiteral("    <div class=\"modal fade\" id=\"editCustomerModal\" tabindex=\"-1\" aria-labelledby=\"editCustomerModalLabel\" aria-hidden=\"true\">\n        <div class=\"modal-dialog modal-lg\">\n            <div class=\"modal-content\">\n                ");
				// This form sets no action or controller. The submit handler written below cancels
				// the normal submit and sends the form's fields to UpdateJobCustomer, so the
				// form's own target is not used for saving.
				BeginFormTag("877820774fef972a6bb9e41ecb5b65685c2b3c0cdb4e7097b8c7543d97587215146338", editCustomer.RenderEditCustomerFormAsync);
				__tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_29);
				// Opened as a post form, like the dialogs above, so the form helper writes the antiforgery
				// token that UpdateJobCustomer validates into the FormData the script posts.
				AddFormMethod(__tagHelperAttribute_1);
				await EndTagHelperAsync();
				WriteLiteral("\n            </div>\n        </div>\n    </div>\n");
				// The emitted handler hides the error box and disables the save button while the
				// request runs. A response with success reloads the page. Any other response shows
				// its message or a fallback text and re-enables the button; a network failure does
				// the same with its own text.
				WriteLiteral("    <script>\n        document.addEventListener('DOMContentLoaded', function () {\n            var form = document.getElementById('editCustomerForm');\n            if (!form) return;\n            form.addEventListener('submit', function (e) {\n                e.preventDefault();\n                var errBox = document.getElementById('editCustomerError');\n                var btn = document.getElementById('editCustomerSaveBtn');\n                errBox.classList.add('d-none');\n                btn.disabled = true;\n                fetch('");
				// The URL is resolved on the server and written into the fetch call. A change to
				// the route of UpdateJobCustomer therefore needs no change to the script.
				Write(Url.Action("UpdateJobCustomer", "Jobs"));
				WriteLiteral("', {\n                    method: 'POST',\n                    body: new FormData(form),\n                    headers: { 'X-Requested-With': 'XMLHttpRequest' }\n                })\n                .then(function (r) { return r.json(); })\n                .then(function (data) {\n                    if (data && data.success) {\n                        window.location.reload();\n                    } else {\n                        errBox.textContent = (data && data.message) ? data.message : 'Could not save changes.';\n                        errBox.classList.remove('d-none');\n                        btn.disabled = false;\n                    }\n                })\n                .catch(function () {\n                    errBox.textContent = 'An error occurred while saving.';\n                    errBox.classList.remove('d-none');\n                    btn.disabled = false;\n                });\n            });\n        });\n    </script>\n");
			}

			// Line note, merge ticket and delete-line confirmation
			WriteLiteral("\n\n<!-- Line-item note modal (materials + labor charges) -->\n<div class=\"modal fade\" id=\"lineNoteModal\" tabindex=\"-1\" aria-hidden=\"true\">\n    <div class=\"modal-dialog\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header\">\n                <h5 class=\"modal-title\"><i class=\"fas fa-sticky-note me-2\"></i><span id=\"lineNoteTitle\">Line Note</span></h5>\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\n            </div>\n            <div class=\"modal-body\">\n                <label for=\"lineNoteText\" class=\"form-label\">Note</label>\n                <textarea class=\"form-control\" id=\"lineNoteText\" rows=\"3\"\n                          placeholder=\"e.g. what this charge covers, special instructions...\"></textarea>\n                <div class=\"form-text\">Leave empty and save to remove the note.</div>\n            </div>\n            <div class=\"modal-footer\">\n                <button type=\"button\" class=\"btn btn-secondary\" data-bs-dismiss=\"modal\">Cancel</button>\n                <button type=\"button\" class=\"btn btn-success\" id=\"lineNoteSaveBtn\">\n                    <i class=\"fas fa-save me-1\"></i>Save Note\n                </button>\n            </div>\n        </div>\n    </div>\n</div>\n\n<!-- Merge Ticket modal (JOB_MERGE.md): pull another of this customer's open,\n     uninvoiced tickets into this one -->\n<div class=\"modal fade\" id=\"mergeTicketModal\" tabindex=\"-1\" aria-hidden=\"true\">\n    <div class=\"modal-dialog\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header\">\n                <h5 class=\"modal-title\"><i class=\"fas fa-object-group me-2\"></i>Merge Ticket Into This One</h5>\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\n            </div>\n            <div class=\"modal-body\">\n                <div id=\"mergeTicketLoading\" class=\"text-center text-muted py-3\">\n                    <i class=\"fas fa-spinner fa-spin\"></i> Loading tickets…\n                </div>\n                <div id=\"mergeTicketEmpty\" class=\"text-muted py-2\" style=\"display:none\">\n                    No other open tickets for this customer can be merged. (Tickets with\n                    invoices, payments, a job-level discount, estimate options, or\n                    in-flight transfers don't qualify.)\n                </div>\n                <div id=\"mergeTicketPicker\" style=\"display:none\">\n                    <label for=\"mergeSourceSelect\" class=\"form-label\">Ticket to merge in (it will be cancelled after its lines move here):</label>\n                    <select id=\"mergeSourceSelect\" class=\"form-select mb-3\"></select>\n                    <div id=\"mergeSourceSummary\" class=\"alert alert-secondary small mb-0\" style=\"display:none\"></div>\n                </div>\n");
			// Apart from fixed ids and text, nothing from the model is written into the note,
			// merge and remove-line dialogs. They are rendered on every page, whatever the user's
			// permissions.
			WriteLiteral("                <div id=\"mergeBlockedList\" class=\"mt-3\" style=\"display:none\">\n                    <div class=\"text-muted small fw-bold mb-1\">Can't merge yet:</div>\n                    <div id=\"mergeBlockedRows\"></div>\n                </div>\n            </div>\n            <div class=\"modal-footer\">\n                <button type=\"button\" class=\"btn btn-secondary\" data-bs-dismiss=\"modal\">Cancel</button>\n                <button type=\"button\" class=\"btn btn-primary\" id=\"mergeTicketConfirmBtn\" disabled>\n                    <i class=\"fas fa-object-group me-1\"></i>Merge\n                </button>\n            </div>\n        </div>\n    </div>\n</div>\n\n<!-- Delete-line confirmation modal (materials, labor charges, custom charges) -->\n<div class=\"modal fade\" id=\"deleteLineConfirmModal\" tabindex=\"-1\" aria-hidden=\"true\">\n    <div class=\"modal-dialog\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header\">\n                <h5 class=\"modal-title\"><i class=\"fas fa-trash me-2 text-danger\"></i>Remove Line</h5>\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\n            </div>\n            <div class=\"modal-body\" id=\"deleteLineConfirmBody\"></div>\n            <div class=\"modal-footer\">\n                <button type=\"button\" class=\"btn btn-secondary\" data-bs-dismiss=\"modal\">Cancel</button>\n                <button type=\"button\" class=\"btn btn-danger\" id=\"deleteLineConfirmBtn\">\n                    <i class=\"fas fa-trash me-1\"></i>Remove\n                </button>\n            </div>\n        </div>\n    </div>\n</div>\n\n");

			// Quick store credit (only for users who can manage store credit)
			if (Model.CustomerInfo.CanManageStoreCredit)
			{
				// Written only when CanManageStoreCredit is true. The script after it calls
				// document.getElementById('jobStoreCreditModal') as soon as it runs, and that
				// element exists because it is written in the same branch, just before the script.
				WriteLiteral("    <!-- Quick Store Credit Modal (opened from the Customer Information card) -->\n    <div class=\"modal fade\" id=\"jobStoreCreditModal\" tabindex=\"-1\" aria-labelledby=\"jobStoreCreditModalLabel\" aria-hidden=\"true\">\n        <div class=\"modal-dialog modal-sm\">\n            <div class=\"modal-content\">\n                <div class=\"modal-header\">\n                    <h5 class=\"modal-title\" id=\"jobStoreCreditModalLabel\">\n                        <i class=\"fas fa-hand-holding-usd text-success\"></i> Store Credit\n                    </h5>\n                    <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\n                </div>\n                <div class=\"modal-body\">\n                    <p class=\"mb-2\">\n                        <span class=\"text-muted\">");
				// The customer name goes through Write, so it is HTML-encoded before it reaches
				// the page.
				Write(Model.CustomerInfo.Name);
				WriteLiteral("</span><br />\n                        Current balance:\n                        <strong id=\"jobStoreCreditBalance\">");
				// Formatted with the server's current culture currency format. Once the refresh in
				// the script succeeds, the text is replaced with a '$' prefix and en-US grouping;
				// a balance of 1234.5, for example, shows as $1,234.50.
				Write(Model.CustomerInfo.StoreCreditBalance.ToString("C"));
				WriteLiteral("</strong>\n                    </p>\n                    <label for=\"jobStoreCreditAmount\" class=\"form-label\">Add store credit</label>\n                    <div class=\"input-group input-group-sm mb-2\">\n                        <span class=\"input-group-text\">$</span>\n                        <input type=\"number\" class=\"form-control\" id=\"jobStoreCreditAmount\" min=\"0.01\" step=\"0.01\" placeholder=\"0.00\" />\n                    </div>\n                    <input type=\"text\" class=\"form-control form-control-sm\" id=\"jobStoreCreditReason\"\n                           maxlength=\"200\" placeholder=\"Reason (required)\" />\n                </div>\n                <div class=\"modal-footer\">\n                    <button type=\"button\" class=\"btn btn-secondary btn-sm\" data-bs-dismiss=\"modal\">Close</button>\n                    <button type=\"button\" class=\"btn btn-success btn-sm\" onclick=\"submitJobStoreCredit()\">\n                        <i class=\"fas fa-plus\"></i> Issue Credit\n                    </button>\n                </div>\n            </div>\n        </div>\n    </div>\n");
				WriteLiteral("    <script>\n        // Refresh the balance each time the modal opens (another device/page may have changed it)\n        document.getElementById('jobStoreCreditModal').addEventListener('shown.bs.modal', function () {\n            fetch('");
				Write(Url.Action("GetStoreCredit", "Customers"));
				WriteLiteral("/");
				// The customer id is appended to the action path as a path segment. With id 42,
				// the request goes to the GetStoreCredit URL followed by /42.
				Write(Model.CustomerInfo.CustomerId);
				// In the emitted submitJobStoreCredit, a blank or non-numeric amount parses to
				// NaN, which becomes 0 and is rejected like any amount of zero or less. A reason
				// made only of spaces trims to empty and is rejected too. No request is sent in
				// either case.
				WriteLiteral("')\n                .then(r => r.json())\n                .then(d => {\n                    if (typeof d.storeCreditBalance === 'number') {\n                        document.getElementById('jobStoreCreditBalance').textContent =\n                            '$' + d.storeCreditBalance.toLocaleString('en-US', { minimumFractionDigits: 2, maximumFractionDigits: 2 });\n                    }\n                })\n                .catch(() => { /* keep the server-rendered balance */ });\n        });\n\n        function submitJobStoreCredit() {\n            var amount = parseFloat(document.getElementById('jobStoreCreditAmount').value) || 0;\n            var reason = (document.getElementById('jobStoreCreditReason').value || '').trim();\n            if (amount <= 0) { alert('Enter an amount greater than zero.'); return; }\n            if (!reason) { alert('Enter a reason.'); return; }\n\n            var data = new URLSearchParams({\n                customerId: '");
				Write(Model.CustomerInfo.CustomerId);
				WriteLiteral("',\n                amount: amount,\n                reason: reason,\n                jobId: '");
				// The job id sent with the credit comes from CustomerInfo.JobId, while the other
				// scripts on this page use Header.JobId.
				Write(Model.CustomerInfo.JobId);
				WriteLiteral("'\n            });\n\n            fetch('");
				Write(Url.Action("IssueStoreCreditJson", "Customers"));
				// On success, the script shows the server's formatted new balance and clears both
				// inputs but leaves the modal open, so another credit can be issued without
				// reopening it.
				WriteLiteral("', {\n                method: 'POST',\n                headers: {\n                    'Content-Type': 'application/x-www-form-urlencoded',\n                    'RequestVerificationToken': document.querySelector('input[name=\"__RequestVerificationToken\"]')?.value || ''\n                },\n                body: data\n            })\n            .then(r => r.json())\n            .then(result => {\n                if (result.success) {\n                    document.getElementById('jobStoreCreditBalance').textContent = result.newBalanceFormatted;\n                    document.getElementById('jobStoreCreditAmount').value = '';\n                    document.getElementById('jobStoreCreditReason').value = '';\n                } else {\n                    alert('Error: ' + (result.message || 'Failed to issue store credit'));\n                }\n            })\n            .catch(() => alert('Failed to issue store credit'));\n        }\n    </script>\n");
			}
		}

		/// <summary>
		/// Opens a &lt;form&gt; tag helper scope whose content is rendered by <paramref name="renderContent"/>.
		/// </summary>
		private void BeginFormTag(string uniqueId, Func<Task> renderContent)
		{
			// Begin pushes a new execution context for this element and returns it; the previous
			// context waits underneath until End. The form helper field keeps only the newest
			// helper, which is why every Add call acts on the form begun most recently.
			__tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", TagMode.StartTagAndEndTag, uniqueId, renderContent);
			__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<FormTagHelper>();
			__tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
			// RenderAtEndOfFormTagHelper lets content queued for the end of a form, such as the
			// hidden inputs ASP.NET Core adds for checkboxes, be written just before the closing
			// form tag.
			__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<RenderAtEndOfFormTagHelper>();
			__tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
		}

		private void AddFormAction(TagHelperAttribute action)
		{
			// Both steps matter. The property drives the helper's URL generation, and the recorded
			// attribute is what the execution context lists for the element. The cast throws if
			// the attribute's value is not a string.
			__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Action = (string)action.Value;
			__tagHelperExecutionContext.AddTagHelperAttribute(action);
		}

		private void AddFormController(TagHelperAttribute controller)
		{
			// Same two-step pattern as AddFormAction, for the controller name. Forms that skip
			// this call fall back to the current request's controller.
			__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Controller = (string)controller.Value;
			__tagHelperExecutionContext.AddTagHelperAttribute(controller);
		}

		private void AddFormMethod(TagHelperAttribute method)
		{
			// Same pattern, for the HTTP method the form helper writes onto the element.
			__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)method.Value;
			__tagHelperExecutionContext.AddTagHelperAttribute(method);
		}

		/// <summary>
		/// Sets asp-route-id on the current form to the job's id.
		/// </summary>
		private void AddFormRouteId()
		{
			// Works on the form begun most recently, so it must be called between BeginFormTag and
			// EndTagHelperAsync.
			var form = __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
			if (form.RouteValues == null)
			{
				// The route-value dictionary normally exists as soon as the helper is created. If
				// it is null, the asp-route-id indexer cannot be assigned, and the message names
				// the attribute, the helper type and the property.
				throw new InvalidOperationException(InvalidTagHelperIndexerAssignment("asp-route-id", "Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper", "RouteValues"));
			}
			// The job id is written into a temporary buffer rather than the page, and the buffered
			// text becomes the route value. With JobId 123, the form gets RouteValues["id"] =
			// "123", so its generated action URL carries id 123.
			BeginWriteTagHelperAttribute();
			WriteLiteral(Model.Header.JobId);
			__tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
			form.RouteValues["id"] = __tagHelperStringValueBuffer;
			// The attribute is recorded from the dictionary entry just set, so the listed value
			// and the value used for the URL are the same string.
			__tagHelperExecutionContext.AddTagHelperAttribute("asp-route-id", form.RouteValues["id"], HtmlAttributeValueStyle.DoubleQuotes);
		}

		/// <summary>
		/// Opens an &lt;option&gt; tag helper scope whose content is rendered by <paramref name="renderContent"/>.
		/// </summary>
		private void BeginOptionTag(string uniqueId, Func<Task> renderContent)
		{
			__tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", TagMode.StartTagAndEndTag, uniqueId, renderContent);
			__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<OptionTagHelper>();
			// As with forms, the field holds only the newest option helper, so AddOptionValue and
			// AddOptionIdValue act on the option begun last.
			__tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
		}

		private void AddOptionValue(TagHelperAttribute value)
		{
			// Sets the fixed option value on the helper and records it as the element's value
			// attribute. The cast throws if the value is not a string.
			__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)value.Value;
			__tagHelperExecutionContext.AddTagHelperAttribute(value);
		}

		/// <summary>
		/// Sets the current option's value to "option-{id}" for an estimate option.
		/// </summary>
		private void AddOptionIdValue(object optionId)
		{
			// The prefix and then the id's text go into one buffer. The joined string becomes both
			// the helper's Value and the recorded value attribute, so the two never differ.
			BeginWriteTagHelperAttribute();
			WriteLiteral("option-");
			WriteLiteral(optionId);
			__tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
			__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
			// The value is recorded in double quotes on the element.
			__tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, HtmlAttributeValueStyle.DoubleQuotes);
		}

		/// <summary>
		/// Runs the current tag helpers, writes their output and closes the scope.
		/// </summary>
		private async Task EndTagHelperAsync()
		{
			// RunAsync runs every helper added since the last Begin, in their order, and they may
			// rewrite the element's attributes and content.
			await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
			// If no helper set the content, the body comes from the callback passed to Begin. For
			// the forms and options here, this is where the scope objects' Render…Async methods
			// produce their markup.
			if (!__tagHelperExecutionContext.Output.IsContentModified)
			{
				await __tagHelperExecutionContext.SetOutputContentAsync();
			}
			// Writes the finished element, with its tags, attributes and body, at the current
			// position in the page.
			Write(__tagHelperExecutionContext.Output);
			// End pops this element's context and returns the enclosing one. A nested element
			// thereby hands control back to its parent, and the next Begin starts from a clean
			// state.
			__tagHelperExecutionContext = __tagHelperScopeManager.End();
		}
	}
}

// The companion part of the compiled Views/Jobs/Details/_JobModals.cshtml page (_JobModals.cshtml.cs):
// its tag-helper attributes and fields, its injected properties, and the scope classes whose render
// callbacks write each modal form's body.
#pragma warning disable 1591
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Flex.Models;
using Flex.ViewModels.Jobs.Details;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace AspNetCoreGeneratedDocument
{
	[global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Jobs/Details/_JobModals.cshtml")]
	internal sealed partial class Views_Jobs_Details__JobModals
	{
		private static readonly TagHelperAttribute __tagHelperAttribute_0 = new TagHelperAttribute("asp-action", "Schedule", HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_1 = new TagHelperAttribute("method", "post", HtmlAttributeValueStyle.DoubleQuotes);
		/// <summary>
		/// These are option values. The text shown for each option is written by the scope's option
		/// callbacks below, not by the attribute.
		/// </summary>
		private static readonly TagHelperAttribute __tagHelperAttribute_2 = new TagHelperAttribute("value", "percent", HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_3 = new TagHelperAttribute("value", "amount", HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_4 = new TagHelperAttribute("value", "", HtmlAttributeValueStyle.DoubleQuotes);
		/// <summary>
		/// Values wrapped in HtmlString are written out as they are, with no encoding. The plain
		/// string values, such as the asp-action names, are bound to tag-helper properties instead.
		/// </summary>
		private static readonly TagHelperAttribute __tagHelperAttribute_5 = new TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("addJobUpdateForm"), HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_6 = new TagHelperAttribute("asp-action", "AddUpdate", HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_7 = new TagHelperAttribute("asp-controller", "Jobs", HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_8 = new TagHelperAttribute("asp-action", "Reschedule", HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_9 = new TagHelperAttribute("asp-action", "Assign", HtmlAttributeValueStyle.DoubleQuotes);
		/// <summary>
		/// The leading `~` is resolved against the app's base path by the script and link tag
		/// helpers. The picker's script and stylesheet are loaded alongside the forms that use
		/// Picker().
		/// </summary>
		private static readonly TagHelperAttribute __tagHelperAttribute_10 = new TagHelperAttribute("src", "~/js/assignment-picker.js", HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_11 = new TagHelperAttribute("rel", new global::Microsoft.AspNetCore.Html.HtmlString("stylesheet"), HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_12 = new TagHelperAttribute("href", "~/css/assignment-picker.css", HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_13 = new TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("completeJobForm"), HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_14 = new TagHelperAttribute("asp-action", "Complete", HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_15 = new TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("addLaborForm"), HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_16 = new TagHelperAttribute("asp-action", "AddLabor", HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_17 = new TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("editMaterialForm"), HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_18 = new TagHelperAttribute("asp-action", "EditMaterial", HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_19 = new TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("addCustomChargeForm"), HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_20 = new TagHelperAttribute("asp-action", "AddCustomCharge", HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_21 = new TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("editCustomChargeForm"), HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_22 = new TagHelperAttribute("asp-action", "EditCustomCharge", HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_23 = new TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("editLaborForm"), HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_24 = new TagHelperAttribute("asp-action", "EditLabor", HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_25 = new TagHelperAttribute("value", "base", HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_26 = new TagHelperAttribute("asp-action", "ChangeStatus", HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_27 = new TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("emailEstimateForm"), HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_28 = new TagHelperAttribute("asp-action", "EmailEstimate", HtmlAttributeValueStyle.DoubleQuotes);
		private static readonly TagHelperAttribute __tagHelperAttribute_29 = new TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("editCustomerForm"), HtmlAttributeValueStyle.DoubleQuotes);

		/// <summary>
		/// This is the element whose tag helpers are running right now. The scope manager replaces
		/// it as each element begins and ends.
		/// </summary>
		private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
		/// <summary>
		/// A single runner is reused for every element. It runs the tag helpers of the current
		/// execution context in order.
		/// </summary>
		private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
		/// <summary>
		/// Holds the text of an attribute value while it is built from mixed content, before it is
		/// handed to a tag helper.
		/// </summary>
		private string __tagHelperStringValueBuffer;
		private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
		/// <summary>
		/// The manager is created lazily, once per page instance, and then reused. It is wired to
		/// the page's Start and EndTagHelperWritingScope, so a tag helper's child content goes to a
		/// buffer rather than straight to the response.
		/// </summary>
		private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
		{
			get
			{
				if (__backed__tagHelperScopeManager == null)
				{
					__backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
				}
				return __backed__tagHelperScopeManager;
			}
		}
		/// <summary>
		/// Each field holds the helper instance for the element currently being processed. It is
		/// overwritten when the next element of that kind starts.
		/// </summary>
		private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
		private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
		private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
		private global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper;
		private global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper;
		private global::Microsoft.AspNetCore.Mvc.TagHelpers.LinkTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_LinkTagHelper;

		[global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
		public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
		[global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
		public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
		[global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
		public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
		[global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
		public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
		/// <summary>
		/// The model must be a JobDetailsViewModel. The scopes read Header.JobId,
		/// Labor.AvailableLaborRates and CustomerInfo.Email from it.
		/// </summary>
		[global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
		public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<JobDetailsViewModel> Html { get; private set; } = default!;

		/// <summary>
		/// The page-wide scope: its callbacks write the bodies of the modal forms and options into
		/// <see cref="Page"/>'s current writing scope (the tag helper's child content).
		/// </summary>
		private sealed class JobModalsScope
		{
			/// <summary>
			/// Page must be set before any callback runs, because every write goes through it; if
			/// it is null, the first callback throws. The callbacks only produce output while the
			/// page has a writing scope open for the tag helper that calls them.
			/// </summary>
			public Views_Jobs_Details__JobModals Page;
			/// <summary>
			/// The name is HTML-encoded before it goes into the email form's submit text, so any
			/// markup in it shows as plain text.
			/// </summary>
			public string emailDocName;

			/// <summary>
			/// The id is read from the model on every call rather than cached. It throws if Model
			/// or Header is null.
			/// </summary>
			private int JobId => Page.Model.Header.JobId;

			/// <summary>
			/// The html is written unencoded. The method returns an already completed task because
			/// all the writing is synchronous, yet the tag-helper callbacks expect a Task.
			/// </summary>
			private Task Literal(string html)
			{
				Page.WriteLiteral(html);
				return Task.CompletedTask;
			}

			/// <summary>
			/// Label and input are joined without encoding. Any model text must therefore be
			/// encoded before it is passed in, as Choice does with option names.
			/// </summary>
			private static string Field(string label, string input) =>
				"\n                <div class=\"mb-3\"><label class=\"form-label\">" + label + "</label>" + input + "</div>";

			private static string Body(string fields) => "\n            <div class=\"modal-body\">" + fields + "\n            </div>";

			/// <summary>
			/// Every form gets the same pair of buttons: Cancel closes the modal through
			/// data-bs-dismiss, and the submit button shows the given text. For example,
			/// Footer("Save") gives Cancel and Save.
			/// </summary>
			private static string Footer(string submit) =>
				"\n            <div class=\"modal-footer\">\n                <button type=\"button\" class=\"btn btn-secondary\" data-bs-dismiss=\"modal\">Cancel</button>\n                <button type=\"submit\" class=\"btn btn-primary\">" + submit + "</button>\n            </div>\n            ";

			/// <summary>
			/// Name and id are written raw, while the value goes through Page.Write and is
			/// HTML-encoded. For example, Hidden("jobId", 42) writes `&lt;input type="hidden"
			/// name="jobId" value="42" /&gt;`. This input is written to the page at once, before
			/// the Literal that follows it in each caller. That is why it appears ahead of the
			/// modal-body div.
			/// </summary>
			private void Hidden(string name, object value, string id = null)
			{
				Page.WriteLiteral("\n                <input type=\"hidden\" name=\"" + name + "\"" + (id == null ? "" : " id=\"" + id + "\"") + " value=\"");
				Page.Write(value);
				Page.WriteLiteral("\" />");
			}

			// A select of the given choices, led by an empty one (required, or "leave unchanged" on an edit).
			private static string Choice(string name, string id, bool required, IEnumerable<(int Id, string Name)> options) =>
				"<select class=\"form-select\" name=\"" + name + "\"" + (id == null ? "" : " id=\"" + id + "\"") + (required ? " required" : "") + "><option value=\"\"></option>"
				+ string.Concat(options.Select(o => "<option value=\"" + o.Id.ToString(CultureInfo.InvariantCulture) + "\">" + System.Net.WebUtility.HtmlEncode(o.Name) + "</option>")) + "</select>";

			// The organization's active labor rates (filled by JobsController.Details).
			private IEnumerable<(int, string)> Rates => Page.Model.Labor.AvailableLaborRates.Select(r => (r.Id, r.Name));

			// The assignment picker mounts into the .fap element and posts the chosen people as "assignees".
			private string Picker() =>
				Field("People", "<div class=\"fap\" data-picker-job=\"" + JobId.ToString(CultureInfo.InvariantCulture) + "\"></div>");

			/// <summary>
			/// The date is required, while the duration is optional but at least 1 when given.
			/// Picker() embeds JobId in the `.fap` element.
			/// </summary>
			public Task RenderScheduleFormAsync() => Literal(Body(
				Field("Date and time", "<input type=\"datetime-local\" class=\"form-control\" name=\"scheduledDate\" required />")
				+ Field("Duration (minutes)", "<input type=\"number\" class=\"form-control\" name=\"durationMinutes\" min=\"1\" />")
				+ Picker()) + Footer("Schedule"));

			/// <summary>
			/// These option texts become the option tag helpers' child content; `%` and `$` need no
			/// encoding.
			/// </summary>
			public Task RenderLineDiscountTypeFirstOptionAsync() => Literal("%");
			public Task RenderLineDiscountTypeSecondOptionAsync() => Literal("$");

			/// <summary>
			/// The hidden jobId is written first, so it comes before the modal body within the same
			/// form scope.
			/// </summary>
			public Task RenderAddJobUpdateFormAsync()
			{
				Hidden("jobId", JobId);
				return Literal(Body(Field("Update", "<textarea class=\"form-control\" name=\"description\" rows=\"3\" required></textarea>")) + Footer("Add Update"));
			}

			/// <summary>
			/// This is the same as the schedule form plus an optional reason, and without the
			/// people picker.
			/// </summary>
			public Task RenderRescheduleFormAsync() => Literal(Body(
				Field("New date and time", "<input type=\"datetime-local\" class=\"form-control\" name=\"scheduledDate\" required />")
				+ Field("Duration (minutes)", "<input type=\"number\" class=\"form-control\" name=\"durationMinutes\" min=\"1\" />")
				+ Field("Reason", "<input type=\"text\" class=\"form-control\" name=\"reason\" />")) + Footer("Reschedule"));

			/// <summary>
			/// The assign form's body is only the picker, so what it posts comes from the picker.
			/// </summary>
			public Task RenderAssignFormAsync() => Literal(Body(Picker()) + Footer("Save"));

			/// <summary>
			/// The completion notes are optional, so the form can be submitted empty.
			/// </summary>
			public Task RenderCompleteJobFormAsync() => Literal(Body(
				Field("Completion notes", "<textarea class=\"form-control\" name=\"completionNotes\" rows=\"3\"></textarea>")) + Footer("Complete Job"));

			/// <summary>
			/// The rate select is required and begins with an empty option, so a rate must be
			/// chosen. If the organization has no active rates, the empty option is the only choice
			/// and the browser blocks the submit. With step 0.25, hours such as 1.75 are accepted
			/// but 1.8 is not.
			/// </summary>
			public Task RenderAddLaborFormAsync()
			{
				Hidden("jobId", JobId);
				return Literal(Body(
					Field("Labor rate", Choice("LaborRateId", null, true, Rates))
					+ Field("Description", "<input type=\"text\" class=\"form-control\" name=\"Description\" />")
					+ Field("Estimated hours", "<input type=\"number\" class=\"form-control\" name=\"EstimatedHours\" min=\"0\" step=\"0.25\" />")
					+ Field("Customer price", "<input type=\"number\" class=\"form-control\" name=\"CustomerPrice\" min=\"0\" step=\"0.01\" />")
					+ Field("Notes", "<textarea class=\"form-control\" name=\"Notes\" rows=\"2\"></textarea>")) + Footer("Add Labor"));
			}

			/// <summary>
			/// This is the placeholder text for the kit select; its value is the empty one set by
			/// the tag-helper attribute.
			/// </summary>
			public Task RenderKitPlaceholderOptionAsync() => Literal("-- Select a kit --");

			/// <summary>
			/// The hidden item id and every field start empty. They carry ids so the inputs can be
			/// found and filled by id. No field is required, so empty fields are posted as they
			/// are.
			/// </summary>
			public Task RenderEditMaterialFormAsync()
			{
				Hidden("jobItemId", "", "editMaterialItemId");
				return Literal(Body(
					Field("Quantity", "<input type=\"number\" class=\"form-control\" name=\"Quantity\" id=\"editMaterialQuantity\" min=\"1\" />")
					+ Field("Unit price", "<input type=\"number\" class=\"form-control\" name=\"UnitPrice\" id=\"editMaterialUnitPrice\" min=\"0\" step=\"0.01\" />")
					+ Field("Unit cost", "<input type=\"number\" class=\"form-control\" name=\"UnitCost\" id=\"editMaterialUnitCost\" min=\"0\" step=\"0.01\" />")
					+ Field("Notes", "<textarea class=\"form-control\" name=\"Notes\" id=\"editMaterialNotes\" rows=\"2\"></textarea>")) + Footer("Save"));
			}

			/// <summary>
			/// Name and price are required here, and the price cannot be negative.
			/// </summary>
			public Task RenderAddCustomChargeFormAsync()
			{
				Hidden("jobId", JobId);
				return Literal(Body(
					Field("Name", "<input type=\"text\" class=\"form-control\" name=\"Name\" required />")
					+ Field("Price", "<input type=\"number\" class=\"form-control\" name=\"Price\" min=\"0\" step=\"0.01\" required />")
					+ Field("Description", "<textarea class=\"form-control\" name=\"Description\" rows=\"2\"></textarea>")) + Footer("Add Charge"));
			}

			/// <summary>
			/// The edit form requires only the name. Price, unlike in the add form, may be left
			/// empty. The hidden charge id starts empty and is found by editCustomChargeId.
			/// </summary>
			public Task RenderEditCustomChargeFormAsync()
			{
				Hidden("chargeId", "", "editCustomChargeId");
				return Literal(Body(
					Field("Name", "<input type=\"text\" class=\"form-control\" name=\"Name\" id=\"editCustomChargeName\" required />")
					+ Field("Price", "<input type=\"number\" class=\"form-control\" name=\"Price\" id=\"editCustomChargePrice\" min=\"0\" step=\"0.01\" />")
					+ Field("Description", "<textarea class=\"form-control\" name=\"Description\" id=\"editCustomChargeDescription\" rows=\"2\"></textarea>")) + Footer("Save"));
			}

			/// <summary>
			/// The rate select here is not required, so its leading empty option can be posted.
			/// Both the estimated and the actual hours use steps of 0.25.
			/// </summary>
			public Task RenderEditLaborFormAsync()
			{
				Hidden("laborItemId", "", "editLaborItemId");
				return Literal(Body(
					Field("Labor rate", Choice("LaborRateId", "editLaborRateId", false, Rates))
					+ Field("Estimated hours", "<input type=\"number\" class=\"form-control\" name=\"EstimatedHours\" id=\"editLaborEstimatedHours\" min=\"0\" step=\"0.25\" />")
					+ Field("Actual hours", "<input type=\"number\" class=\"form-control\" name=\"ActualHours\" id=\"editLaborActualHours\" min=\"0\" step=\"0.25\" />")
					+ Field("Notes", "<textarea class=\"form-control\" name=\"Notes\" id=\"editLaborNotes\" rows=\"2\"></textarea>")) + Footer("Save"));
			}

			/// <summary>
			/// These are the placeholder and fixed option texts for the Move From and Move To
			/// selects. Both fixed options read the same.
			/// </summary>
			public Task RenderMoveFromPlaceholderOptionAsync() => Literal("-- Select source --");
			public Task RenderMoveFromFixedOptionAsync() => Literal("Base job (no option)");
			public Task RenderMoveToPlaceholderOptionAsync() => Literal("-- Select destination --");
			public Task RenderMoveToFixedOptionAsync() => Literal("Base job (no option)");

			/// <summary>
			/// If ViewData has no "JobStatuses", the `??` falls back to an empty list, so the
			/// select shows only its empty, required option and cannot be submitted. If the entry
			/// holds something that is not an IEnumerable&lt;JobStatusDefinition&gt;, the cast
			/// throws.
			/// </summary>
			public Task RenderChangeStatusFormAsync() => Literal(Body(
				Field("Status", Choice("statusDefinitionId", null, true,
					((IEnumerable<JobStatusDefinition>)Page.ViewData["JobStatuses"] ?? []).Select(s => (s.Id, s.Name))))
				+ Field("Note", "<textarea class=\"form-control\" name=\"note\" rows=\"2\"></textarea>")) + Footer("Change Status"));

			public Task RenderEmailEstimateFormAsync()
			{
				Page.WriteLiteral(Body(
					Field("To", "<input type=\"email\" class=\"form-control\" name=\"email\" id=\"estimateEmailTo\" required value=\"" + System.Net.WebUtility.HtmlEncode(Page.Model.CustomerInfo.Email ?? "") + "\" />")
					+ Field("Message", "<textarea class=\"form-control\" name=\"message\" rows=\"3\"></textarea>")));
				Page.WriteLiteral(Footer("Send " + System.Net.WebUtility.HtmlEncode(emailDocName)));
				return Task.CompletedTask;
			}
		}

		/// <summary>The text of one estimate option in the Move From select.</summary>
		private sealed class MoveFromOptionScope
		{
			/// <summary>
			/// Outer supplies the page, and opt must be set before RenderOptionAsync runs.
			/// </summary>
			public JobModalsScope Outer;
			public EstimateOptionDetailViewModel opt;
			private Views_Jobs_Details__JobModals Page => Outer.Page;

			public Task RenderOptionAsync()
			{
				// Page.Write HTML-encodes the option name.
				Page.Write(opt.Name);
				return Task.CompletedTask;
			}
		}

		/// <summary>The text of one estimate option in the Move To select.</summary>
		private sealed class MoveToOptionScope
		{
			/// <summary>
			/// This mirrors MoveFromOptionScope, but for the Move To select.
			/// </summary>
			public JobModalsScope Outer;
			public EstimateOptionDetailViewModel opt;
			private Views_Jobs_Details__JobModals Page => Outer.Page;

			public Task RenderOptionAsync()
			{
				Page.Write(opt.Name);
				return Task.CompletedTask;
			}
		}

		/// <summary>
		/// The edit-customer form: every field UpdateJobCustomer binds (the customer's SaveCustomerRequest
		/// plus the job and customer ids), filled from the job's customer.
		/// </summary>
		private sealed class EditCustomerScope
		{
			/// <summary>
			/// Every field must be set before RenderEditCustomerFormAsync runs. customerStates must
			/// not be null, because its Count is read.
			/// </summary>
			public JobModalsScope Outer;
			public CustomerInfoViewModel cust;
			public List<SelectListItem> customerStates;
			/// <summary>
			/// This culture is used to format the ids and the credit limit, so the numbers do not
			/// depend on the server's culture.
			/// </summary>
			public CultureInfo inv;
			private Views_Jobs_Details__JobModals Page => Outer.Page;

			/// <summary>
			/// Name and label go in raw; the value is encoded through Page.Write. The input type
			/// defaults to text.
			/// </summary>
			private void Text(string name, string label, string value, string type = "text")
			{
				Page.WriteLiteral("\n                    <div class=\"col-md-6 mb-2\"><label class=\"form-label\">" + label + "</label><input type=\"" + type + "\" class=\"form-control\" name=\"" + name + "\" value=\"");
				Page.Write(value);
				Page.WriteLiteral("\" /></div>");
			}

			/// <summary>
			/// Each declared member of the enum gives one option, whose value and text are both the
			/// member's name. An option is marked selected when its value equals current. If
			/// current matches no declared member, no option is selected and the browser shows the
			/// first one.
			/// </summary>
			private void Select<TEnum>(string name, string label, TEnum current) where TEnum : struct, System.Enum
			{
				Page.WriteLiteral("\n                    <div class=\"col-md-6 mb-2\"><label class=\"form-label\">" + label + "</label><select class=\"form-select\" name=\"" + name + "\">");
				foreach (var value in System.Enum.GetValues<TEnum>())
				{
					Page.WriteLiteral("<option value=\"" + value + "\"" + (value.Equals(current) ? " selected" : "") + ">" + value + "</option>");
				}
				Page.WriteLiteral("</select></div>");
			}

			public Task RenderEditCustomerFormAsync()
			{
				// The error alert starts hidden by the d-none class.
				Page.WriteLiteral("\n                <div class=\"modal-header\">\n                    <h5 class=\"modal-title\" id=\"editCustomerModalLabel\">Edit Customer</h5>\n                    <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\n                </div>\n                <div class=\"modal-body\">\n                    <div id=\"editCustomerError\" class=\"alert alert-danger d-none\"></div>");
				// The job and customer ids post back as hidden fields, formatted with the
				// invariant culture.
				Page.WriteLiteral("\n                    <input type=\"hidden\" name=\"jobId\" value=\"" + cust.JobId.ToString(inv) + "\" />\n                    <input type=\"hidden\" name=\"customerId\" value=\"" + cust.CustomerId.ToString(inv) + "\" />\n                    <div class=\"row\">");
				Text("Name", "Name", cust.Name);
				Text("CompanyName", "Company", cust.CompanyName);
				Text("PrimaryContact", "Primary contact", cust.PrimaryContact);
				Text("Email", "Email", cust.Email, "email");
				Text("Phone", "Phone", cust.Phone);
				Text("MobilePhone", "Mobile", cust.MobilePhone);
				Text("Address", "Address", cust.Address);
				Text("Address2", "Address 2", cust.Address2);
				Text("City", "City", cust.City);
				// With states available, a select starting with an empty option is written. An
				// item is selected only when its Value exactly equals cust.State; the comparison
				// is ordinal and case-sensitive. If nothing matches, nothing is marked selected
				// and the empty option shows.
				if (customerStates.Count > 0)
				{
					Page.WriteLiteral("\n                    <div class=\"col-md-6 mb-2\"><label class=\"form-label\">State</label><select class=\"form-select\" name=\"State\"><option value=\"\"></option>");
					foreach (var state in customerStates)
					{
						Page.WriteLiteral("<option value=\"");
						Page.Write(state.Value);
						Page.WriteLiteral(state.Value == cust.State ? "\" selected>" : "\">");
						Page.Write(state.Text);
						Page.WriteLiteral("</option>");
					}
					Page.WriteLiteral("</select></div>");
				}
				else
				{
					// When the list is empty, the state is a free-text box instead.
					Text("State", "State", cust.State);
				}
				Text("PostalCode", "Postal code", cust.PostalCode);
				Text("Country", "Country", cust.Country);
				Text("TaxId", "Tax id", cust.TaxId);
				// The "0.00" format with the invariant culture always gives two decimals and a
				// dot. For example, 1234.5 becomes "1234.50", which a number input accepts.
				Text("CreditLimit", "Credit limit", cust.CreditLimit.ToString("0.00", inv), "number");
				Select("CustomerType", "Type", cust.CustomerType);
				Select("CustomerStatus", "Status", cust.CustomerStatus);
				Select("PriceTier", "Price tier", cust.PriceTier);
				Select("PaymentTerms", "Payment terms", cust.PaymentTerms);
				// The `== true` leaves the box unchecked both when IsTaxExempt is null and when it
				// is false. An unchecked box posts nothing.
				Page.WriteLiteral("\n                    <div class=\"col-md-6 mb-2 form-check\"><input type=\"checkbox\" class=\"form-check-input\" name=\"IsTaxExempt\" value=\"true\"" + (cust.IsTaxExempt == true ? " checked" : "") + " /><label class=\"form-check-label\">Tax exempt</label></div>");
				// The hidden false input must come after the checkbox. When the box is checked,
				// the form posts "true" and then "false", and the bool binder takes the first
				// value. When it is unchecked, only "false" arrives, so IsActive is always posted.
				Page.WriteLiteral("\n                    <div class=\"col-md-6 mb-2 form-check\"><input type=\"checkbox\" class=\"form-check-input\" name=\"IsActive\" value=\"true\"" + (cust.IsActive ? " checked" : "") + " /><label class=\"form-check-label\">Active</label><input type=\"hidden\" name=\"IsActive\" value=\"false\" /></div>");
				// The maxlength of 1000 is enforced only by the browser. The notes text is encoded
				// through Page.Write.
				Page.WriteLiteral("\n                    </div>\n                    <div class=\"mb-2\"><label class=\"form-label\">Warning notes</label><textarea class=\"form-control\" name=\"WarningNotes\" rows=\"2\" maxlength=\"1000\">");
				Page.Write(cust.WarningNotes);
				Page.WriteLiteral("</textarea></div>\n                    <div class=\"mb-2\"><label class=\"form-label\">Notes</label><textarea class=\"form-control\" name=\"Notes\" rows=\"2\">");
				Page.Write(cust.Notes);
				// The error div and the save button carry the ids editCustomerError and
				// editCustomerSaveBtn, so they can be found by id.
				Page.WriteLiteral("</textarea></div>\n                </div>\n                <div class=\"modal-footer\">\n                    <button type=\"button\" class=\"btn btn-secondary\" data-bs-dismiss=\"modal\">Cancel</button>\n                    <button type=\"submit\" class=\"btn btn-primary\" id=\"editCustomerSaveBtn\">Save</button>\n                </div>\n                ");
				return Task.CompletedTask;
			}
		}
	}
}
#pragma warning restore 1591

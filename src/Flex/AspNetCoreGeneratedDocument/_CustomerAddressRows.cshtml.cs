/*
 * Renders an editable list of customer addresses inside a form, along with the browser script that
 * manages that list. ExecuteAsync takes the model's rows, or one blank primary row when there are
 * none. It writes a stylesheet link and any address-related model-state errors, then one block of
 * inputs per row named AddressRows[key].Field, each with a matching AddressRows.Index entry so the
 * rows bind back as a collection. A hidden template row with the placeholder __k__ follows; the
 * inline script clones it for new rows, removes rows, keeps one row marked primary whenever any
 * row exists, and allows at most one mailing row. StateOptions builds the state dropdown options
 * for both the rendered rows and the template.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.ViewFeatures.Buffers;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc.RazorPages;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using Microsoft.AspNetCore.Razor;
    
    #line default
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Customers/_CustomerAddressRows.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Customers__CustomerAddressRows : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<Flex.ViewModels.CustomerAddressRowsModel>
    {
        /// <summary>
        /// Static attribute objects are shared by every render; rel is passed through unchanged,
        /// while the href below is an app-relative "~" path that the tag helpers resolve.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("rel", new global::Microsoft.AspNetCore.Html.HtmlString("stylesheet"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("href", "~/css/tags.css", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Holds the element currently being processed between a scope manager Begin and End call;
        /// it is replaced on each Begin and restored by End.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Created lazily on first access with this page's start/end writing-scope callbacks, so
        /// tag helper bodies are buffered in their own output scope instead of going straight to
        /// the response.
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
        private global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.LinkTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_LinkTagHelper;
        #pragma warning disable 1998
        public override async Task ExecuteAsync()
        {
            // Form-field prefix for every bound input and for the error filter below; renaming it
            // changes the keys the server binds from and the model-state keys whose errors are
            // shown here.
            const string name = @"AddressRows";
            // With no rows in the model, a single blank row flagged primary is rendered, so the
            // form always shows at least one address block.
            var rows = (Model.Rows.Count > 0) ? Model.Rows : new List<Flex.ViewModels.Customers.CustomerAddressInput> { new Flex.ViewModels.Customers.CustomerAddressInput { IsPrimary = true } };
            // Guarantees one primary row on first render. When the rows came from Model.Rows, this
            // sets the flag on the model's own object. Example: three rows all with IsPrimary
            // false leaves rows[0] true, so it renders checked and with the is-primary class.
            if (!rows.Any(r => r.IsPrimary)) rows[0].IsPrimary = true;
            // Errors are collected from every model-state key that starts with "Addresses" or with
            // the AddressRows prefix. They
            // are shown as one list above all rows, not next to the row they came from.
            var addressErrors = ViewData.ModelState.Where(kv => kv.Key.StartsWith("Addresses") || kv.Key.StartsWith(name)).SelectMany(kv => kv.Value.Errors.Select(e => e.ErrorMessage)).ToList();

            // Opens a tag helper scope for a self-closing link element with an empty body; End
            // further down must close it before any more literal output is written.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("link", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "cbdf3486246bd8f62109973403b9fa9d809e7500852a09246de6cf61590d87d66146", async() => {
            }
            );
            // The URL resolution helper handles the "~" in attribute values, and the link helper
            // handles href and asp-append-version; both run on the same element.
            __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_LinkTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.LinkTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_LinkTagHelper);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_0);
            // The link helper reads its Href property, not the raw attribute, so the property is
            // set from the shared attribute value before the helpers run.
            __Microsoft_AspNetCore_Mvc_TagHelpers_LinkTagHelper.Href = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            // With AppendVersion on, the link helper adds a version query string based on the
            // file's content, so browsers fetch tags.css again after it changes.
            __Microsoft_AspNetCore_Mvc_TagHelpers_LinkTagHelper.AppendVersion = true;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-append-version", __Microsoft_AspNetCore_Mvc_TagHelpers_LinkTagHelper.AppendVersion, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // When no helper supplied content, the element's own body is rendered, which is empty
            // here.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // The root div's id is how the script finds the whole section, and every row, the add
            // button and the template are placed inside it.
            WriteLiteral("\r\n\r\n<div id=\"customerAddressRows\" data-prefix=\"");
            Write(name);
            WriteLiteral("\">\r\n    <input type=\"hidden\"");
            // The hidden AddressRowsPosted=true field goes with every submit, even after the user
            // has removed every row and no AddressRows[...] fields remain.
            BeginWriteAttribute("name", " name=\"", 2021, "\"", 2038, 2);
            WriteAttributeValue("", 2028, name, 2028, 4, false);
            WriteAttributeValue("", 2032, "Posted", 2032, 6, true);
            EndWriteAttribute();
            WriteLiteral(" value=\"true\" />\r\n");
            // The error box appears only when at least one message was collected; each message
            // goes through Write, which HTML-encodes the string.
            if (addressErrors.Any()) {
                WriteLiteral("        <div class=\"alert alert-danger py-2\">\r\n");
                foreach (var err in addressErrors)
                {
                    WriteLiteral(" <div>");
                    Write(err);
                    WriteLiteral("</div> ");
                }
                WriteLiteral("        </div>\r\n");
            }
            WriteLiteral(@"    <p class=""text-muted small mb-2"">
        The <strong>primary</strong> address is the default for new jobs and is shown as the customer's address.
        The <strong>mailing</strong> address is used for billing/mail. Removing an address keeps it on past jobs.
    </p>

");
            // One input block per row, in list order, so a row's position decides its key and the
            // order the blocks appear on the page.
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                // Server-rendered keys are "r" plus the index (r0, r1, ...), while rows added in
                // the browser use "n" plus a counter, so the two sets of keys never collide.
                var k = "r" + i;
                WriteLiteral("        <div");
                BeginWriteAttribute("class", " class=\"", 2624, "\"", 2687, 2);
                WriteAttributeValue("", 2632, "customer-address-row", 2632, 20, true);
                WriteAttributeValue(" ", 2652, r.IsPrimary ? "is-primary" : "", 2653, 34, false);
                EndWriteAttribute();
                WriteLiteral(" data-key=\"");
                Write(k);
                WriteLiteral("\">\r\n            <input type=\"hidden\"");
                // Each AddressRows.Index value tells model binding which bracketed key belongs to
                // the collection, so keys need not be sequential numbers and a row removed from
                // the middle leaves no gap that stops binding.
                BeginWriteAttribute("name", " name=\"", 2737, "\"", 2754, 2);
                WriteAttributeValue("", 2744, name, 2744, 6, false);
                WriteAttributeValue("", 2748, ".Index", 2748, 6, true);
                EndWriteAttribute();
                BeginWriteAttribute("value", " value=\"", 2755, "\"", 2765, 1);
                WriteAttributeValue("", 2763, k, 2763, 2, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n            <input type=\"hidden\"");
                BeginWriteAttribute("name", " name=\"", 2803, "\"", 2821, 4);
                WriteAttributeValue("", 2810, name, 2810, 6, false);
                WriteAttributeValue("", 2814, "[", 2814, 1, true);
                WriteAttributeValue("", 2815, k, 2815, 2, false);
                WriteAttributeValue("", 2817, "].Id", 2817, 4, true);
                EndWriteAttribute();
                BeginWriteAttribute("value", " value=\"", 2822, "\"", 2867, 1);
                // An Id is written only when it is positive: Id 42 gives "42", while null or 0
                // gives "". The remove handler treats an empty value as an unsaved row and removes
                // it without asking.
                WriteAttributeValue("", 2830, r.Id.HasValue && r.Id.Value > 0 ? r.Id.ToString() : "", 2830, 37, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n            <input type=\"hidden\"");
                BeginWriteAttribute("name", " name=\"", 2905, "\"", 2930, 4);
                WriteAttributeValue("", 2912, name, 2912, 6, false);
                WriteAttributeValue("", 2916, "[", 2916, 1, true);
                WriteAttributeValue("", 2917, k, 2917, 2, false);
                WriteAttributeValue("", 2919, "].IsPrimary", 2919, 11, true);
                EndWriteAttribute();
                BeginWriteAttribute("value", " value=\"", 2931, "\"", 2972, 1);
                // This hidden field, not the radio button, carries IsPrimary back to the server;
                // syncPrimary finds it by the addr-primary-value class and rewrites it whenever
                // the primary choice changes.
                WriteAttributeValue("", 2939, r.IsPrimary ? "true" : "false", 2939, 33, false);
                EndWriteAttribute();
                WriteLiteral(" class=\"addr-primary-value\" />\r\n            <div class=\"d-flex flex-wrap align-items-center gap-3 mb-2\">\r\n                <input type=\"text\"");
                BeginWriteAttribute("name", " name=\"", 3113, "\"", 3133, 4);
                WriteAttributeValue("", 3120, name, 3120, 6, false);
                WriteAttributeValue("", 3124, "[", 3124, 1, true);
                WriteAttributeValue("", 3125, k, 3125, 2, false);
                WriteAttributeValue("", 3127, "].Name", 3127, 6, true);
                EndWriteAttribute();
                BeginWriteAttribute("value", " value=\"", 3134, "\"", 3149, 1);
                WriteAttributeValue("", 3142, r.Name, 3142, 7, false);
                EndWriteAttribute();
                // Every radio, including those cloned from the template, shares the name
                // AddressRowsPrimary, so the browser allows only one to be checked across all
                // rows. The name lies outside the AddressRows prefix, so the radio itself is not
                // bound.
                WriteLiteral(" maxlength=\"100\" class=\"form-control form-control-sm\" style=\"max-width: 16rem\" placeholder=\"Label (e.g. Home, Rental 1)\" aria-label=\"Address label\" />\r\n                <div class=\"form-check mb-0\">\r\n                    <input type=\"radio\" class=\"form-check-input addr-primary\" name=\"AddressRowsPrimary\"");
                BeginWriteAttribute("id", " id=\"", 3452, "\"", 3471, 2);
                WriteAttributeValue("", 3457, "addrPrimary_", 3457, 12, true);
                WriteAttributeValue("", 3469, k, 3469, 2, false);
                EndWriteAttribute();
                WriteLiteral(" ");
                // Writes either the bare "checked" attribute or nothing after the id.
                Write(r.IsPrimary ? "checked" : "");
                WriteLiteral(" />\r\n                    <label class=\"form-check-label\"");
                BeginWriteAttribute("for", " for=\"", 3560, "\"", 3580, 2);
                WriteAttributeValue("", 3566, "addrPrimary_", 3566, 12, true);
                WriteAttributeValue("", 3578, k, 3578, 2, false);
                EndWriteAttribute();
                WriteLiteral(">Primary</label>\r\n                </div>\r\n                <div class=\"form-check mb-0\">\r\n                    <input type=\"checkbox\" class=\"form-check-input addr-mailing\"");
                // A checkbox submits its value "true" only when checked, and nothing when
                // unchecked. The script unchecks every other mailing box when one is checked, so
                // at most one row posts IsMailingAddress=true.
                BeginWriteAttribute("name", " name=\"", 3750, "\"", 3782, 4);
                WriteAttributeValue("", 3757, name, 3757, 6, false);
                WriteAttributeValue("", 3761, "[", 3761, 1, true);
                WriteAttributeValue("", 3762, k, 3762, 2, false);
                WriteAttributeValue("", 3764, "].IsMailingAddress", 3764, 18, true);
                EndWriteAttribute();
                WriteLiteral(" value=\"true\"");
                BeginWriteAttribute("id", " id=\"", 3796, "\"", 3815, 2);
                WriteAttributeValue("", 3801, "addrMailing_", 3801, 12, true);
                WriteAttributeValue("", 3813, k, 3813, 2, false);
                EndWriteAttribute();
                WriteLiteral(" ");
                Write(r.IsMailingAddress ? "checked" : "");
                WriteLiteral(" />\r\n                    <label class=\"form-check-label\"");
                BeginWriteAttribute("for", " for=\"", 3911, "\"", 3931, 2);
                WriteAttributeValue("", 3917, "addrMailing_", 3917, 12, true);
                WriteAttributeValue("", 3929, k, 3929, 2, false);
                EndWriteAttribute();
                WriteLiteral(">Mailing</label>\r\n                </div>\r\n                <button type=\"button\" class=\"btn btn-sm btn-outline-danger ms-auto addr-remove\" title=\"Remove address\"><i class=\"fas fa-times\"></i> Remove</button>\r\n            </div>\r\n            <div class=\"row g-2\">\r\n                <div class=\"col-md-6\"><input type=\"text\"");
                BeginWriteAttribute("name", " name=\"", 4250, "\"", 4273, 4);
                WriteAttributeValue("", 4257, name, 4257, 6, false);
                WriteAttributeValue("", 4261, "[", 4261, 1, true);
                WriteAttributeValue("", 4262, k, 4262, 2, false);
                WriteAttributeValue("", 4264, "].Address", 4264, 9, true);
                EndWriteAttribute();
                BeginWriteAttribute("value", " value=\"", 4274, "\"", 4292, 1);
                WriteAttributeValue("", 4282, r.Address, 4282, 10, false);
                EndWriteAttribute();
                WriteLiteral(" maxlength=\"200\" class=\"form-control\" placeholder=\"Street address\" aria-label=\"Street address\" /></div>\r\n                <div class=\"col-md-6\"><input type=\"text\"");
                BeginWriteAttribute("name", " name=\"", 4454, "\"", 4478, 4);
                WriteAttributeValue("", 4461, name, 4461, 6, false);
                WriteAttributeValue("", 4465, "[", 4465, 1, true);
                WriteAttributeValue("", 4466, k, 4466, 2, false);
                WriteAttributeValue("", 4468, "].Address2", 4468, 10, true);
                EndWriteAttribute();
                BeginWriteAttribute("value", " value=\"", 4479, "\"", 4498, 1);
                WriteAttributeValue("", 4487, r.Address2, 4487, 11, false);
                EndWriteAttribute();
                WriteLiteral(" maxlength=\"200\" class=\"form-control\" placeholder=\"Apt, suite, etc. (optional)\" aria-label=\"Address line 2\" /></div>\r\n                <div class=\"col-md-5\"><input type=\"text\"");
                BeginWriteAttribute("name", " name=\"", 4673, "\"", 4693, 4);
                WriteAttributeValue("", 4680, name, 4680, 6, false);
                WriteAttributeValue("", 4684, "[", 4684, 1, true);
                WriteAttributeValue("", 4685, k, 4685, 2, false);
                WriteAttributeValue("", 4687, "].City", 4687, 6, true);
                EndWriteAttribute();
                BeginWriteAttribute("value", " value=\"", 4694, "\"", 4709, 1);
                WriteAttributeValue("", 4702, r.City, 4702, 7, false);
                EndWriteAttribute();
                WriteLiteral(" maxlength=\"100\" class=\"form-control\" placeholder=\"City\" aria-label=\"City\" /></div>\r\n                <div class=\"col-md-4\"><select");
                BeginWriteAttribute("name", " name=\"", 4840, "\"", 4861, 4);
                WriteAttributeValue("", 4847, name, 4847, 6, false);
                WriteAttributeValue("", 4851, "[", 4851, 1, true);
                WriteAttributeValue("", 4852, k, 4852, 2, false);
                WriteAttributeValue("", 4854, "].State", 4854, 7, true);
                EndWriteAttribute();
                WriteLiteral(" class=\"form-select\" aria-label=\"State\">");
                // StateOptions marks r.State as selected. Html.Raw writes its string unchanged, so
                // all HTML encoding of the option text and values is done inside StateOptions.
                Write(Html.Raw(StateOptions(r.State)));
                WriteLiteral("</select></div>\r\n                <div class=\"col-md-3\"><input type=\"text\"");
                BeginWriteAttribute("name", " name=\"", 5007, "\"", 5033, 4);
                WriteAttributeValue("", 5014, name, 5014, 6, false);
                WriteAttributeValue("", 5018, "[", 5018, 1, true);
                WriteAttributeValue("", 5019, k, 5019, 2, false);
                WriteAttributeValue("", 5021, "].PostalCode", 5021, 12, true);
                EndWriteAttribute();
                BeginWriteAttribute("value", " value=\"", 5034, "\"", 5055, 1);
                WriteAttributeValue("", 5042, r.PostalCode, 5042, 13, false);
                EndWriteAttribute();
                WriteLiteral(" maxlength=\"20\" class=\"form-control\" placeholder=\"ZIP\" aria-label=\"ZIP/Postal code\" /></div>\r\n                <input type=\"hidden\"");
                BeginWriteAttribute("name", " name=\"", 5186, "\"", 5209, 4);
                WriteAttributeValue("", 5193, name, 5193, 6, false);
                WriteAttributeValue("", 5197, "[", 5197, 1, true);
                WriteAttributeValue("", 5198, k, 5198, 2, false);
                WriteAttributeValue("", 5200, "].Country", 5200, 9, true);
                EndWriteAttribute();
                BeginWriteAttribute("value", " value=\"", 5210, "\"", 5228, 1);
                // Country has no visible input; this hidden field sends an existing row's value
                // back on submit, and the template row sends it empty.
                WriteAttributeValue("", 5218, r.Country, 5218, 10, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n            </div>\r\n        </div>\r\n");
            }
            // Browsers do not render the contents of a template element; the script copies its
            // innerHTML and replaces every __k__ with the new row's key.
            WriteLiteral(@"
    <button type=""button"" class=""btn btn-sm btn-outline-primary"" id=""addAddressRow""><i class=""fas fa-plus""></i> Add address</button>

    <template id=""customerAddressRowTemplate"">
        <div class=""customer-address-row"" data-key=""__k__"">
            <input type=""hidden""");
            BeginWriteAttribute("name", " name=\"", 5556, "\"", 5573, 2);
            WriteAttributeValue("", 5563, name, 5563, 6, false);
            WriteAttributeValue("", 5567, ".Index", 5567, 6, true);
            EndWriteAttribute();
            WriteLiteral(" value=\"__k__\" />\r\n            <input type=\"hidden\"");
            BeginWriteAttribute("name", " name=\"", 5625, "\"", 5646, 2);
            WriteAttributeValue("", 5632, name, 5632, 6, false);
            WriteAttributeValue("", 5636, "[__k__].Id", 5636, 10, true);
            EndWriteAttribute();
            // An empty Id marks a template row as new, so removing it needs no confirmation.
            BeginWriteAttribute("value", " value=\"", 5647, "\"", 5655, 0);
            EndWriteAttribute();
            WriteLiteral(" />\r\n            <input type=\"hidden\"");
            BeginWriteAttribute("name", " name=\"", 5693, "\"", 5721, 2);
            WriteAttributeValue("", 5700, name, 5700, 6, false);
            WriteAttributeValue("", 5704, "[__k__].IsPrimary", 5704, 17, true);
            EndWriteAttribute();
            // Template rows start with IsPrimary "false"; syncPrimary runs right after a row is
            // inserted and corrects the value if that row ends up primary.
            WriteLiteral(" value=\"false\" class=\"addr-primary-value\" />\r\n            <div class=\"d-flex flex-wrap align-items-center gap-3 mb-2\">\r\n                <input type=\"text\"");
            BeginWriteAttribute("name", " name=\"", 5876, "\"", 5899, 2);
            WriteAttributeValue("", 5883, name, 5883, 6, false);
            WriteAttributeValue("", 5887, "[__k__].Name", 5887, 12, true);
            EndWriteAttribute();
            WriteLiteral(" maxlength=\"100\" class=\"form-control form-control-sm\" style=\"max-width: 16rem\" placeholder=\"Label (e.g. Home, Rental 1)\" aria-label=\"Address label\" />\r\n                <div class=\"form-check mb-0\">\r\n                    <input type=\"radio\" class=\"form-check-input addr-primary\" name=\"AddressRowsPrimary\" id=\"addrPrimary___k__\" />\r\n                    <label class=\"form-check-label\" for=\"addrPrimary___k__\">Primary</label>\r\n                </div>\r\n                <div class=\"form-check mb-0\">\r\n                    <input type=\"checkbox\" class=\"form-check-input addr-mailing\"");
            BeginWriteAttribute("name", " name=\"", 6474, "\"", 6509, 2);
            WriteAttributeValue("", 6481, name, 6481, 6, false);
            WriteAttributeValue("", 6485, "[__k__].IsMailingAddress", 6485, 24, true);
            EndWriteAttribute();
            WriteLiteral(" value=\"true\" id=\"addrMailing___k__\" />\r\n                    <label class=\"form-check-label\" for=\"addrMailing___k__\">Mailing</label>\r\n                </div>\r\n                <button type=\"button\" class=\"btn btn-sm btn-outline-danger ms-auto addr-remove\" title=\"Remove address\"><i class=\"fas fa-times\"></i> Remove</button>\r\n            </div>\r\n            <div class=\"row g-2\">\r\n                <div class=\"col-md-6\"><input type=\"text\"");
            BeginWriteAttribute("name", " name=\"", 6944, "\"", 6970, 2);
            WriteAttributeValue("", 6951, name, 6951, 6, false);
            WriteAttributeValue("", 6955, "[__k__].Address", 6955, 15, true);
            EndWriteAttribute();
            WriteLiteral(" maxlength=\"200\" class=\"form-control\" placeholder=\"Street address\" aria-label=\"Street address\" /></div>\r\n                <div class=\"col-md-6\"><input type=\"text\"");
            BeginWriteAttribute("name", " name=\"", 7132, "\"", 7159, 2);
            WriteAttributeValue("", 7139, name, 7139, 6, false);
            WriteAttributeValue("", 7143, "[__k__].Address2", 7143, 16, true);
            EndWriteAttribute();
            WriteLiteral(" maxlength=\"200\" class=\"form-control\" placeholder=\"Apt, suite, etc. (optional)\" aria-label=\"Address line 2\" /></div>\r\n                <div class=\"col-md-5\"><input type=\"text\"");
            BeginWriteAttribute("name", " name=\"", 7334, "\"", 7357, 2);
            WriteAttributeValue("", 7341, name, 7341, 6, false);
            WriteAttributeValue("", 7345, "[__k__].City", 7345, 12, true);
            EndWriteAttribute();
            WriteLiteral(" maxlength=\"100\" class=\"form-control\" placeholder=\"City\" aria-label=\"City\" /></div>\r\n                <div class=\"col-md-4\"><select");
            BeginWriteAttribute("name", " name=\"", 7488, "\"", 7512, 2);
            WriteAttributeValue("", 7495, name, 7495, 6, false);
            WriteAttributeValue("", 7499, "[__k__].State", 7499, 13, true);
            EndWriteAttribute();
            WriteLiteral(" class=\"form-select\" aria-label=\"State\">");
            // With null selected, the template's dropdown preselects whichever items in
            // Model.States have Selected set.
            Write(Html.Raw(StateOptions(null)));
            WriteLiteral("</select></div>\r\n                <div class=\"col-md-3\"><input type=\"text\"");
            BeginWriteAttribute("name", " name=\"", 7655, "\"", 7684, 2);
            WriteAttributeValue("", 7662, name, 7662, 6, false);
            WriteAttributeValue("", 7666, "[__k__].PostalCode", 7666, 18, true);
            EndWriteAttribute();
            WriteLiteral(" maxlength=\"20\" class=\"form-control\" placeholder=\"ZIP\" aria-label=\"ZIP/Postal code\" /></div>\r\n                <input type=\"hidden\"");
            BeginWriteAttribute("name", " name=\"", 7815, "\"", 7841, 2);
            WriteAttributeValue("", 7822, name, 7822, 6, false);
            WriteAttributeValue("", 7826, "[__k__].Country", 7826, 15, true);
            EndWriteAttribute();
            BeginWriteAttribute("value", " value=\"", 7842, "\"", 7850, 0);
            EndWriteAttribute();
            // next starts at the number of rows rendered by the server. With two server rows, the
            // first added row is n2 and the next n3; removing a row does not lower next, so a key
            // is not reused. syncPrimary checks the first row's radio when none is checked, then
            // copies each radio's state into its hidden field and toggles is-primary. Example:
            // removing the primary row out of three makes the remaining first row primary.
            WriteLiteral(" />\r\n            </div>\r\n        </div>\r\n    </template>\r\n</div>\r\n\r\n<script>\r\n    (function () {\r\n        var root = document.getElementById(\'customerAddressRows\');\r\n        if (!root) return;\r\n        var next = root.querySelectorAll(\'.customer-address-row\').length;\r\n\r\n        function syncPrimary() {\r\n            var rows = root.querySelectorAll(\'.customer-address-row\');\r\n            var anyChecked = Array.prototype.some.call(rows, function (r) { return r.querySelector(\'.addr-primary\').checked; });\r\n            if (!anyChecked && rows.length) rows[0].querySelector(\'.addr-primary\').checked = true;\r\n            Array.prototype.forEach.call(rows, function (r) {\r\n                var on = r.querySelector(\'.addr-primary\').checked;\r\n                r.querySelector(\'.addr-primary-value\').value = on ? \'true\' : \'false\';\r\n                r.classList.toggle(\'is");
            // Checking a mailing box unchecks all the others, while unchecking one leaves no
            // mailing row. closest() lets a click on the icon inside a Remove button count as a
            // click on the button. Confirmation is asked only for rows whose Id field is
            // non-empty.
            WriteLiteral("-primary\', on);\r\n            });\r\n        }\r\n\r\n        root.addEventListener(\'change\', function (e) {\r\n            if (e.target.classList.contains(\'addr-primary\')) syncPrimary();\r\n            if (e.target.classList.contains(\'addr-mailing\') && e.target.checked) {\r\n                Array.prototype.forEach.call(root.querySelectorAll(\'.addr-mailing\'), function (c) { if (c !== e.target) c.checked = false; });\r\n            }\r\n        });\r\n\r\n        root.addEventListener(\'click\', function (e) {\r\n            var btn = e.target.closest(\'.addr-remove\');\r\n            if (!btn) return;\r\n            var row = btn.closest(\'.customer-address-row\');\r\n            var hasId = row.querySelector(\'input[name$=\"].Id\"]\').value;\r\n            if (hasId && !confirm(\'Remove this address? Jobs that already use it keep it.\')) return;\r\n            row.remove");
            // Inserting before this (the add button) places new rows after the existing ones and
            // inside root, so the delegated change and click handlers already cover them. The
            // syncPrimary call makes a row added to an empty list primary, and the final call on
            // load brings the hidden fields and classes in line with the checked radios.
            WriteLiteral(@"();
            syncPrimary();
        });

        document.getElementById('addAddressRow').addEventListener('click', function () {
            var key = 'n' + (next++);
            var html = document.getElementById('customerAddressRowTemplate').innerHTML.replace(/__k__/g, key);
            var holder = document.createElement('div');
            holder.innerHTML = html.trim();
            root.insertBefore(holder.firstChild, this);
            syncPrimary();
        });

        syncPrimary();
    })();
</script>
");
        }
        #pragma warning restore 1998

        /// <summary>
        /// Builds the option elements for one state dropdown from Model.States, selecting the entry
        /// that matches selected, or the items flagged Selected when selected is null or empty.
        /// </summary>
        private string StateOptions(string selected)
        {
            var sb = new StringBuilder();
            var matched = false;
            foreach (var item in Model.States)
            {
                // The comparison ignores case, so a stored "ny" selects the item whose value is
                // "NY".
                var isSelected = !string.IsNullOrEmpty(selected) && string.Equals(item.Value, selected, StringComparison.OrdinalIgnoreCase);
                matched |= isSelected;
                // Values and text are HTML-encoded here because the caller writes the result with
                // Html.Raw.
                sb.Append("<option value=\"").Append(WebUtility.HtmlEncode(item.Value)).Append('"').Append(isSelected || (string.IsNullOrEmpty(selected) && item.Selected) ? " selected" : "").Append('>').Append(WebUtility.HtmlEncode(item.Text)).Append("</option>");
            }
            // A stored value missing from the list is appended as one extra selected option, so it
            // stays selected and is posted back unchanged. Example: "ZZ" with no such item gives a
            // final option ZZ; an empty States list with "TX" yields just the TX option.
            if (!matched && !string.IsNullOrEmpty(selected))
            {
                var encoded = WebUtility.HtmlEncode(selected);
                sb.Append("<option value=\"").Append(encoded).Append("\" selected>").Append(encoded).Append("</option>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// The framework sets the injected properties when the page is activated, before
        /// ExecuteAsync runs; the default! initializers only satisfy nullable checks until then.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        /// <summary>
        /// Typed HTML helper for the page model; this page uses it through Html.Raw to write the
        /// strings built by StateOptions.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Flex.ViewModels.CustomerAddressRowsModel> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591

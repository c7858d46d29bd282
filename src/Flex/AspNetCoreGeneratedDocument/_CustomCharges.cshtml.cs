/*
 * Renders the custom charges card on a job's details page from a CustomChargesViewModel, writing
 * its HTML in a single top-to-bottom pass through ExecuteAsync. Two model values drive almost
 * every branch. CanEditCharges decides whether the Add Charge button, the Actions column and the
 * per-line controls appear. BilledLineIds marks which charges are locked. An unbilled charge in an
 * editable view gets a price input and discount and delete buttons wired to the client-side
 * functions openLineDiscountModal and confirmDeleteLine, while billed or read-only lines show only
 * the effective price.
 */
namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "/Users/melnovel/code/flex/Flex/Views/_ViewImports.cshtml"
using Flex;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/Users/melnovel/code/flex/Flex/Views/_ViewImports.cshtml"
using Flex.Models;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "/Users/melnovel/code/flex/Flex/Views/_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "/Users/melnovel/code/flex/Flex/Views/_ViewImports.cshtml"
using Flex.Services;

#line default
#line hidden
#nullable disable
#nullable restore
#line 6 "/Users/melnovel/code/flex/Flex/Views/_ViewImports.cshtml"
using Flex.ViewModels;

#line default
#line hidden
#nullable disable
    // Razor page typed to CustomChargesViewModel, so Model inside ExecuteAsync exposes
    // CanEditCharges, BilledLineIds, CustomCharges and TotalCharges; the Identifier metadata
    // records the view path it answers to.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Jobs/Details/_CustomCharges.cshtml")]
    #nullable restore
    internal sealed class Views_Jobs_Details__CustomCharges : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<Flex.ViewModels.Jobs.Details.CustomChargesViewModel>
    #nullable disable
    {
#pragma warning disable 1998
        public override async Task ExecuteAsync()
        {
            // Opens the card and its header; the header's flex row stays open so the optional Add
            // Charge button can sit beside the title.
            WriteLiteral("\n<div class=\"card mb-3\" id=\"customChargesSection\">\n    <div class=\"card-header bg-warning text-dark\">\n        <div class=\"d-flex justify-content-between align-items-center\">\n            <h5 class=\"mb-0\">\n                <i class=\"fas fa-dollar-sign\"></i> Custom Charges\n            </h5>\n");
#nullable restore
#line 13 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
             // Only users who can edit charges get the Add Charge button, which opens the element
             // with id addCustomChargeModal through Bootstrap's data attributes.
             if (Model.CanEditCharges)
            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                <button type=\"button\" class=\"btn btn-sm btn-light\" data-bs-toggle=\"modal\" data-bs-target=\"#addCustomChargeModal\">\n                    <i class=\"fas fa-plus\"></i> Add Charge\n                </button>\n");
#nullable restore
#line 17 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
            }

#line default
#line hidden
#nullable disable

            // Closes the header row and opens a body with no padding so the table or notice sits
            // flush against the card edges.
            WriteLiteral("        </div>\n    </div>\n    <div class=\"card-body p-0\">\n");
#nullable restore
#line 21 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
         // Shows the lock notice only when some billed id matches a charge in this list, because
         // BilledLineIds may also hold ids of other lines; with billed ids {5, 9} and charge ids
         // {3, 9} the notice appears, but with charge ids {3} alone it does not.
         if (Model.BilledLineIds.Any(id => Model.CustomCharges.Any(c => c.Id == id)))
        {

#line default
#line hidden
#nullable disable

            WriteLiteral("            <div class=\"alert alert-info small py-2 px-3 mb-0 rounded-0 border-0 border-bottom\">\n                <i class=\"fas fa-lock me-1\"></i>\n                Charges marked with a lock have been billed on an invoice and can no longer be\n                changed here. To refund one, use <strong>Return Items</strong>. To add another\n                charge, use <strong>Add Charge</strong> — it will appear as a new, editable line\n                that gets billed with the next payment you take.\n            </div>\n");
#nullable restore
#line 30 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
        }

#line default
#line hidden
#nullable disable

#nullable restore
#line 31 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
         // An empty charge list falls through to the placeholder text in the else branch instead
         // of an empty table.
         if (Model.CustomCharges.Any())
        {

#line default
#line hidden
#nullable disable

            WriteLiteral("            <div class=\"table-responsive\">\n                <table class=\"table table-hover mb-0\">\n                    <thead>\n                        <tr>\n                            <th>Description</th>\n");
                WriteLiteral("                            <th class=\"text-end\" style=\"width: 150px;\">Price</th>\n");
#nullable restore
#line 40 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                             // The Actions header uses the same CanEditCharges test as the per-row
                             // actions cell and the footer's blank cell; all three must change
                             // together or the columns stop lining up.
                             if (Model.CanEditCharges)
                            {

#line default
#line hidden
#nullable disable

                WriteLiteral("                                <th class=\"text-center text-nowrap\" style=\"width: 110px;\">Actions</th>\n");
#nullable restore
#line 42 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                            }

#line default
#line hidden
#nullable disable

            WriteLiteral("                        </tr>\n                    </thead>\n                    <tbody>\n");
#nullable restore
#line 46 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                         // One table row per charge, in the order CustomCharges yields them.
                         foreach (var charge in Model.CustomCharges)
                        {

#line default
#line hidden
#nullable disable

            // The row carries the charge id in data-charge-id so client script can locate the row
            // for a given charge.
            WriteLiteral("                            <tr data-charge-id=\"");
#nullable restore
#line 48 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                          Write(charge.Id);

#line default
#line hidden
#nullable disable

            WriteLiteral("\">\n                                <td>\n                                    <strong>");
#nullable restore
#line 50 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                       // Write HTML-encodes the name, so markup characters in a
                                       // charge name show as text.
                                       Write(charge.Name);

#line default
#line hidden
#nullable disable

            WriteLiteral("</strong>\n");
#nullable restore
#line 51 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                     // Both null and empty descriptions skip the muted second
                                     // line.
                                     if (!string.IsNullOrEmpty(charge.Description))
                                    {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                        <br /><small class=\"text-muted\">");
#nullable restore
#line 53 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                                                  Write(charge.Description);

#line default
#line hidden
#nullable disable

            WriteLiteral("</small>\n");
#nullable restore
#line 54 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                    }

#line default
#line hidden
#nullable disable

            WriteLiteral("                                </td>\n");
#nullable restore
#line 56 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                 // A line counts as discounted when either the percentage or the
                                 // fixed amount is above zero; zero or negative values in both
                                 // count as no discount, and isBilled is a plain membership test
                                 // against BilledLineIds.
                                 var hasDiscount = charge.DiscountPercent > 0 || charge.DiscountAmount > 0;
                                var isBilled = Model.BilledLineIds.Contains(charge.Id);
                                // An editable, unbilled charge gets an inline price input and a
                                // discount button; billed lines keep the read-only display + lock.

#line default
#line hidden
#nullable disable

#nullable restore
#line 61 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                if (Model.CanEditCharges && !isBilled)
                                {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                    <td class=\"text-end\">\n                                        <div class=\"d-inline-flex align-items-center\" style=\"gap: 2px;\">\n                                            <span class=\"text-muted\">$</span>\n                                            <input type=\"number\" class=\"form-control form-control-sm text-end charge-price-input\"\n                                                   style=\"width: 90px;\" min=\"0\" step=\"0.01\"");
                // The input's value is the undiscounted Price, not EffectivePrice, so editing it
                // changes the base price; F2 always gives two decimals, turning 12.5 into "12.50".
                BeginWriteAttribute("value", "\n                                                   value=\"", 3875, "\"", 3962, 1);
#nullable restore
#line 67 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
WriteAttributeValue("", 3934, charge.Price.ToString("F2"), 3934, 28, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                // data-current repeats the same two-decimal price; unlike the input's value, this
                // attribute does not change as the user types, so it keeps the price as rendered.
                WriteLiteral(" data-current=\"");
#nullable restore
#line 67 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                                                                                                                    Write(charge.Price.ToString("F2"));

#line default
#line hidden
#nullable disable
                WriteLiteral("\">\n                                        </div>\n");
#nullable restore
#line 69 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                         // Editable discounted lines get a breakdown under the
                                         // input; the read-only branch shows only the word
                                         // "discounted".
                                         if (hasDiscount)
                                        {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                            <div class=\"small text-danger line-discount-tag\">\n                                                ");
#nullable restore
#line 71 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                           // The 0.## format drops trailing zeros, so a percentage
                                           // of 15 shows as "−15%" and 12.5 as "−12.5%".
                                           Write(charge.DiscountPercent > 0 ? $"−{charge.DiscountPercent:0.##}%" : "");

#line default
#line hidden
#nullable disable
#nullable restore
#line 71 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                                                                                                 // Adds a separating space only when both a
                                                                                                                 // percentage and a fixed amount are present.
                                                                                                                 Write(charge.DiscountPercent > 0 && charge.DiscountAmount > 0 ? " " : "");

#line default
#line hidden
#nullable disable
#nullable restore
#line 71 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                                                                                                                                        // The fixed amount uses the current culture's
                                                                                                                                                        // currency format, for example "−$5.00" under en-US.
                                                                                                                                                        Write(charge.DiscountAmount > 0 ? $"−{charge.DiscountAmount:C}" : "");

#line default
#line hidden
#nullable disable

            WriteLiteral(" off &rarr; ");
#nullable restore
#line 71 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                                                                                                                                                                                                                                             // Finishes the tag with the resulting price, so a
                                                                                                                                                                                                                                                             // 10% discount with no fixed amount renders like
                                                                                                                                                                                                                                                             // "−10% off → $45.00".
                                                                                                                                                                                                                                                             Write(charge.EffectivePrice.ToString("C"));

#line default
#line hidden
#nullable disable

            WriteLiteral("\n                                            </div>\n");
#nullable restore
#line 73 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                        }

#line default
#line hidden
#nullable disable

            WriteLiteral("                                    </td>\n");
#nullable restore
#line 75 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                }
                                else
                                {

#line default
#line hidden
#nullable disable

            // Billed lines, and every line when editing is off, show the effective price as plain
            // currency text with no input.
            WriteLiteral("                                    <td class=\"text-end\">\n                                        ");
#nullable restore
#line 78 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                   Write(charge.EffectivePrice.ToString("C"));

#line default
#line hidden
#nullable disable

            WriteLiteral("\n");
#nullable restore
#line 79 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                         // Only billed lines get the lock icon; its title explains
                                         // that the change must go through Return Items.
                                         if (isBilled)
                                        {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                            <i class=\"fas fa-lock fa-xs text-muted ms-1\"\n                                               data-bs-toggle=\"tooltip\"\n                                               title=\"Billed on a finalized invoice — use Return Items to change it\"></i>\n");
#nullable restore
#line 83 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                        }

#line default
#line hidden
#nullable disable
#nullable restore
#line 84 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                         // Read-only discounted lines get a short "discounted" tag
                                         // rather than the percentage and amount breakdown.
                                         if (hasDiscount)
                                        {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                            <div class=\"small text-danger line-discount-tag\">discounted</div>\n");
#nullable restore
#line 86 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                        }

#line default
#line hidden
#nullable disable

            WriteLiteral("                                    </td>\n");
#nullable restore
#line 88 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                }

#line default
#line hidden
#nullable disable

#nullable restore
#line 89 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                // With editing on, every row gets an actions cell, even billed
                                // rows where it stays empty, so the column count matches the
                                // header.
                                if (Model.CanEditCharges)
                                {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                    <td class=\"text-center text-nowrap\">\n");
#nullable restore
#line 91 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                         // Discount and delete buttons appear only on unbilled
                                         // lines, in step with the lock rule above.
                                         if (!isBilled)
                                        {
                                            // Discount icon: highlighted (red) when a line discount is
                                            // applied.

#line default
#line hidden
#nullable disable

            WriteLiteral("                                            <button type=\"button\"");
                // The discount button turns red (btn-danger) when a discount is applied and stays
                // outlined otherwise.
                BeginWriteAttribute("class", " class=\"", 6030, "\"", 6133, 5);
                WriteAttributeValue("", 6038, "btn", 6038, 3, true);
                WriteAttributeValue(" ", 6041, "btn-sm", 6042, 7, true);
                WriteAttributeValue(" ", 6048, 
#nullable restore
#line 95 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                                                    hasDiscount ? "btn-danger" : "btn-outline-secondary"

#line default
#line hidden
#nullable disable
                , 6049, 61, false);
                WriteAttributeValue(" ", 6110, "me-1", 6111, 5, true);
                WriteAttributeValue(" ", 6115, "line-discount-btn", 6116, 18, true);
                EndWriteAttribute();
                // Builds an onclick like openLineDiscountModal('charge', 7, 10, 0), passing the
                // line type, charge id, current percentage and current fixed amount so the modal
                // can open pre-filled.
                BeginWriteAttribute("onclick", "\n                                                    onclick=\"", 6134, "\"", 6288, 7);
                WriteAttributeValue("", 6196, "openLineDiscountModal(\'charge\',", 6196, 31, true);
                WriteAttributeValue(" ", 6227, 
#nullable restore
#line 96 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                                                                                              charge.Id

#line default
#line hidden
#nullable disable
                , 6228, 10, false);
                WriteAttributeValue("", 6238, ",", 6238, 1, true);
                WriteAttributeValue(" ", 6239, 
#nullable restore
#line 96 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                                                                                                          charge.DiscountPercent

#line default
#line hidden
#nullable disable
                , 6240, 23, false);
                WriteAttributeValue("", 6263, ",", 6263, 1, true);
                WriteAttributeValue(" ", 6264, 
#nullable restore
#line 96 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                                                                                                                                          charge.DiscountAmount

#line default
#line hidden
#nullable disable
                , 6265, 22, false);
                WriteAttributeValue("", 6287, ")", 6287, 1, true);
                EndWriteAttribute();
                // The tooltip text switches between editing and adding a discount on the same
                // hasDiscount test that colours the button.
                BeginWriteAttribute("title", "\n                                                    title=\"", 6289, "\"", 6404, 1);
#nullable restore
#line 98 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
WriteAttributeValue("", 6349, hasDiscount ? "Edit discount" : "Add discount", 6349, 55, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(">\n                                                <i class=\"fas fa-percent\"></i>\n                                            </button>\n                                            <button type=\"button\" class=\"btn btn-sm btn-danger\"");
                // Builds confirmDeleteLine('charge', id, 'name'); the name is JavaScript-encoded
                // before it goes between the single quotes, so quotes or backslashes in it cannot
                // end the string, and the attribute write then HTML-encodes the result.
                BeginWriteAttribute("onclick", "\n                                                    onclick=\"", 6635, "\"", 6801, 6);
                WriteAttributeValue("", 6697, "confirmDeleteLine(\'charge\',", 6697, 27, true);
                WriteAttributeValue(" ", 6724, 
#nullable restore
#line 101 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                                                                                                             charge.Id

#line default
#line hidden
#nullable disable
                , 6725, 10, false);
                WriteAttributeValue("", 6735, ",", 6735, 1, true);
                WriteAttributeValue(" ", 6736, "\'", 6737, 2, true);
                // The "this charge" fallback applies only when Name is null; an empty name is
                // passed as an empty string.
                WriteAttributeValue("", 6738, 
#nullable restore
#line 101 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                                                                                                               global::System.Text.Encodings.Web.JavaScriptEncoder.Default.Encode(charge.Name ?? "this charge")

#line default
#line hidden
#nullable disable
                , 6738, 61, false);
                WriteAttributeValue("", 6799, "\')", 6799, 2, true);
                EndWriteAttribute();
                WriteLiteral("\n                                                    title=\"Delete charge\">\n                                                <i class=\"fas fa-trash\"></i>\n                                            </button>\n");
#nullable restore
#line 104 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                        }

#line default
#line hidden
#nullable disable

            WriteLiteral("                                    </td>\n");
#nullable restore
#line 106 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                }

#line default
#line hidden
#nullable disable

            WriteLiteral("                            </tr>\n");
#nullable restore
#line 108 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                        }

#line default
#line hidden
#nullable disable

            // The footer with the total is rendered but hidden by inline display: none, so the
            // total sits in the markup without being shown.
            WriteLiteral("                    </tbody>\n                    <tfoot style=\"display: none;\">\n                        <tr class=\"table-light\">\n                            <th>Total Custom Charges:</th>\n                            <th class=\"text-end\">");
#nullable restore
#line 112 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                                           // TotalCharges comes straight from the model and is
                                           // only formatted here as currency.
                                           Write(Model.TotalCharges.ToString("C"));

#line default
#line hidden
#nullable disable

            WriteLiteral("</th>\n");
#nullable restore
#line 113 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                             // The blank footer cell keeps the footer as wide as the header when
                             // the Actions column is present.
                             if (Model.CanEditCharges)
                            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                <th></th>\n");
#nullable restore
#line 115 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
                            }

#line default
#line hidden
#nullable disable

            WriteLiteral("                        </tr>\n                    </tfoot>\n                </table>\n            </div>\n");
#nullable restore
#line 119 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
        }
        else
        {

#line default
#line hidden
#nullable disable

            // Placeholder shown instead of the table when there are no custom charges.
            WriteLiteral("            <div class=\"p-4 text-center text-muted\">\n                <i class=\"fas fa-dollar-sign fa-3x mb-3\"></i>\n                <p>No custom charges added.</p>\n            </div>\n");
#nullable restore
#line 125 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomCharges.cshtml"
        }

#line default
#line hidden
#nullable disable

            // Closes the card body and the card opened at the start.
            WriteLiteral("    </div>\n</div>\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// These RazorInject properties are filled in by the framework when the page is activated,
        /// before ExecuteAsync runs; this view reads none of them directly.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Flex.ViewModels.Jobs.Details.CustomChargesViewModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591

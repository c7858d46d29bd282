/*
 * Renders the Bulk Edit Pricing dialog as fixed Bootstrap modal markup, with no model data and no
 * server-side logic. ExecuteAsync writes the whole dialog as an ordered series of literal chunks.
 * The dialog holds cost and customer-price inputs, a collapsible card for pushing prices to
 * existing inventory with an opt-in overwrite checkbox, hidden validation and result alerts, and
 * an Update Pricing button. Browser-side behaviour hangs on the element ids and the two inline
 * handler names written here, which the page's scripts must supply.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Antiforgery;
    using Microsoft.AspNetCore.Authentication;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Routing;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.AspNetCore.Components.Web.Virtualization;
    using Microsoft.AspNetCore.Diagnostics;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Http.Features;
    using Microsoft.AspNetCore.Identity;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.ModelBinding;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Routing;
    using Microsoft.AspNetCore.Mvc.TagHelpers;

    /// <summary>
    /// The Identifier metadata ties this class to the view path
    /// /Views/Items/_BulkEditPricingModal.cshtml, so changing that string changes which view lookup
    /// resolves to this page.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Items/_BulkEditPricingModal.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Items__BulkEditPricingModal : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// The method is async only to satisfy the RazorPage contract and never awaits, which is
        /// why warning 1998 is suppressed around it; each Write call appends to the response in
        /// order.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The markup is one continuous stream split across chunks, sometimes mid-attribute as
            // in "cla" + "ss", so the chunks must stay together and in this order to form valid
            // HTML. The selected-count span starts at 0 and the loading spinner starts hidden with
            // d-none, so both depend on client script to change them. Both number inputs allow
            // zero and cent steps, for example 12.34, and a blank value means no change.
            WriteLiteral("<!-- Bulk Edit Pricing Modal -->\n<div class=\"modal fade\" id=\"bulkEditPricingModal\" tabindex=\"-1\" aria-labelledby=\"bulkEditPricingModalLabel\" aria-hidden=\"true\">\n    <div class=\"modal-dialog\">\n        <div class=\"modal-content\">\n            <div class=\"modal-header\">\n                <h5 class=\"modal-title\" id=\"bulkEditPricingModalLabel\">\n                    <i class=\"fas fa-tags me-2\"></i>Bulk Edit Pricing\n                </h5>\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\n            </div>\n            <div class=\"modal-body\">\n                <!-- Info alert -->\n                <div class=\"alert alert-info mb-3\" id=\"bulkPricingInfoAlert\">\n                    <i class=\"fas fa-info-circle me-2\"></i>\n                    <span id=\"bulkPricingSelectedCount\">0</span> item(s) selected\n                </div>\n\n                <!-- Loading spinner -->\n                <div id=\"bulkPricingLoading\" class=\"text-center py-3 d-none\">\n                    <span cla" +
"ss=\"spinner-border spinner-border-sm me-2\"></span>Loading pricing info...\n                </div>\n\n                <!-- Pricing inputs -->\n                <div id=\"bulkPricingForm\">\n                    <div class=\"mb-3\">\n                        <label class=\"form-label fw-bold\">Cost to Company</label>\n                        <div class=\"input-group\">\n                            <span class=\"input-group-text\">$</span>\n                            <input type=\"number\" class=\"form-control\" id=\"bulkCostInput\"\n                                   step=\"0.01\" min=\"0\" placeholder=\"Leave blank to skip\">\n                        </div>\n                        <small class=\"text-muted\">Blank = no change</small>\n                    </div>\n\n                    <div class=\"mb-3\">\n                        <label class=\"form-label fw-bold\">Price for Customer</label>\n                        <div class=\"input-group\">\n                            <span class=\"input-group-text\">$</span>\n                            <input type=\"number\"");
            // The checkbox calls event.stopPropagation on click because a click also fires
            // onchange. Without it, the click would bubble to the header's own onclick and call
            // toggleBulkPushOptions a second time, which would undo the first toggle. Clicking the
            // header anywhere else toggles the card only once.
            WriteLiteral(" class=\"form-control\" id=\"bulkPriceInput\"\n                                   step=\"0.01\" min=\"0\" placeholder=\"Leave blank to skip\">\n                        </div>\n                        <small class=\"text-muted\">Blank = no change</small>\n                    </div>\n\n                    <!-- Push to Existing Inventory -->\n                    <div class=\"card mb-3\" id=\"bulkPushCard\">\n                        <div class=\"card-header bg-light d-flex align-items-center\" style=\"cursor: pointer;\"\n                             onclick=\"toggleBulkPushOptions()\">\n                            <div class=\"form-check mb-0\">\n                                <input class=\"form-check-input\" type=\"checkbox\" id=\"bulkPushToExistingCheckbox\"\n                                       onchange=\"toggleBulkPushOptions()\" onclick=\"event.stopPropagation()\">\n                                <label class=\"form-check-label fw-bold\" for=\"bulkPushToExistingCheckbox\">\n                                    Push to Existing Inventory\n                  ");
            // The push-card body and the overwrite section both start hidden with d-none, and
            // their inventory and overwritten counts start at 0. Nothing appears or changes here
            // unless the page's script reveals or fills it. The note about jobsite locations is
            // static text only, and this markup applies no filtering.
            WriteLiteral("              </label>\n                            </div>\n                        </div>\n                        <div class=\"card-body d-none\" id=\"bulkPushCardBody\">\n                            <p class=\"text-muted mb-2\">\n                                <i class=\"fas fa-boxes me-1\"></i>\n                                <span id=\"bulkInventoryCount\">0</span> inventory item(s) across selected templates\n                                <br><small>(excludes items at jobsite locations)</small>\n                            </p>\n\n                            <!-- Overwrite section (hidden unless overwritten items exist) -->\n                            <div id=\"bulkOverwriteSection\" class=\"d-none\">\n                                <div class=\"alert alert-warning mb-2\">\n                                    <i class=\"fas fa-exclamation-triangle me-1\"></i>\n                                    <span id=\"bulkOverwrittenCount\">0</span> inventory item(s) have custom pricing that differs from their template.\n                       ");
            // The overwrite checkbox starts unchecked, so items with custom pricing are left alone
            // unless the user opts in. The validation and result alerts start empty and hidden,
            // and the result alert has no colour class until one is added at runtime.
            WriteLiteral(@"         </div>
                                <div class=""form-check"">
                                    <input class=""form-check-input"" type=""checkbox"" id=""bulkOverwriteCustomCheckbox"">
                                    <label class=""form-check-label"" for=""bulkOverwriteCustomCheckbox"">
                                        Also overwrite items with custom pricing
                                    </label>
                                </div>
                            </div>
                        </div>
                    </div>
                </div>

                <!-- Validation message -->
                <div id=""bulkPricingValidation"" class=""alert alert-danger d-none""></div>

                <!-- Result message -->
                <div id=""bulkPricingResult"" class=""alert d-none""></div>
            </div>
            <div class=""modal-footer"">
                <button type=""button"" class=""btn btn-secondary"" data-bs-dismiss=""modal"">Cancel</button>
                <button type=""button"" cl");
            // executeBulkPricingUpdate must exist as a global function on the hosting page, or
            // clicking Update Pricing raises a script error. The Cancel button closes the modal
            // through Bootstrap's data-bs-dismiss and needs no handler.
            WriteLiteral("ass=\"btn btn-primary\" id=\"bulkUpdatePricingBtn\" onclick=\"executeBulkPricingUpdate()\">\n                    <i class=\"fas fa-save me-1\"></i> Update Pricing\n                </button>\n            </div>\n        </div>\n    </div>\n</div>\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// RazorInject marks these properties for the framework to set when the page is activated,
        /// before ExecuteAsync runs. The default! initializer only silences nullable warnings and
        /// gives no working value.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        /// <summary>
        /// The page's Url helper is set by injection at activation, like the other RazorInject
        /// properties here.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        /// <summary>
        /// The view component helper is set by injection at activation.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        /// <summary>
        /// The JSON helper is set by injection at activation.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        /// <summary>
        /// The HTML helper is typed to dynamic to match RazorPage&lt;dynamic&gt;, since this page
        /// declares no model type.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591

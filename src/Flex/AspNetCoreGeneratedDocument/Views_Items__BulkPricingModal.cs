#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using System;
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

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Items/_BulkPricingModal.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Items__BulkPricingModal : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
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
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper;
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral(@"
<style>
    #bulkPricingModal .modal-dialog {
        max-width: min(1500px, 96vw);
    }

    #bulkPricingModal .bp-body {
        display: flex;
        gap: 1rem;
        height: 78vh;
    }

    #bulkPricingModal .bp-left,
    #bulkPricingModal .bp-right {
        width: 250px;
        min-width: 250px;
        overflow-y: auto;
    }

    #bulkPricingModal .bp-left { border-right: 1px solid #dee2e6; padding-right: 1rem; }
    #bulkPricingModal .bp-right { border-left: 1px solid #dee2e6; padding-left: 1rem; }

    #bulkPricingModal .bp-center {
        flex: 1;
        overflow: auto;
        min-width: 0;
    }

    #bulkPricingModal .bp-list-item {
        display: flex;
        align-items: center;
        justify-content: space-between;
        gap: 0.4rem;
        padding: 0.4rem 0.6rem;
        border-radius: 0.375rem;
        cursor: pointer;
        margin-bottom: 2px;
    }

    #bulkPricingModal .bp-list-item:hover { background: #e9ecef; }
    #bulkPricingModal .bp-list-item.active { background");
            WriteLiteral(@": #0d6efd; color: #fff; }
    #bulkPricingModal .bp-list-item.active .text-muted { color: rgba(255,255,255,0.75) !important; }
    #bulkPricingModal .bp-list-item .bp-item-name {
        overflow: hidden;
        text-overflow: ellipsis;
        white-space: nowrap;
        flex: 1;
    }
    #bulkPricingModal .bp-list-item .badge { flex-shrink: 0; }
    #bulkPricingModal .bp-section-label { font-size: 0.72rem; letter-spacing: 0.03em; }

    #bulkPricingModal table.bp-grid th,
    #bulkPricingModal table.bp-grid td { vertical-align: middle; white-space: nowrap; }
    #bulkPricingModal table.bp-grid td.bp-name-cell { white-space: normal; min-width: 220px; }
    #bulkPricingModal .bp-price-input { width: 100px; }
    #bulkPricingModal .bp-qty-input { width: 80px; display: inline-block; }
    #bulkPricingModal .bp-calc-cell { color: #0d6efd; font-variant-numeric: tabular-nums; }
    #bulkPricingModal .bp-calc-btn {
        border: none;
        background: none;
        padding: 0 0.2rem;
        color: #6c757d;");
            WriteLiteral(@"
    }
    #bulkPricingModal .bp-calc-btn:hover { color: #0d6efd; }
    #bulkPricingModal .bp-calc-btn.has-calc { color: #0d6efd; }

    /* Browse cards (styled after the Items index grid) */
    #bulkPricingModal .bp-cards {
        display: grid;
        grid-template-columns: repeat(auto-fill, minmax(190px, 1fr));
        gap: 0.75rem;
    }
    #bulkPricingModal .bp-card {
        background: #fff;
        border: 2px solid #495057;
        border-radius: 0.5rem;
        padding: 0.75rem;
        cursor: pointer;
        transition: all 0.15s;
    }
    #bulkPricingModal .bp-card:hover { border-color: #0d6efd; }
    #bulkPricingModal .bp-card.selected {
        border-color: #198754;
        box-shadow: 0 0 0 2px rgba(25, 135, 84, 0.25);
    }
    #bulkPricingModal .bp-card.bp-parent-card { border-style: dashed; cursor: default; }
    #bulkPricingModal .bp-card-name {
        font-weight: 600;
        overflow: hidden;
        display: -webkit-box;
        -webkit-box-orient: vertical;
        -webkit-lin");
            WriteLiteral(@"e-clamp: 3;
        overflow-wrap: break-word;
        margin-bottom: 0.25rem;
    }
    #bulkPricingModal .bp-card-price { color: #198754; font-weight: 500; font-size: 0.9rem; }

    #bulkPricingModal .bp-browse-actions {
        position: sticky;
        bottom: 0;
        background: #fff;
        border-top: 1px solid #dee2e6;
        padding: 0.6rem 0;
        display: flex;
        gap: 0.6rem;
        align-items: center;
    }

    #bulkPricingModal .bp-empty { color: #6c757d; text-align: center; padding: 3rem 1rem; }

    /* Browse results shown underneath the group editor (group stays visible on top) */
    #bulkPricingModal .bp-below-editor {
        border-top: 2px solid #dee2e6;
        margin-top: 1.25rem;
        padding-top: 0.75rem;
    }

    /* Stacked calculation mini-modal */
    #bpCalcModal { z-index: 1080; }
    #bpCalcModal ~ .modal-backdrop { z-index: 1075; }
    #bpCalcModal .bp-calc-eq {
        font-size: 1.3rem;
        font-weight: 600;
        padding-right: 0.5rem;
    }
</sty");
            WriteLiteral(@"le>

<div class=""modal fade"" id=""bulkPricingModal"" tabindex=""-1"" aria-labelledby=""bulkPricingModalLabel"" aria-hidden=""true"">
    <div class=""modal-dialog modal-dialog-scrollable"">
        <div class=""modal-content"">
            <div class=""modal-header"">
                <h5 class=""modal-title"" id=""bulkPricingModalLabel"">
                    <i class=""fas fa-layer-group me-2""></i>Bulk Pricing
                </h5>
                <button type=""button"" class=""btn-close"" data-bs-dismiss=""modal"" aria-label=""Close""></button>
            </div>
            <div class=""modal-body"">
                ");
            Write(Html.AntiForgeryToken());
            WriteLiteral(@"
                <div class=""alert alert-danger d-none"" id=""bpError""></div>
                <div class=""alert alert-success d-none"" id=""bpSuccess""></div>

                <div class=""bp-body"">
                    <!-- LEFT: browse — search + template builders -->
                    <div class=""bp-left"">
                        <h6 class=""text-uppercase text-muted bp-section-label mb-2"">Find Items</h6>
                        <input type=""text"" class=""form-control form-control-sm mb-2"" id=""bpBrowseSearch""
                               placeholder=""Search items..."" autocomplete=""off"" />
                        <h6 class=""text-uppercase text-muted bp-section-label mb-1 mt-3"">Item Templates</h6>
                        <div id=""bpBuilderList""></div>
                    </div>

                    <!-- CENTER: group editor OR browse results -->
                    <div class=""bp-center"">
                        <div class=""bp-empty"" id=""bpEditorEmpty"">
                            <i class=""fas fa-hand-pointer fa");
            WriteLiteral(@"-2x mb-2 d-block""></i>
                            Pick a tier group on the right — or create a new one — then use the
                            left panel to find and add items.
                            <div class=""mt-3 text-start mx-auto"" style=""max-width: 560px; font-size: 0.85rem;"">
                                <strong>How it works:</strong>
                                <ul class=""mb-0 mt-1"">
                                    <li>Each tier is a quantity breakpoint (e.g. 10+) with a price per item.</li>
                                    <li>Quantity 1 always uses the item's regular price (""Base"").</li>
                                    <li>Items in a group share breakpoints, and their quantities
                                        <strong>combine</strong> on a job to reach a tier (mix &amp; match) —
                                        each item still gets its own tier price.</li>
                                    <li>A tier can instead use a <i class=""fas fa-calculator""></i> calc");
            WriteLiteral(@"ulation
                                        based on the other tiers — it then updates automatically when base
                                        prices change.</li>
                                </ul>
                            </div>
                        </div>
                        <div id=""bpEditorContent"" class=""d-none""></div>
                        <div id=""bpBrowseResults"" class=""d-none""></div>
                    </div>

                    <!-- RIGHT: tier groups -->
                    <div class=""bp-right"">
                        <div class=""d-flex justify-content-between align-items-center mb-2"">
                            <h6 class=""text-uppercase text-muted bp-section-label mb-0"">Tier Groups</h6>
                            <button type=""button"" class=""btn btn-sm btn-outline-primary"" id=""bpNewGroupBtn"">
                                <i class=""fas fa-plus""></i> New
                            </button>
                        </div>
                        <div id=""bpGroupLi");
            WriteLiteral(@"st""></div>
                    </div>
                </div>
            </div>
            <div class=""modal-footer"">
                <div class=""me-auto text-muted small"" id=""bpFooterHint""></div>
                <button type=""button"" class=""btn btn-outline-danger d-none"" id=""bpDeleteBtn"">
                    <i class=""fas fa-trash me-1""></i> Delete Group
                </button>
                <button type=""button"" class=""btn btn-secondary"" data-bs-dismiss=""modal"">Close</button>
                <button type=""button"" class=""btn btn-primary d-none"" id=""bpSaveBtn"">
                    <i class=""fas fa-save me-1""></i> Save
                </button>
            </div>
        </div>
    </div>
</div>

<!-- Stacked mini-modal: tier calculation -->
<div class=""modal fade"" id=""bpCalcModal"" tabindex=""-1"" aria-hidden=""true"" data-bs-backdrop=""static"">
    <div class=""modal-dialog modal-dialog-centered"" style=""max-width: 480px;"">
        <div class=""modal-content"">
            <div class=""modal-header py-2"">
        ");
            WriteLiteral(@"        <h6 class=""modal-title"" id=""bpCalcModalTitle"">Tier Calculation</h6>
                <button type=""button"" class=""btn-close"" data-bs-dismiss=""modal"" aria-label=""Close""></button>
            </div>
            <div class=""modal-body"">
                <p class=""small text-muted mb-2"" id=""bpCalcModalBlurb"">
                    The arithmetic entered here is applied to <strong>every item</strong> in this
                    tier group for this tier — one shared calculation, and it re-applies
                    automatically whenever an item's base price changes. Reference other tiers
                    with <code>{1}</code> (base price), <code>{2}</code>, <code>{3}</code>, … and
                    combine with <code>+ − × ÷</code> and parentheses. Results are rounded to
                    the nearest cent; a calculation can't reference its own tier and can't
                    produce a negative price.
                </p>
                <p class=""small text-muted mb-2"">Example: <code>{1} * 0.95</cod");
            WriteLiteral(@"e> = 5% off the base price.</p>
                <div class=""d-flex align-items-center"">
                    <span class=""bp-calc-eq"">=</span>
                    <input type=""text"" class=""form-control"" id=""bpCalcInput""
                           placeholder=""e.g. {1} * 0.95"" autocomplete=""off"" spellcheck=""false"" />
                </div>
                <div class=""small text-danger mt-2 d-none"" id=""bpCalcError""></div>
                <div class=""small text-success mt-2 d-none"" id=""bpCalcPreview""></div>
            </div>
            <div class=""modal-footer py-2"">
                <button type=""button"" class=""btn btn-sm btn-outline-danger me-auto d-none"" id=""bpCalcRemoveBtn"">
                    Remove Calculation
                </button>
                <button type=""button"" class=""btn btn-sm btn-secondary"" data-bs-dismiss=""modal"">Cancel</button>
                <button type=""button"" class=""btn btn-sm btn-primary"" id=""bpCalcApplyBtn"">Apply</button>
            </div>
        </div>
    </div>
</div>

");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("script", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "d111df8d553177730574b0594512552c54d19d88dec4dd82c597cb9e9558436515524", async() => {
            }
            );
            __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.Src = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion = true;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-append-version", __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
        #pragma warning restore 219
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #pragma warning restore 0169

        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "~/js/items/bulkPricing.js", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
    }
}
#pragma warning restore 1591

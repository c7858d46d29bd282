/*
 * Renders the customer card on a job's details page from a CustomerInfoViewModel. The header
 * colour is picked from CustomerStatus. The customer name is either a link that opens an edit
 * modal, when CanManageCustomers is set, or an anchor built by AnchorTagHelper that points at the
 * Details action of the Customers controller with the customer id as a route value. A store credit
 * button, the company name, phone and email follow, each shown only when its permission or value
 * is present.
 */
namespace AspNetCoreGeneratedDocument
{
    using System;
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
    // Razor page typed to CustomerInfoViewModel; the Identifier metadata records the view path it
    // answers to.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Jobs/Details/_CustomerInfo.cshtml")]
    #nullable restore
    internal sealed class Views_Jobs_Details__CustomerInfo : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<Flex.ViewModels.Jobs.Details.CustomerInfoViewModel>
    #nullable disable
    {
        /// <summary>
        /// Static and shared by every render, these hold the fixed asp-controller and asp-action
        /// values handed to the anchor helper.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-controller", "Customers", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-action", "Details", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Holds the context of the tag currently being processed; Begin sets it and End restores
        /// the outer one.
        /// </summary>
        private Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        /// <summary>
        /// Backing field for the scope manager, left null until the first tag-helper element is
        /// rendered.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Creates the scope manager lazily on first use, wiring it to the page's
        /// StartTagHelperWritingScope and EndTagHelperWritingScope so tag-helper content can be
        /// buffered instead of written straight to the response.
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
        /// Receives a fresh AnchorTagHelper from CreateTagHelper each time the link is rendered.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper;
        #pragma warning disable 1998
        public override async Task ExecuteAsync()
        {
            WriteLiteral("\n");
#nullable restore
#line 3 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomerInfo.cshtml"
  
    // Alert gives a yellow header with dark text, Banned gives a red header with white text, and
    // every other status falls back to the blue info style.
    string cardHeaderClass = Model.CustomerStatus switch
    {
        CustomerStatus.Alert => "bg-warning text-dark",
        CustomerStatus.Banned => "bg-danger text-white",
        _ => "bg-info text-white"
    };

#line default
#line hidden
#nullable disable

            WriteLiteral("\n<div class=\"card mb-3 h-100\">\n    <div");
            // Joins the fixed card-header class with the chosen colour classes, giving
            // "card-header bg-danger text-white" for a banned customer.
            BeginWriteAttribute("class", " class=\"", 344, "\"", 376, 2);
            WriteAttributeValue("", 352, "card-header", 352, 11, true);
#nullable restore
#line 10 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomerInfo.cshtml"
WriteAttributeValue(" ", 363, cardHeaderClass, 364, 12, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\n        <h5 class=\"mb-0\">Customer Information</h5>\n    </div>\n    <div class=\"card-body\">\n        <h6>\n");
#nullable restore
#line 14 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomerInfo.cshtml"
             // Customer managers get the name as a link that opens editCustomerModal; the href is
             // only a placeholder, and the Bootstrap data attributes do the work.
             if (Model.CanManageCustomers)
            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                <a href=\"#\" role=\"button\" data-bs-toggle=\"modal\" data-bs-target=\"#editCustomerModal\"\n                   title=\"Edit customer information\">\n                    ");
#nullable restore
#line 17 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomerInfo.cshtml"
               Write(Model.Name);

#line default
#line hidden
#nullable disable

            WriteLiteral(" <i class=\"fas fa-pen fa-xs text-muted ms-1\"></i>\n                </a>\n");
#nullable restore
#line 19 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomerInfo.cshtml"
            }
            else
            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                ");
                // Starts the anchor element's context; the lambda writes the customer name as the
                // link's child content, but only when that content is requested.
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "f8e3a630c0b3114bd0b09f5570c13a8f775305a4c96a4584ec8fee76418cb8a06313", async() => {
#nullable restore
#line 22 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomerInfo.cshtml"
               Write(Model.Name);

#line default
#line hidden
#nullable disable
                }
                );
                // The helper's Controller and Action are set from the static attributes, and each
                // assignment is also recorded on the context so the attributes stay known to the
                // output.
                __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
                __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Controller = (string)__tagHelperAttribute_0.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Action = (string)__tagHelperAttribute_1.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
                // asp-route-id writes into the RouteValues dictionary, so a null dictionary leaves
                // it nowhere to go and rendering stops with InvalidOperationException.
                if (__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues == null)
                {
                    throw new InvalidOperationException(InvalidTagHelperIndexerAssignment("asp-route-id", "Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper", "RouteValues"));
                }
                // CustomerId is written into a temporary buffer, and the captured string becomes
                // the id route value.
                BeginWriteTagHelperAttribute();
#nullable restore
#line 23 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomerInfo.cshtml"
                                                WriteLiteral(Model.CustomerId);

#line default
#line hidden
#nullable disable
                __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["id"] = __tagHelperStringValueBuffer;
                __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-id", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["id"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                // Running the helper builds the anchor's href from the controller, action and id.
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                // When the helper left the content untouched, the child content (the customer
                // name) is rendered now so it ends up inside the link.
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                // Writes the finished anchor, then End pops this tag's scope and restores any
                // outer context.
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\n");
#nullable restore
#line 24 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomerInfo.cshtml"
            }

#line default
#line hidden
#nullable disable

#nullable restore
#line 25 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomerInfo.cshtml"
             // Users who can manage store credit get an icon button that opens jobStoreCreditModal
             // beside the name.
             if (Model.CanManageStoreCredit)
            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                <button type=\"button\" class=\"btn btn-link btn-sm p-0 ms-1 align-baseline\" title=\"Store credit\"\n                        data-bs-toggle=\"modal\" data-bs-target=\"#jobStoreCreditModal\">\n                    <i class=\"fas fa-hand-holding-usd fa-xs text-success\"></i>\n                </button>\n");
#nullable restore
#line 30 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomerInfo.cshtml"
            }

#line default
#line hidden
#nullable disable

            WriteLiteral("        </h6>\n");
#nullable restore
#line 32 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomerInfo.cshtml"
         // The company line is skipped when CompanyName is null or empty.
         if (!string.IsNullOrEmpty(Model.CompanyName))
        {

#line default
#line hidden
#nullable disable

            WriteLiteral("            <p class=\"text-muted mb-2\">");
#nullable restore
#line 34 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomerInfo.cshtml"
                                  Write(Model.CompanyName);

#line default
#line hidden
#nullable disable

            WriteLiteral("</p>\n");
#nullable restore
#line 35 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomerInfo.cshtml"
        }

#line default
#line hidden
#nullable disable

            WriteLiteral("        <p class=\"mb-1\">\n");
#nullable restore
#line 37 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomerInfo.cshtml"
             // The phone line ends with a line break so the email, when present, starts on its own
             // line.
             if (!string.IsNullOrEmpty(Model.Phone))
            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                <i class=\"fas fa-phone\"></i> ");
#nullable restore
#line 39 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomerInfo.cshtml"
                                         Write(Model.Phone);

#line default
#line hidden
#nullable disable

            WriteLiteral("<br />\n");
#nullable restore
#line 40 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomerInfo.cshtml"
            }

#line default
#line hidden
#nullable disable

#nullable restore
#line 41 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomerInfo.cshtml"
             // Email is the last contact line, so it has no trailing break; with neither phone nor
             // email the paragraph stays empty.
             if (!string.IsNullOrEmpty(Model.Email))
            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                <i class=\"fas fa-envelope\"></i> ");
#nullable restore
#line 43 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomerInfo.cshtml"
                                         Write(Model.Email);

#line default
#line hidden
#nullable disable
#nullable restore
#line 43 "/Users/melnovel/code/flex/Flex/Views/Jobs/Details/_CustomerInfo.cshtml"
                                                        
            }

#line default
#line hidden
#nullable disable

            // Closes the contact paragraph, the card body and the card.
            WriteLiteral("        </p>\n    </div>\n</div>\n\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// These RazorInject properties are set by the framework when the page is activated, before
        /// ExecuteAsync runs; this view reads none of them directly.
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Flex.ViewModels.Jobs.Details.CustomerInfoViewModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591

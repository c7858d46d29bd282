/*
 * Renders the payment confirmation page as HTML for a Payment model, writing fixed markup in
 * document order and filling in the amount, payment id, local date and related-record links when a
 * model is present. ExecuteAsync is the single entry point. It branches on which of InvoiceId,
 * JobId and SalesOrderId hold values. The invoice number in the info box is rendered through an
 * AnchorTagHelper inside a scope from a lazily built scope manager, while the buttons build their
 * URLs directly with Url.Action. With no model, only a generic thank-you message is written.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Text.Encodings.Web;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Razor;
    using Microsoft.AspNetCore.Mvc.Razor.Internal;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using Microsoft.AspNetCore.Razor.TagHelpers;

    /// <summary>
    /// The Identifier metadata ties this class to the view path, so the Razor runtime can find the
    /// page for that path.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadata("Identifier", "/Views/Payments/PaymentSuccess.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdate]
    internal sealed class Views_Payments_PaymentSuccess : RazorPage<Flex.Models.Payment>
    {
        /// <summary>
        /// Static and shared by every instance. The values set the anchor helper's Controller and
        /// Action, and the same objects are added to the execution context as the element's
        /// attributes.
        /// </summary>
        private static readonly TagHelperAttribute __tagHelperAttribute_0 = new TagHelperAttribute("asp-controller", "Invoices", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute __tagHelperAttribute_1 = new TagHelperAttribute("asp-action", "Details", HtmlAttributeValueStyle.DoubleQuotes);

        /// <summary>
        /// Holds the context of the tag helper currently being rendered between Begin and End. It
        /// is overwritten on each use.
        /// </summary>
        private TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// Receives the rendered InvoiceId text before it becomes the link's route value.
        /// </summary>
        private string __tagHelperStringValueBuffer;
        private TagHelperScopeManager __backed__tagHelperScopeManager;
        private AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper;
        private readonly TagHelperRunner __tagHelperRunner = new TagHelperRunner();

        /// <summary>
        /// Built on first use, so a render that never reaches the invoice link allocates no
        /// manager. The two delegates let the manager open and close write scopes on this page,
        /// which captures a tag's child content.
        /// </summary>
        private TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new TagHelperScopeManager(
                        new Action<HtmlEncoder>(StartTagHelperWritingScope),
                        new Func<TagHelperContent>(EndTagHelperWritingScope));
                }
                return __backed__tagHelperScopeManager;
            }
        }

        /// <summary>
        /// The page activator fills the RazorInject properties before ExecuteAsync runs. Url is the
        /// one these buttons rely on.
        /// </summary>
        [RazorInject]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }

        [RazorInject]
        public IUrlHelper Url { get; private set; }

        [RazorInject]
        public IViewComponentHelper Component { get; private set; }

        [RazorInject]
        public IJsonHelper Json { get; private set; }

        [RazorInject]
        public IHtmlHelper<Flex.Models.Payment> Html { get; private set; }

        public override async Task ExecuteAsync()
        {
            WriteLiteral("\n");
            // The title is stored in ViewData rather than in the markup, so it travels with the
            // request's view data.
            ViewData["Title"] = "Payment Successful";
            WriteLiteral("\n<div class=\"container mt-5\">\n    <div class=\"row justify-content-center\">\n        <div class=\"col-md-6\">\n            <div class=\"card border-success\">\n                <div class=\"card-header bg-success text-white text-center\">\n                    <h3><i class=\"fas fa-check-circle\"></i> Payment Successful!</h3>\n                </div>\n                <div class=\"card-body text-center\">\n");
            if (Model != null)
            {
                WriteLiteral("                        <p class=\"lead\">Your payment of <strong>");
                // The "C" format follows the current culture. For example, 1234.5 under en-US
                // becomes "$1,234.50". Write HTML-encodes the result.
                Write(Model.Amount.ToString("C"));
                WriteLiteral("</strong> has been processed successfully.</p>\n");
                WriteLiteral("                        <div class=\"alert alert-info mt-4\">\n                            <p class=\"mb-1\"><strong>Payment ID:</strong> ");
                Write(Model.Id);
                WriteLiteral("</p>\n                            <p class=\"mb-1\"><strong>Date:</strong> ");
                // ToLocalTime converts to the server's time zone, not the viewer's. "g" is the
                // culture's short date plus short time.
                Write(Model.CreatedAt.ToLocalTime().ToString("g"));
                WriteLiteral("</p>\n");
                // The invoice line depends on the loaded Invoice object, not just the id. If
                // Invoice is null, the line is skipped even when InvoiceId has a value.
                if (Model.Invoice != null)
                {
                    WriteLiteral("                                <p class=\"mb-0\"><strong>Invoice:</strong>\n");
                    // If an Invoice is loaded but InvoiceId is empty, the else branch prints the
                    // number as plain text with no link.
                    if (Model.InvoiceId.HasValue)
                    {
                        WriteLiteral("                                        ");
                        // Begin pushes a scope for an a element. The lambda that writes the
                        // invoice number is the element's body and runs only when its content is
                        // requested.
                        __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", TagMode.StartTagAndEndTag, "3102c05201f0908b88123a298091b35495616bc94cd774d8422621f48a0100976793", async () =>
                        {
                            Write(Model.Invoice.InvoiceNumber);
                            await Task.CompletedTask;
                        });
                        // A fresh helper is created on each render, so no route values carry over
                        // between requests.
                        __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<AnchorTagHelper>();
                        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
                        __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Controller = (string)__tagHelperAttribute_0.Value;
                        __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                        __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Action = (string)__tagHelperAttribute_1.Value;
                        __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
                        // asp-route-id writes into the RouteValues dictionary, so that dictionary
                        // must already exist. If it is null, the assignment is refused with an
                        // exception.
                        if (__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues == null)
                        {
                            throw new InvalidOperationException(InvalidTagHelperIndexerAssignment("asp-route-id", "Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper", "RouteValues"));
                        }
                        // InvoiceId is rendered into a buffer to get its string form. For example,
                        // 42 becomes "42", which is stored under the "id" key.
                        BeginWriteTagHelperAttribute();
                        WriteLiteral(Model.InvoiceId);
                        __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                        __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["id"] = __tagHelperStringValueBuffer;
                        __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-id", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["id"], HtmlAttributeValueStyle.DoubleQuotes);
                        // The runner processes the helper, which builds the href from Controller,
                        // Action and the id route value.
                        await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                        // If the helper left the body untouched, the body lambda runs now to
                        // supply the invoice number.
                        if (!__tagHelperExecutionContext.Output.IsContentModified)
                        {
                            await __tagHelperExecutionContext.SetOutputContentAsync();
                        }
                        Write(__tagHelperExecutionContext.Output);
                        // End pops the scope and restores any outer context, which here is none.
                        __tagHelperExecutionContext = __tagHelperScopeManager.End();
                        WriteLiteral("\n");
                    }
                    else
                    {
                        Write(Model.Invoice.InvoiceNumber);
                    }
                    WriteLiteral("                                </p>\n");
                }
                WriteLiteral("                        </div>\n");
                WriteLiteral("                        <div class=\"mt-4\">\n");
                // The three action buttons are independent. A payment linked to both an invoice
                // and a job shows two buttons.
                if (Model.InvoiceId.HasValue)
                {
                    WriteLiteral("                                <a");
                    BeginWriteAttribute("href", " href=\"", 1840, "\"", 1911, 1);
                    // The last argument is false, so the URL is written as an encoded value rather
                    // than a literal.
                    WriteAttributeValue("", 1847, Url.Action("Details", "Invoices", new { id = Model.InvoiceId }), 1847, 64, false);
                    EndWriteAttribute();
                    WriteLiteral(" class=\"btn btn-primary\">\n                                    <i class=\"fas fa-file-invoice\"></i> View Invoice\n                                </a>\n");
                }
                if (Model.JobId.HasValue)
                {
                    WriteLiteral("                                <a");
                    BeginWriteAttribute("href", " href=\"", 2209, "\"", 2272, 1);
                    WriteAttributeValue("", 2216, Url.Action("Details", "Jobs", new { id = Model.JobId }), 2216, 56, false);
                    EndWriteAttribute();
                    WriteLiteral(" class=\"btn btn-primary\">\n                                    <i class=\"fas fa-briefcase\"></i> View Job\n                                </a>\n");
                }
                if (Model.SalesOrderId.HasValue)
                {
                    WriteLiteral("                                <a");
                    BeginWriteAttribute("href", " href=\"", 2570, "\"", 2647, 1);
                    WriteAttributeValue("", 2577, Url.Action("Details", "SalesOrders", new { id = Model.SalesOrderId }), 2577, 70, false);
                    EndWriteAttribute();
                    WriteLiteral(" class=\"btn btn-primary\">\n                                    <i class=\"fas fa-shopping-cart\"></i> View Sales Order\n                                </a>\n");
                }
                WriteLiteral("                        </div>\n                        <div class=\"mt-3\">\n");
                // Only one back link is written, chosen in the order sales order, job, invoice.
                // For example, a payment with JobId 7 and InvoiceId 3 gets "Back to Jobs". A
                // payment with none of the three ids gets no back link.
                if (Model.SalesOrderId.HasValue)
                {
                    WriteLiteral("                                <a");
                    BeginWriteAttribute("href", " href=\"", 3031, "\"", 3073, 1);
                    WriteAttributeValue("", 3038, Url.Action("Index", "SalesOrders"), 3038, 35, false);
                    EndWriteAttribute();
                    WriteLiteral(" class=\"btn btn-outline-secondary\">\n                                    <i class=\"fas fa-arrow-left\"></i> Back to Sales Orders\n                                </a>\n");
                }
                else if (Model.JobId.HasValue)
                {
                    WriteLiteral("                                <a");
                    BeginWriteAttribute("href", " href=\"", 3391, "\"", 3426, 1);
                    WriteAttributeValue("", 3398, Url.Action("Index", "Jobs"), 3398, 28, false);
                    EndWriteAttribute();
                    WriteLiteral(" class=\"btn btn-outline-secondary\">\n                                    <i class=\"fas fa-arrow-left\"></i> Back to Jobs\n                                </a>\n");
                }
                else if (Model.InvoiceId.HasValue)
                {
                    WriteLiteral("                                <a");
                    BeginWriteAttribute("href", " href=\"", 3740, "\"", 3779, 1);
                    WriteAttributeValue("", 3747, Url.Action("Index", "Invoices"), 3747, 32, false);
                    EndWriteAttribute();
                    WriteLiteral(" class=\"btn btn-outline-secondary\">\n                                    <i class=\"fas fa-arrow-left\"></i> Back to Invoices\n                                </a>\n");
                }
                WriteLiteral("                        </div>\n");
            }
            else
            {
                // Without a model there is no amount or id to show, so only a generic confirmation
                // is written.
                WriteLiteral("                        <p class=\"lead\">Your payment has been processed successfully!</p>\n                        <p class=\"text-muted\">Thank you for your payment.</p>\n");
            }
            // These closing tags are written in both branches, which keeps the card markup
            // balanced.
            WriteLiteral("                </div>\n            </div>\n        </div>\n    </div>\n</div>\n");
        }
    }
}

#pragma warning restore 1591

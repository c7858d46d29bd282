/*
 * Renders the Similar Items page as fixed HTML. ExecuteAsync stores the page title in ViewData,
 * writes it back into the heading, and then streams the rest of the markup as literal chunks in
 * call order. No model data is read, so every request gets the same output apart from the echoed
 * title. The injected helper properties are filled in before rendering, and the page body never
 * uses them.
 */
#pragma warning disable 1591
namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Threading.Tasks;

    // Ties this class to the view path /Views/SimilarItems/Index.cshtml so the view engine can
    // find the page under that path.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/SimilarItems/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Views_SimilarItems_Index : Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    #nullable disable
    {
        public Views_SimilarItems_Index()
        {
        }
        #pragma warning disable 1998
        /// <summary>
        /// Contains no await, so it runs to completion synchronously and returns a finished task.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The title is stored before it is written out below, so the Write call further down
            // reads it back from ViewData.
            ViewData["Title"] = "Similar Items";
WriteLiteral("\n");

WriteLiteral("<div class=\"container-fluid\">\n    <div class=\"row mb-4\">\n        <div class=\"col\">\n            <h1 class=\"display-4\">\n                <i class=\"fas fa-link text-primary\"></i> ");
 // Write HTML-encodes its value, while WriteLiteral emits raw text; "Similar Items" has nothing to
 // escape.
 Write(ViewData["Title"]);

// The list's closing tag is split across two calls ("</" here, "ul>" next), and the concatenated
// output is still valid, so edits must keep the two pieces adjacent and in order.
WriteLiteral("\n            </h1>\n            <p class=\"lead\">Configure item relationships for alternatives and upselling</p>\n        </div>\n    </div>\n\n    <!-- Coming Soon Message -->\n    <div class=\"row\">\n        <div class=\"col-12\">\n            <div class=\"alert alert-info text-center p-5\">\n                <h2><i class=\"fas fa-hard-hat\"></i> Feature Under Development</h2>\n                <p class=\"mb-0\">The Similar Items module is coming soon. You\'ll be able to:</p>\n                <ul class=\"list-unstyled mt-3\">\n                    <li><i class=\"fas fa-check\"></i> Define which item templates are interchangeable</li>\n                    <li><i class=\"fas fa-check\"></i> Set up alternative items for out-of-stock situations</li>\n                    <li><i class=\"fas fa-check\"></i> Configure upsell opportunities</li>\n                    <li><i class=\"fas fa-check\"></i> Create compatibility groups</li>\n                    <li><i class=\"fas fa-check\"></i> Suggest alternatives based on price or features</li>\n                </");
// The "disabled" class only styles the button, and no handler is attached to it.
WriteLiteral("ul>\n            </div>\n        </div>\n    </div>\n\n    <!-- Placeholder Content -->\n    <div class=\"row mt-4\">\n        <div class=\"col-12\">\n            <div class=\"card\">\n                <div class=\"card-header\">\n                    <h3 class=\"card-title\">Item Relationship Configuration</h3>\n                    <div class=\"card-tools\">\n                        <button class=\"btn btn-primary disabled\">\n                            <i class=\"fas fa-plus\"></i> Configure Relationships\n                        </button>\n                    </div>\n                </div>\n                <div class=\"card-body\">\n                    <div class=\"text-center p-5\">\n                        <i class=\"fas fa-project-diagram fa-4x text-muted mb-3\"></i>\n                        <p class=\"text-muted\">No item relationships configured</p>\n                        <p class=\"text-muted\">\n                            When this feature is available, you'll be able to create networks of related items\n                            to help with ");
WriteLiteral("inventory management and customer suggestions.\n                        </p>\n                    </div>\n                </div>\n            </div>\n        </div>\n    </div>\n</div>");
        }
        #pragma warning restore 1998
        /// <summary>
        /// RazorInject properties are assigned by the activator from request services; default!
        /// only suppresses nullability warnings until then.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591

// The properties the Home/Index page is given by dependency injection: the standard view helpers and the
// SignInManager the page reads; the compiled page in Views_Home_Index.cs uses them.
#pragma warning disable 1591
namespace AspNetCoreGeneratedDocument
{
    internal sealed partial class Views_Home_Index
    {
        /// <summary>
        /// Set from the request's services when the page is activated, before it renders. Until
        /// then `default!` leaves the property null; the initializer only quiets the nullable
        /// warning.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Identity.SignInManager<Flex.Models.ApplicationUser> SignInManager { get; private set; } = default!;
        /// <summary>
        /// Tag helpers that bind `asp-for` expressions use this to build their model expressions.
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
        /// The page's model must be a DashboardViewModel, because this helper and its model
        /// expressions are typed against it.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Flex.ViewModels.DashboardViewModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591

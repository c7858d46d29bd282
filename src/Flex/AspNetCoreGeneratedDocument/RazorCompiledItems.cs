// The compiled views in this folder carry only their class-level metadata; these assembly-level items
// register them so MVC finds them at the paths they were compiled from.
using Microsoft.AspNetCore.Razor.Hosting;

[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Home_Index), "mvc.1.0.view", "/Views/Home/Index.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Items__BulkPricingModal), "mvc.1.0.view", "/Views/Items/_BulkPricingModal.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Items__BulkEditPricingModal), "mvc.1.0.view", "/Views/Items/_BulkEditPricingModal.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_SimilarItems_Index), "mvc.1.0.view", "/Views/SimilarItems/Index.cshtml")]
[assembly: RazorCompiledItem(typeof(Flex.Views.Modules.ModulesIndexView), "mvc.1.0.view", "/Views/Modules/Index.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Shared__CreateLocationModal), "mvc.1.0.view", "/Views/Shared/_CreateLocationModal.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Shared__WaypointItemDistribution), "mvc.1.0.view", "/Views/Shared/_WaypointItemDistribution.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Customers__CustomerAddressRows), "mvc.1.0.view", "/Views/Customers/_CustomerAddressRows.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Shared__GlobalVariablesModal), "mvc.1.0.view", "/Views/Shared/_GlobalVariablesModal.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Payments_PaymentSuccess), "mvc.1.0.view", "/Views/Payments/PaymentSuccess.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Shared__EmailInvoiceModal), "mvc.1.0.view", "/Views/Shared/_EmailInvoiceModal.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Jobs_Details__CustomCharges), "mvc.1.0.view", "/Views/Jobs/Details/_CustomCharges.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Jobs_Details__CustomerInfo), "mvc.1.0.view", "/Views/Jobs/Details/_CustomerInfo.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Jobs_Details__JobModals), "mvc.1.0.view", "/Views/Jobs/Details/_JobModals.cshtml")]

/*
 * Renders error pages: one action maps an HTTP status code to a 403, 404 or generic view, and the
 * other shows the message and path of an unhandled exception. Both read features that ASP.NET Core
 * error middleware sets on the re-executed request, and leave the view data null when those
 * features are absent.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers;

public class ErrorController : Controller {
   [Route("Error/{statusCode}")]
   [AllowAnonymous]
   public IActionResult HttpStatusCodeHandler(int statusCode, string requestedPath = "") {
      var statusCodeResult = HttpContext.Features.Get<IStatusCodeReExecuteFeature>();

      switch (statusCode) {
         case 403:
            ViewData["ErrorMessage"] = "You don't have permission to access this resource.";
            // Unlike 404, the path comes from the requestedPath argument, so it stays empty unless
            // the caller passes it.
            ViewData["RequestedPath"] = requestedPath;
            return View("403");
         case 404:
            ViewData["ErrorMessage"] = "Sorry, the resource you requested could not be found.";
            ViewData["RequestedPath"] = statusCodeResult?.OriginalPath;
            return View("404");
      }
      
      // Any other code, such as 500, gets the generic view with no message set.
      return View("Error");
   }

   [Route("Error")]
   [AllowAnonymous]
   public IActionResult Error() {
      var exceptionHandlerPathFeature = HttpContext.Features.Get<IExceptionHandlerPathFeature>();

      ViewData["ErrorMessage"] = exceptionHandlerPathFeature?.Error?.Message;
      ViewData["RequestedPath"]   = exceptionHandlerPathFeature?.Path;
      
      return View("Error");
   }
}

/*
 * Handles a name update sent as JSON: checks that the signed-in user has an organization, passes
 * the request to the item edit service, and turns the service's status into an HTTP response
 * carrying its body.
 */
using Flex.Models;
using Flex.ViewModels.Items;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers;

public partial class ItemsController : Controller
{
    public async Task<IActionResult> UpdateItemName([FromBody] UpdateItemNameRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        // A missing user and a user without an organization both get 401 before the service is
        // called.
        if (user?.OrganizationId == null)
            return Unauthorized();

        // RequestAborted lets the service observe a client disconnect and cancel its work.
        var result = await _itemEditService.UpdateTemplateNameAsync(request, user, HttpContext.RequestAborted);
        // Any status other than NotFound or BadRequest, including ones added later, falls through to
        // 200 OK.
        return result.Status switch
        {
            ItemEditStatus.NotFound => NotFound(result.Response),
            ItemEditStatus.BadRequest => BadRequest(result.Response),
            _ => Ok(result.Response)
        };
    }
}

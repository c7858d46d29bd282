/*
 * Returns the signed-in user's active addresses for one customer as JSON, each with its parts and
 * a one-line display text.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Models;
using Flex.Services;

namespace Flex.Controllers;

public partial class InvoicesController : Controller
{
    /// <summary>
    /// A customer outside the user's organization, or one with no active addresses, yields an empty
    /// list rather than an error.
    /// </summary>
    public async Task<IActionResult> GetAvailableAddresses(int customerId)
    {
        var user = await _userManager.GetUserAsync(User);
        // Without a user there is no organization to filter by, so the request is challenged.
        if (user == null) return Challenge();

        // Sorting descending on the flag puts mailing addresses first, each group by name.
        var addresses = await _context.CustomerAddresses
            .Where(a => a.CustomerId == customerId
                && a.Customer!.OrganizationId == user.OrganizationId
                && a.IsActive)
            .OrderByDescending(a => a.IsMailingAddress)
            .ThenBy(a => a.Name)
            .Select(a => new
            {
                id = a.Id,
                name = a.Name,
                displayText = $"{a.Name} - {a.Address}, {a.City}, {a.State} {a.PostalCode}",
                isMailingAddress = a.IsMailingAddress,
                address = a.Address,
                address2 = a.Address2,
                city = a.City,
                state = a.State,
                postalCode = a.PostalCode
            })
            .ToListAsync();

        return Json(addresses);
    }
}

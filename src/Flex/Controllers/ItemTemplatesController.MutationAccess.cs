using Flex.Data;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers
{
    /// <summary>
    /// Every action requires the ViewTemplates policy; methods that change data must also pass
    /// HasItemMutationAccess, which checks write permissions on top of viewing.
    /// </summary>
    [Authorize(Policy = "ViewTemplates")]
    public partial class ItemTemplatesController : Controller
    {
        /// <summary>
        /// Check if the user has at least one write permission
        /// for items or templates.
        /// </summary>
        private static bool HasItemMutationAccess(ApplicationUser user)
        {
            // Role-restricted: require explicit write permissions
            return user.CanCreateItems || user.CanDeleteItems || user.CanCreateTemplates || user.CanDeleteTemplates;
        }
    }
}

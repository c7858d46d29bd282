/*
 * Exposes only the current user's name, as a single property.
 */
using System.Security.Claims;
using Flex.Models;
using Microsoft.AspNetCore.Identity;

namespace Flex.Services
{
    public interface ICurrentUserAccessor
    {
        string UserName { get; }
    }
}

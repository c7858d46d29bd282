/*
 * Returns an organization's no-location location, creating it when it is absent.
 */
using System.Threading.Tasks;
using Flex.Models;

namespace Flex.Services;

public interface IDefaultLocationService
{
    Task<Location> GetOrCreateNoLocationAsync(int organizationId);
}

/*
 * Returns the organization's system "No Location" record, creating it on first use with the first
 * system location type that is neither a transport vehicle nor a job site.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public class DefaultLocationService : IDefaultLocationService
{
    private readonly ApplicationDbContext _context;

    public DefaultLocationService(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Location> GetOrCreateNoLocationAsync(int organizationId)
    {
        var noLocation = await _context.Locations
            .FirstOrDefaultAsync(l => l.OrganizationId == organizationId && l.IsSystemLocation && l.Name == "No Location");

        if (noLocation == null)
        {
            // This type lookup is not filtered by organization.
            var fixedLocationType = await _context.LocationTypes
                .FirstOrDefaultAsync(lt => lt.IsSystemType && !lt.IsTransportVehicle && !lt.IsJobSite);

            // With no such type nothing is created and InvalidOperationException is thrown, so
            // system location types must exist before this runs.
            if (fixedLocationType == null)
            {
                throw new InvalidOperationException("Cannot create 'No Location' because the Fixed Company Location type does not exist. Please ensure system location types are properly configured.");
            }

            // The new location is stamped with a UTC CreatedAt and starts Active with no address.
            noLocation = new Location
            {
                Name = "No Location",
                Address = null,
                LocationTypeId = fixedLocationType.Id,
                OrganizationId = organizationId,
                Status = LocationStatus.Active,
                IsSystemLocation = true,
                CreatedAt = DateTime.UtcNow
            };

            _context.Locations.Add(noLocation);
            await _context.SaveChangesAsync();
        }

        return noLocation;
    }
}

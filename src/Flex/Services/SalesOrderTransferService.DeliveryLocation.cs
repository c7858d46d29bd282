/*
 * Finds the location a sales order's goods should go to, reusing an active location of the order's
 * organization when one matches and otherwise creating and saving a new one. With a delivery
 * address, the match is on an exact name built from the customer and address names. Without one,
 * any active location whose name contains "Shipping" or "Customer Pickup" is reused; if there is
 * none, a "Shipping Dock" is created.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Flex.Services;

public partial class SalesOrderTransferService : ISalesOrderTransferService
{
    public async Task<Location> EnsureDeliveryLocationAsync(SalesOrder salesOrder)
    {
        // Check if location with same name exists
        if (salesOrder.DeliveryAddress != null)
        {
            // The name is built here with string.Format and must equal the interpolated name set
            // on creation, or each call would add a duplicate; salesOrder.Customer must be loaded,
            // since its Name is read.
            var existingLocation = await _context.Locations
                .FirstOrDefaultAsync(l => l.Name == string.Format("Customer: {0} - {1}", salesOrder.Customer.Name, salesOrder.DeliveryAddress.Name) &&
                                          l.OrganizationId == salesOrder.OrganizationId &&
                                          l.Status == LocationStatus.Active);

            if (existingLocation != null)
            {
                return existingLocation;
            }

            // Determine location type
            var jobSiteType = await _context.LocationTypes
                .FirstOrDefaultAsync(lt => lt.IsJobSite && lt.OrganizationId == salesOrder.OrganizationId);

            // The location type is chosen in falling preference: one flagged IsJobSite, then one
            // named "Job Site", then "Customer Site", then any type of the organization.
            if (jobSiteType == null)
            {
                jobSiteType = await _context.LocationTypes
                    .FirstOrDefaultAsync(lt => lt.Name == "Job Site" && lt.OrganizationId == salesOrder.OrganizationId);
            }

            if (jobSiteType == null)
            {
                jobSiteType = await _context.LocationTypes
                    .FirstOrDefaultAsync(lt => lt.Name == "Customer Site" && lt.OrganizationId == salesOrder.OrganizationId);
            }

            // Fallback
            if (jobSiteType == null)
            {
                jobSiteType = await _context.LocationTypes
                    .FirstOrDefaultAsync(lt => lt.OrganizationId == salesOrder.OrganizationId);
            }

            // When the organization has no location types at all, LocationTypeId falls back to 1.
            var newLocation = new Location
            {
                Name = $"Customer: {salesOrder.Customer.Name} - {salesOrder.DeliveryAddress.Name}",
                Address = salesOrder.DeliveryAddress.Address,
                LocationTypeId = jobSiteType?.Id ?? 1,
                Status = LocationStatus.Active,
                OrganizationId = salesOrder.OrganizationId
            };

            _context.Locations.Add(newLocation);
            // Saving here writes every pending change tracked by _context, not only the new
            // location.
            await _context.SaveChangesAsync();

            return newLocation;
        }
            else
            {
            // Check if Shipping location exists
            var shippingLoc = await _context.Locations
                .FirstOrDefaultAsync(l => (l.Name.Contains("Shipping") || l.Name.Contains("Customer Pickup")) 
                    && l.OrganizationId == salesOrder.OrganizationId 
                    && l.Status == LocationStatus.Active);

            // Contains matches substrings, so a name like "North Shipping Yard" is reused too, and
            // the first match the database returns wins.
            if (shippingLoc != null)
            {
                return shippingLoc;
            }

            // Create Shipping location
            var locationType = await _context.LocationTypes
                .FirstOrDefaultAsync(lt => lt.OrganizationId == salesOrder.OrganizationId);

            var newLocation = new Location
            {
                Name = "Shipping Dock",
                LocationTypeId = locationType?.Id ?? 1,
                Status = LocationStatus.Active,
                OrganizationId = salesOrder.OrganizationId
            };

            _context.Locations.Add(newLocation);
            await _context.SaveChangesAsync();

            return newLocation;
        }
    }
}

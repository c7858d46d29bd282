/*
 * Tracks low-stock alerts for an organization's item templates and turns them into vendor-grouped
 * reorder data and a plain-text purchase request. CheckAndCreateAlertsAsync compares each active
 * threshold with a live count of non-deleted items. When stock is below the minimum and no active
 * alert exists for that template and location, it inserts an alert through CreateAlertAsync. The
 * read methods start from GetActiveAlertsAsync or GetAlertsByVendorAsync, which eager-load
 * template, vendor and location, and group results under the vendor's name or NoVendorGroupName.
 * Acknowledging or dismissing moves an alert out of Active status, which hides it from every later
 * read and lets a new alert be raised for the same template and location.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    public class StockAlertService : IStockAlertService
    {
        /// <summary>
        /// Shared key for alerts whose template has no import job, or whose job has no vendor. The
        /// grouping methods emit it, and GetAlertsByVendorAsync accepts it back, as it does null or
        /// empty, to select those same alerts.
        /// </summary>
        public const string NoVendorGroupName = "No Vendor";

        /// <summary>
        /// Every query and save in this class runs through this one context, so entities loaded by
        /// FindAsync are tracked and written by the next SaveChangesAsync.
        /// </summary>
        private readonly ApplicationDbContext _context;

        public StockAlertService(ApplicationDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Returns the organization's Active alerts, newest first, with template properties, import
        /// job vendor and location loaded, because the grouping and email code reads those
        /// navigations directly from the results.
        /// </summary>
        public async Task<List<StockAlert>> GetActiveAlertsAsync(int organizationId)
        {
            return await _context.StockAlerts
                .Include(a => a.ItemTemplate)
                    .ThenInclude(t => t.Properties)
                .Include(a => a.ItemTemplate)
                    .ThenInclude(t => t.ImportJob)
                        .ThenInclude(j => j.Vendor)
                .Include(a => a.Location)
                .Where(a => a.OrganizationId == organizationId && a.Status == StockAlertStatus.Active)
                .OrderByDescending(a => a.CreatedAt)
                .ToListAsync();
        }

        public async Task<List<StockAlert>> GetAlertsByVendorAsync(int organizationId, string vendorName)
        {
            var query = _context.StockAlerts
                .Include(a => a.ItemTemplate)
                    .ThenInclude(t => t.Properties)
                .Include(a => a.ItemTemplate)
                    .ThenInclude(t => t.ImportJob)
                        .ThenInclude(j => j.Vendor)
                .Include(a => a.Location)
                .Where(a => a.OrganizationId == organizationId && a.Status == StockAlertStatus.Active);

            // Null, empty or the NoVendorGroupName label all select vendorless alerts, mirroring
            // how the grouping methods compute their keys with vendor?.Name ?? NoVendorGroupName.
            if (string.IsNullOrEmpty(vendorName) || vendorName == NoVendorGroupName)
            {
                query = query.Where(a => a.ItemTemplate.ImportJob == null || a.ItemTemplate.ImportJob.Vendor == null);
            }
            else
            {
                // Otherwise the alert's template must reach, through its import job, a vendor
                // whose Name equals vendorName.
                query = query.Where(a => a.ItemTemplate.ImportJob != null && 
                                         a.ItemTemplate.ImportJob.Vendor != null && 
                                         a.ItemTemplate.ImportJob.Vendor.Name == vendorName);
            }

            return await query.OrderByDescending(a => a.CreatedAt).ToListAsync();
        }

        /// <summary>
        /// Inserts and saves one Active alert immediately, taking the organization from the
        /// template rather than from the caller; an unknown template id throws ArgumentException
        /// before anything is added.
        /// </summary>
        public async Task<StockAlert> CreateAlertAsync(int itemTemplateId, int? locationId, int currentStock, int threshold)
        {
            var template = await _context.ItemTemplates.FindAsync(itemTemplateId);
            if (template == null)
            {
                throw new ArgumentException("Item template not found");
            }

            var alert = new StockAlert
            {
                ItemTemplateId = itemTemplateId,
                LocationId = locationId,
                CurrentStock = currentStock,
                ThresholdLevel = threshold,
                Status = StockAlertStatus.Active,
                OrganizationId = template.OrganizationId
            };

            _context.StockAlerts.Add(alert);
            await _context.SaveChangesAsync();
            return alert;
        }

        /// <summary>
        /// An unknown alertId is ignored without error. Notes are replaced only when non-empty, so
        /// acknowledging without notes keeps any earlier text.
        /// </summary>
        public async Task AcknowledgeAlertAsync(int alertId, string userId, string? notes = null)
        {
            var alert = await _context.StockAlerts.FindAsync(alertId);
            if (alert != null)
            {
                alert.Status = StockAlertStatus.Acknowledged;
                alert.AcknowledgedAt = DateTime.UtcNow;
                alert.AcknowledgedBy = userId;
                if (!string.IsNullOrEmpty(notes))
                {
                    alert.Notes = notes;
                }
                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Follows the same flow as acknowledging but sets Dismissed; the dismissal time and user
        /// are stored in the AcknowledgedAt and AcknowledgedBy fields.
        /// </summary>
        public async Task DismissAlertAsync(int alertId, string userId, string? notes = null)
        {
            var alert = await _context.StockAlerts.FindAsync(alertId);
            if (alert != null)
            {
                alert.Status = StockAlertStatus.Dismissed;
                alert.AcknowledgedAt = DateTime.UtcNow;
                alert.AcknowledgedBy = userId;
                if (!string.IsNullOrEmpty(notes))
                {
                    alert.Notes = notes;
                }
                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Returns true if at least one alert was inserted. Because CreateAlertAsync saves
        /// immediately, a second threshold with the same template and location in this run sees the
        /// first one's alert through AnyAsync and is skipped.
        /// </summary>
        public async Task<bool> CheckAndCreateAlertsAsync(int organizationId)
        {
            var thresholds = await _context.ItemStockThresholds
                .Include(t => t.ItemTemplate)
                .Where(t => t.OrganizationId == organizationId && t.IsActive)
                .ToListAsync();

            var alertsCreated = false;

            foreach (var threshold in thresholds)
            {
                var currentStock = await GetCurrentStockAsync(threshold.ItemTemplateId, threshold.LocationId);
                
                // The comparison is strictly below: with MinimumStock 5, a count of 5 raises
                // nothing, while a count of 4 raises an alert recording stock 4 and threshold 5.
                if (currentStock < threshold.MinimumStock)
                {
                    var existingAlert = await _context.StockAlerts
                        .AnyAsync(a => a.ItemTemplateId == threshold.ItemTemplateId &&
                                       a.LocationId == threshold.LocationId &&
                                       a.Status == StockAlertStatus.Active);

                    if (!existingAlert)
                    {
                        await CreateAlertAsync(threshold.ItemTemplateId, threshold.LocationId, currentStock, threshold.MinimumStock);
                        alertsCreated = true;
                    }
                }
            }

            return alertsCreated;
        }

        /// <summary>
        /// Groups the templates behind active alerts by vendor name. A template alerted at several
        /// locations is listed once per group, placed where its newest alert falls in the
        /// newest-first order.
        /// </summary>
        public async Task<Dictionary<string, List<ItemTemplate>>> GetLowStockItemsByVendorAsync(int organizationId)
        {
            var alerts = await GetActiveAlertsAsync(organizationId);
            var vendorGroups = new Dictionary<string, List<ItemTemplate>>();

            foreach (var alert in alerts)
            {
                var vendor = alert.ItemTemplate.ImportJob?.Vendor;
                var vendorKey = vendor?.Name ?? NoVendorGroupName;

                if (!vendorGroups.ContainsKey(vendorKey))
                {
                    vendorGroups[vendorKey] = new List<ItemTemplate>();
                }

                if (!vendorGroups[vendorKey].Any(t => t.Id == alert.ItemTemplateId))
                {
                    vendorGroups[vendorKey].Add(alert.ItemTemplate);
                }
            }

            return vendorGroups;
        }

        public async Task<List<VendorLowStockViewModel>> GetLowStockItemsWithQuantitiesAsync(int organizationId)
        {
            var alerts = await GetActiveAlertsAsync(organizationId);
            var vendorGroups = new Dictionary<string, VendorLowStockViewModel>();

            // Holds reorder quantities keyed by template and location. Anonymous-type keys compare
            // by value, so the lookup below matches on both fields. ToDictionaryAsync throws if
            // two active thresholds share a template and location.
            var thresholds = await _context.ItemStockThresholds
                .Where(t => t.OrganizationId == organizationId && t.IsActive)
                .ToDictionaryAsync(t => new { t.ItemTemplateId, t.LocationId }, t => t.ReorderQuantity);

            foreach (var alert in alerts)
            {
                var vendor = alert.ItemTemplate.ImportJob?.Vendor;
                var vendorKey = vendor?.Name ?? NoVendorGroupName;

                if (!vendorGroups.ContainsKey(vendorKey))
                {
                    vendorGroups[vendorKey] = new VendorLowStockViewModel
                    {
                        VendorId = vendor?.Id,
                        VendorName = vendorKey
                    };
                }

                var key = new { alert.ItemTemplateId, alert.LocationId };
                // Alerts whose threshold is no longer active find no key, which leaves
                // reorderQuantity null so the fallback applies: a threshold of 5 gives a suggested
                // 10.
                thresholds.TryGetValue(key, out var reorderQuantity);

                var viewModel = new LowStockItemViewModel
                {
                    ItemTemplateId = alert.ItemTemplateId,
                    ItemTemplateName = alert.ItemTemplate.Name,
                    Description = alert.ItemTemplate.Description,
                    CurrentStock = alert.CurrentStock,
                    ThresholdLevel = alert.ThresholdLevel,
                    ReorderQuantity = reorderQuantity ?? (alert.ThresholdLevel * 2), // Default to 2x threshold if not set
                    LocationId = alert.LocationId,
                    LocationName = alert.Location?.Name
                };

                // Each alert becomes its own row, so a template that is low at two locations
                // appears twice under its vendor.
                vendorGroups[vendorKey].LowStockItems.Add(viewModel);
            }

            // Sort vendors: Vendors with names first (alphabetically), then "No Vendor"
            return vendorGroups.Values
                .OrderBy(v => v.VendorId == null)
                .ThenBy(v => v.VendorName)
                .ToList();
        }

        /// <summary>
        /// Builds a plain-text order request for one vendor group, or returns an empty string when
        /// that group has no active alerts. The vendor is looked up by the same name, so the
        /// NoVendorGroupName label normally finds no vendor and the To line shows the placeholder.
        /// </summary>
        public async Task<string> GenerateReorderEmailAsync(int organizationId, string vendorName)
        {
            // Get vendor and organization info
            var vendor = await _context.Vendors
                .FirstOrDefaultAsync(v => v.OrganizationId == organizationId && v.Name == vendorName);
            var organization = await _context.Organizations.FirstOrDefaultAsync(o => o.Id == organizationId);

            var alerts = await GetAlertsByVendorAsync(organizationId, vendorName);
            if (!alerts.Any())
            {
                return string.Empty;
            }

            var emailBody = new System.Text.StringBuilder();

            // Add email header info
            emailBody.AppendLine($"To: {vendor?.ContactEmail ?? "[Vendor Email Not Found]"}");
            // The subject date uses local time, unlike the UTC timestamps written on alerts.
            emailBody.AppendLine($"Subject: Purchase Order Request - {DateTime.Now:yyyy-MM-dd}");
            emailBody.AppendLine();
            emailBody.AppendLine("Dear Supplier,");
            emailBody.AppendLine();
            emailBody.AppendLine("We would like to place an order for the following items:");
            emailBody.AppendLine();
            emailBody.AppendLine("================================================================================");

            // Group by item template to avoid duplicates if multiple locations are low
            var groupedAlerts = alerts
                .GroupBy(a => a.ItemTemplateId)
                .Select(g => g.First())
                .OrderBy(a => a.ItemTemplate.Name)
                .ToList();

            // Alerts arrive newest first, so the row kept for each template is its most recent
            // alert; items are then numbered from 1 in name order.
            int itemNumber = 1;
            foreach (var alert in groupedAlerts)
            {
                // Fetch reorder quantity from threshold table
                var threshold = await _context.ItemStockThresholds
                    .FirstOrDefaultAsync(t => t.ItemTemplateId == alert.ItemTemplateId && 
                                             t.OrganizationId == organizationId && 
                                             t.IsActive);
                
                // This threshold is found by template and organization only, ignoring location,
                // and the first active match is used. With no threshold the quantity is 0; with a
                // threshold lacking ReorderQuantity and a MinimumStock of 4 it is 8.
                var reorderQuantity = threshold?.ReorderQuantity ?? ((threshold?.MinimumStock ?? 0) * 2); // Default to 2x minimum if not set
                
                // SKU is read from the template's eagerly loaded properties by case-insensitive
                // property name, and its line is omitted when the value is missing or empty.
                var sku = alert.ItemTemplate.Properties
                    ?.FirstOrDefault(p => p.PropertyName.Equals("SKU", StringComparison.OrdinalIgnoreCase))
                    ?.PropertyValue;

                emailBody.AppendLine($"{itemNumber}. {alert.ItemTemplate.Name}");
                if (!string.IsNullOrEmpty(sku))
                {
                    emailBody.AppendLine($"   SKU: {sku}");
                }
                emailBody.AppendLine($"   Quantity: {reorderQuantity} units");
                emailBody.AppendLine("--------------------------------------------------------------------------------");
                itemNumber++;
            }

            emailBody.AppendLine();
            emailBody.AppendLine("Please confirm receipt of this order and provide:");
            emailBody.AppendLine("- Availability of items");
            emailBody.AppendLine("- Expected delivery date");
            emailBody.AppendLine("- Total cost including shipping");
            emailBody.AppendLine();
            emailBody.AppendLine("Thank you for your prompt attention to this matter.");
            emailBody.AppendLine();
            emailBody.AppendLine("Best regards,");
            // Signs with the organization name, falling back to a fixed label when the
            // organization row is missing.
            emailBody.AppendLine($"{organization?.Name ?? "Flex Inventory Management"}");

            return emailBody.ToString();
        }

        /// <summary>
        /// Stock is the number of non-deleted item rows for the template, not a summed quantity
        /// field; a null locationId skips the location filter and counts every location.
        /// </summary>
        private async Task<int> GetCurrentStockAsync(int itemTemplateId, int? locationId)
        {
            var query = _context.Items.Where(i => i.TemplateId == itemTemplateId && !i.IsDeleted);

            if (locationId.HasValue)
            {
                query = query.Where(i => i.LocationId == locationId.Value);
            }

            return await query.CountAsync();
        }
    }
}

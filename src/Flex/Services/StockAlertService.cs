/*
 * Tracks low-stock alerts for an organization: it creates them from items below their thresholds,
 * records acknowledgement or dismissal, and groups active alerts by vendor for dashboards and
 * reorder email drafts. Every read path starts from GetActiveAlertsAsync. It then loads the
 * preferred vendors for those alerts in one bulk call and resolves each template's vendor through
 * ResolveVendor. If that fails it uses the vendor of the template's import job, and after that the
 * "No Vendor" group. CheckAndCreateAlertsAsync creates an alert only where no active one exists
 * for the same item and location, so repeated runs do not duplicate alerts. Each write saves
 * through the shared context at once.
 */
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using System.Text;

namespace Flex.Services
{
    public class StockAlertService : IStockAlertService
    {
        /// <summary>
        /// Grouping key used for low-stock templates that have no preferred vendor.  Keeping "No
        /// Vendor" as a distinct group lets the dashboard show those items separately; reorder
        /// email generation filters to the selected vendor's group, so "No Vendor" never becomes
        /// a sendable recipient.
        /// </summary>
        public const string NoVendorGroupName = "No Vendor";

        /// <summary>
        /// Shared by every method; each write calls SaveChangesAsync before returning, so changes
        /// are never left pending between calls.
        /// </summary>
        private readonly ApplicationDbContext _context;

        public StockAlertService(ApplicationDbContext context)
        {
            _context = context;
        }

        public async Task<List<StockAlert>> GetActiveAlertsAsync(int organizationId)
        {
            // Newest alerts come first. The includes load the template's properties, the import
            // job's vendor and the location. ResolveVendor, the SKU lookup and LocationName read
            // these from the returned alerts.
            return await _context.StockAlerts
                .Include(a => a.ItemTemplate)
                    .ThenInclude(t => t.Properties)
                .Include(a => a.ItemTemplate)
                    .ThenInclude(t => t.ImportJob)
                    .ThenInclude(j => j.Vendor)
                .Include(a => a.Location)
                .Where(a => a.OrganizationId == organizationId && 
                           a.Status == StockAlertStatus.Active)
                .OrderByDescending(a => a.CreatedAt)
                .ToListAsync();
        }

        public async Task<List<StockAlert>> GetAlertsByVendorAsync(int organizationId, string vendorName)
        {
            // All active alerts are loaded and then filtered in memory, because the vendor match
            // depends on ResolveVendor rather than on a single column.
            var alerts = await GetActiveAlertsAsync(organizationId);
            // Resolve the preferred vendor once for all alerts, then fall back to the
            // vendor of the item's latest import.
            var preferred = await LoadPreferredVendorsAsync(organizationId, alerts);
            // A null or empty name selects the same alerts as the literal group name: those whose
            // resolved vendor is null. This matches how the grouping methods turn a null vendor
            // into NoVendorGroupName.
            var noVendor = string.IsNullOrEmpty(vendorName) || vendorName == NoVendorGroupName;
            return alerts.Where(a =>
            {
                var vendor = ResolveVendor(a.ItemTemplate, preferred);
                // The in-memory string comparison is exact and case-sensitive, so "Acme" does not
                // match an alert whose vendor is "ACME".
                return noVendor ? vendor == null : vendor?.Name == vendorName;
            }).ToList();
        }

        /// Preferred vendor (by sync id, scoped to the org) with the latest-import vendor as the fallback.
        private static Vendor? ResolveVendor(ItemTemplate template, IReadOnlyDictionary<Guid, Vendor> preferred)
        {
            // A preferred sync id that has no entry in the dictionary falls through to the import
            // job's vendor instead of returning null.
            if (template.PreferredVendorSyncId is { } sid && preferred.TryGetValue(sid, out var v))
                return v;
            return template.ImportJob?.Vendor;
        }

        /// Bulk-load the active templates' preferred vendors, constrained to the caller's organization.
        private Task<Dictionary<Guid, Vendor>> LoadPreferredVendorsAsync(int organizationId, IEnumerable<StockAlert> alerts)
            => ItemVendorLink.LoadAsync(_context, organizationId, alerts.Select(a => a.ItemTemplate?.PreferredVendorSyncId));

        /// Creates a new low-stock alert. The organization is taken from the item template.
        public async Task<StockAlert> CreateAlertAsync(int itemTemplateId, int? locationId, int currentStock, int threshold)
        {
            // Fetch the item template to get the OrganizationId
            var itemTemplate = await _context.ItemTemplates.FindAsync(itemTemplateId);
            // Throws instead of creating an alert with no organization to belong to.
            if (itemTemplate == null)
                throw new ArgumentException("Item template not found");

            var alert = new StockAlert
            {
                ItemTemplateId = itemTemplateId,
                LocationId = locationId,
                CurrentStock = currentStock,
                ThresholdLevel = threshold,
                Status = StockAlertStatus.Active,
                OrganizationId = itemTemplate.OrganizationId
            };

            _context.StockAlerts.Add(alert);
            // Saved immediately, so the returned alert carries its generated key. Inside the
            // CheckAndCreateAlertsAsync loop, each new alert is a separate save.
            await _context.SaveChangesAsync();
            
            return alert;
        }

        public async Task AcknowledgeAlertAsync(int alertId, string userId, string? notes = null)
        {
            var alert = await _context.StockAlerts.FindAsync(alertId);
            // An unknown id is a silent no-op; nothing is thrown.
            if (alert != null)
            {
                alert.Status = StockAlertStatus.Acknowledged;
                alert.AcknowledgedAt = DateTime.UtcNow;
                alert.AcknowledgedBy = userId;
                // Notes are only replaced when new text is given, so acknowledging without notes
                // keeps any earlier notes.
                if (!string.IsNullOrEmpty(notes))
                    alert.Notes = notes;
                    
                await _context.SaveChangesAsync();
            }
        }

        public async Task DismissAlertAsync(int alertId, string userId, string? notes = null)
        {
            var alert = await _context.StockAlerts.FindAsync(alertId);
            if (alert != null)
            {
                // Dismissal reuses the AcknowledgedAt and AcknowledgedBy fields to record who
                // acted and when; only Status tells the two outcomes apart. Either status removes
                // the alert from the active list. It also lets CheckAndCreateAlertsAsync open a
                // fresh alert for the same item and location later.
                alert.Status = StockAlertStatus.Dismissed;
                alert.AcknowledgedAt = DateTime.UtcNow;
                alert.AcknowledgedBy = userId;
                if (!string.IsNullOrEmpty(notes))
                    alert.Notes = notes;
                    
                await _context.SaveChangesAsync();
            }
        }

        public async Task<bool> CheckAndCreateAlertsAsync(int organizationId)
        {
            // Resolve below-threshold items up front.
            var pairs = await ReorderPointService.ComputeBelowThresholdAsync(_context, organizationId);
            // True if at least one alert was created in this run; false when every below-threshold
            // pair already had an active alert, or there were none.
            var alertsCreated = false;

            // One existence query runs per pair, plus one save per alert created.
            foreach (var (threshold, currentStock) in pairs)
            {
                // Check if alert already exists
                var existingAlert = await _context.StockAlerts
                    .AnyAsync(a => a.ItemTemplateId == threshold.ItemTemplateId && 
                                  a.LocationId == threshold.LocationId && 
                                  a.Status == StockAlertStatus.Active);

                if (!existingAlert)
                {
                    // The threshold's MinimumStock becomes the alert's ThresholdLevel, which the
                    // quantity fallbacks below double.
                    await CreateAlertAsync(
                        threshold.ItemTemplateId,
                        threshold.LocationId,
                        currentStock,
                        threshold.MinimumStock
                    );
                    alertsCreated = true;
                }
            }

            return alertsCreated;
        }

        public async Task<Dictionary<string, List<ItemTemplate>>> GetLowStockItemsByVendorAsync(int organizationId)
        {
            var alerts = await GetActiveAlertsAsync(organizationId);
            var preferred = await LoadPreferredVendorsAsync(organizationId, alerts);
            var grouped = new Dictionary<string, List<ItemTemplate>>();
            
            foreach (var alert in alerts)
            {
                // Preferred vendor, then latest import's vendor fallback.
                var vendorName = ResolveVendor(alert.ItemTemplate, preferred)?.Name ?? NoVendorGroupName;
                    
                // Groups are keyed by vendor name, so two vendor records with the same name fall
                // into one group.
                if (!grouped.ContainsKey(vendorName))
                {
                    grouped[vendorName] = new List<ItemTemplate>();
                }
                
                // A template alerted at several locations appears only once per vendor group. This
                // check scans the group's list linearly.
                if (!grouped[vendorName].Any(t => t.Id == alert.ItemTemplateId))
                {
                    grouped[vendorName].Add(alert.ItemTemplate);
                }
            }
            
            return grouped;
        }

        public async Task<List<Flex.ViewModels.VendorLowStockViewModel>> GetLowStockItemsWithQuantitiesAsync(int organizationId)
        {
            var alerts = await GetActiveAlertsAsync(organizationId);
            var preferred = await LoadPreferredVendorsAsync(organizationId, alerts);
            var grouped = new Dictionary<string, Flex.ViewModels.VendorLowStockViewModel>();
            
            // Pull all of the org's active thresholds in ONE query instead of one query per alert.
            // Rows selected as (item, location, reorder) and indexed first-wins per key (ordered
            // by id), so two active thresholds sharing an item+location don't throw.
            var activeRows = await _context.ItemStockThresholds
                .Where(t => t.OrganizationId == organizationId && t.IsActive)
                .OrderBy(t => t.Id)
                .Select(t => new { t.ItemTemplateId, t.LocationId, t.ReorderQuantity })
                .ToListAsync();
            // Keyed by item and location. The value can itself be null when a threshold has no
            // ReorderQuantity.
            var thresholdMap = new Dictionary<(int ItemTemplateId, int? LocationId), int?>();
            foreach (var t in activeRows)
            {
                var key = (t.ItemTemplateId, t.LocationId);
                // Rows are ordered by Id, so the lowest-id threshold wins. For example, ids 7 and
                // 3 on the same item and location keep id 3's quantity, and no duplicate-key
                // exception is raised.
                if (!thresholdMap.ContainsKey(key))
                    thresholdMap[key] = t.ReorderQuantity;
            }
            
            foreach (var alert in alerts)
            {
                // Preferred vendor, then latest import's vendor fallback.
                var vendor = ResolveVendor(alert.ItemTemplate, preferred);
                var vendorName = vendor?.Name ?? NoVendorGroupName;
                
                if (!grouped.ContainsKey(vendorName))
                {
                    // VendorId comes from the first alert that creates the group. For "No Vendor"
                    // it is null, which drives the final sort.
                    grouped[vendorName] = new Flex.ViewModels.VendorLowStockViewModel
                    {
                        VendorId = vendor?.Id,
                        VendorName = vendorName
                    };
                }
                
                // ReorderQuantity is a per-item-location threshold: key on both so the same
                // item at two locations can carry different reorder quantities.
                var thresholdKey = (alert.ItemTemplateId, alert.LocationId);
                // A missing key and a null ReorderQuantity both end up null here, and both take
                // the doubling fallback below.
                var reorderQuantity = thresholdMap.TryGetValue(thresholdKey, out var qty)
                    ? qty
                    : null;
                
                // Unlike GetLowStockItemsByVendorAsync, there is one row per alert, so the same
                // item at two locations appears twice. The reorder quantity defaults to twice the
                // threshold: ThresholdLevel 5 with no reorder quantity gives 10.
                grouped[vendorName].LowStockItems.Add(new Flex.ViewModels.LowStockItemViewModel
                {
                    ItemTemplateId = alert.ItemTemplateId,
                    ItemTemplateName = alert.ItemTemplate.Name,
                    Description = alert.ItemTemplate.Description,
                    CurrentStock = alert.CurrentStock,
                    ThresholdLevel = alert.ThresholdLevel,
                    ReorderQuantity = reorderQuantity ?? alert.ThresholdLevel * 2,
                    LocationId = alert.LocationId,
                    LocationName = alert.Location?.Name
                });
            }
            
            // Sort vendors with "No Vendor" last
            return grouped.Values.OrderBy(v => v.VendorId == null).ThenBy(v => v.VendorName).ToList();
        }

        public async Task<string> GenerateReorderEmailAsync(int organizationId, string vendorName)
        {
            // Looked up by exact name within the organization. For "No Vendor" or an unknown name
            // this is null, and the To line gets a placeholder.
            var vendor = await _context.Vendors
                .FirstOrDefaultAsync(v => v.OrganizationId == organizationId && v.Name == vendorName);

            var org = await _context.Organizations
                .FirstOrDefaultAsync(o => o.Id == organizationId);

            var vendorAlerts = await GetAlertsByVendorAsync(organizationId, vendorName);

            // An empty string means there are no active alerts for this vendor, so there is
            // nothing to draft.
            if (!vendorAlerts.Any())
                return string.Empty;

            var draft = new StringBuilder();
            draft.AppendLine($"To: {vendor?.ContactEmail ?? "[Vendor Email Not Found]"}");
            // Uses the server's local date, not UTC.
            draft.AppendLine($"Subject: Purchase Order Request - {DateTime.Now:yyyy-MM-dd}");
            draft.AppendLine();
            draft.AppendLine("Dear Supplier,");
            draft.AppendLine();
            draft.AppendLine("We would like to place an order for the following items:");
            draft.AppendLine();
            draft.AppendLine("================================================================================");
            
            // Duplicate alerts for one item collapse to the first in list order, which is the
            // newest because the active alerts are sorted by CreatedAt descending. That alert's
            // location decides which threshold supplies the quantity.
            var uniqueItems = vendorAlerts
                .GroupBy(a => a.ItemTemplateId)
                .Select(g => g.First())
                .OrderBy(a => a.ItemTemplate.Name)
                .ToList();
            
            var itemNumber = 1;
            foreach (var alert in uniqueItems)
            {
                // One query per listed item. The lowest-id active threshold for that item,
                // location and organization is used, the same first-wins rule as the dashboard
                // map.
                var threshold = await _context.ItemStockThresholds
                    .OrderBy(t => t.Id)
                    .FirstOrDefaultAsync(t => t.ItemTemplateId == alert.ItemTemplateId && 
                                            t.LocationId == alert.LocationId &&
                                            t.OrganizationId == organizationId && 
                                            t.IsActive);
                
                // The quantity is ReorderQuantity if set, otherwise twice MinimumStock. With no
                // matching threshold it is 0. For example, a null reorder quantity with
                // MinimumStock 4 gives 8 units.
                var quantity = threshold?.ReorderQuantity ?? (threshold?.MinimumStock ?? 0) * 2;

                // The property name is matched case-insensitively, so "sku" also counts. The SKU
                // line is omitted when no value is found.
                var sku = alert.ItemTemplate.Properties?
                    .FirstOrDefault(p => p.PropertyName.Equals("SKU", StringComparison.OrdinalIgnoreCase))?.PropertyValue;
                    
                draft.AppendLine($"{itemNumber}. {alert.ItemTemplate.Name}");
                if (!string.IsNullOrEmpty(sku))
                {
                    draft.AppendLine($"   SKU: {sku}");
                }
                draft.AppendLine($"   Quantity: {quantity} units");
                draft.AppendLine("--------------------------------------------------------------------------------");
                
                itemNumber++;
            }
            
            draft.AppendLine();
            draft.AppendLine("Please confirm receipt of this order and provide:");
            draft.AppendLine("- Availability of items");
            draft.AppendLine("- Expected delivery date");
            draft.AppendLine("- Total cost including shipping");
            draft.AppendLine();
            draft.AppendLine("Thank you for your prompt attention to this matter.");
            draft.AppendLine();
            draft.AppendLine("Best regards,");
            // Falls back to a fixed signature when the organization row is not found.
            draft.AppendLine(org?.Name ?? "Flex Inventory Management");

            return draft.ToString();
        }
    }
}

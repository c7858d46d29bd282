/*
 * Manages the barcodes attached to item templates in an Entity Framework Core database, scoped by
 * organization. It covers lookups by value and type, uniqueness and conflict checks, adding,
 * soft-removing and re-marking the primary barcode, generating sequential internal codes, copying
 * a template's barcodes onto its items, and rendering a PDF sheet of a template's symbols with
 * QuestPDF and ZXing. GenerateBarcodeAsync takes the organization from the injected tenant
 * context, while the other methods that filter by organization take it as a parameter. Mutating
 * methods change tracked entities and then commit them with SaveChangesAsync; the item sync saves
 * twice, deleting first and inserting second.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using ZXing;

namespace Flex.Services
{
    /// <summary>
    /// Service for managing item template barcodes
    /// Provides barcode-to-template lookup, validation, and management operations
    /// </summary>
    public class TemplateBarcodeService : ITemplateBarcodeService
    {
        private readonly ApplicationDbContext _context;
        private readonly ILogger<TemplateBarcodeService> _logger;
        /// <summary>
        /// Supplies the organization id only to GenerateBarcodeAsync; every other method relies on
        /// the organizationId argument it is given.
        /// </summary>
        private readonly ITenantContext _tenant;

        public TemplateBarcodeService(
            ApplicationDbContext context,
            ILogger<TemplateBarcodeService> logger,
            ITenantContext tenant)
        {
            _context = context;
            _tenant = tenant;
            _logger = logger;
        }

        public async Task<byte[]?> GenerateBarcodeAsync(int templateId, CancellationToken ct = default)
        {
            // Loads the template with its barcodes, limited to the current tenant's organization,
            // so a template owned by another organization returns null just like a missing id.
            var template = await _context.ItemTemplates
                .Include(t => t.Barcodes)
                .FirstOrDefaultAsync(t => t.Id == templateId && t.OrganizationId == _tenant.OrganizationId, ct);
            if (template == null)
                return null;

            // Sorting descending on the boolean puts the primary barcode (true) first, and the
            // rest follow alphabetically by value.
            var barcodes = template.Barcodes.OrderByDescending(b => b.IsPrimary).ThenBy(b => b.BarcodeValue).ToList();
            // Lays out a Letter page with 40pt margins and returns the rendered PDF as bytes.
            return QuestPDF.Fluent.Document.Create(container => container.Page(page =>
            {
                page.Size(QuestPDF.Helpers.PageSizes.Letter);
                page.Margin(40);
                page.Content().Column(column =>
                {
                    column.Item().Text(template.Name).FontSize(20).Bold();
                    if (!string.IsNullOrWhiteSpace(template.Description))
                        column.Item().Text(template.Description).FontSize(11);
                    // A template with no barcodes still yields a PDF, showing only the name, the
                    // optional description and this placeholder line.
                    if (barcodes.Count == 0)
                        column.Item().Text("No barcode").FontSize(14);
                    foreach (var barcode in barcodes)
                    {
                        // The label reads like "12345  (EAN13, primary)", and a primary barcode is
                        // printed at 26pt instead of 14pt so it stands out.
                        column.Item().PaddingTop(12).Text($"{barcode.BarcodeValue}  ({barcode.Type}{(barcode.IsPrimary ? ", primary" : "")})").FontSize(barcode.IsPrimary ? 26 : 14);
                        column.Item().PaddingTop(4).Element(slot => DrawSymbol(slot, barcode));
                    }
                });
            })).GeneratePdf();
        }

        /// <summary>
        /// Draws the barcode's symbol as black bars from ZXing's module matrix: a QR type as a QR
        /// code, every other type as Code 128, which carries any ASCII value, at most as wide as
        /// the Letter page between its margins. A value the symbology cannot carry leaves the slot
        /// empty; the value printed above it still names it.
        /// </summary>
        private static void DrawSymbol(QuestPDF.Infrastructure.IContainer slot, ItemTemplateBarcode barcode)
        {
            // The prefix test ignores case, so "QR", "qr" and "QRCode" all render as QR, while a
            // type such as "EAN13" falls through to Code 128.
            var qr = barcode.Type.StartsWith("QR", StringComparison.OrdinalIgnoreCase);
            ZXing.Common.BitMatrix matrix;
            // Width 0 asks ZXing for its minimum size, giving one matrix cell per module; height 1
            // gives Code 128 a single row, which is stretched vertically when drawn. Only
            // ArgumentException is caught, so any other exception from the encoder propagates to
            // the caller.
            try { matrix = new MultiFormatWriter().encode(barcode.BarcodeValue, qr ? BarcodeFormat.QR_CODE : BarcodeFormat.CODE_128, 0, qr ? 0 : 1); }
            catch (ArgumentException) { return; }
            // 612pt is the Letter width, so 532pt is the usable width between the margins. For a
            // Code 128 matrix 200 cells wide, 532/200 = 2.66 and the minimum keeps 1.5pt, giving a
            // 300pt bar. At 500 cells the cap wins at about 1.06pt. A 29-cell QR stays at 3pt,
            // giving an 87pt square.
            var module = Math.Min(qr ? 3f : 1.5f, (612f - 2 * 40) / matrix.Width);
            slot.Column(lines =>
            {
                // Each matrix row becomes one line of the column. QR rows are one module tall so
                // the symbol stays square, and the single Code 128 row is drawn 50pt tall.
                for (var y = 0; y < matrix.Height; y++)
                    lines.Item().Height(qr ? module : 50).Row(row =>
                    {
                        // Run-length drawing: the inner loop advances end while cells match the
                        // colour at x, then x jumps to end. A row 1,1,0,1 yields three items: 2
                        // modules dark, 1 light and 1 dark. Light runs get no background and stay
                        // blank.
                        for (int x = 0, end; x < matrix.Width; x = end)
                        {
                            for (end = x; end < matrix.Width && matrix[end, y] == matrix[x, y]; end++) { }
                            var run = row.ConstantItem((end - x) * module);
                            if (matrix[x, y])
                                run.Background(Colors.Black);
                        }
                    });
            });
        }

        /// <summary>
        /// Find barcode record by barcode value within the organization
        /// Optional type parameter to match specific barcode type
        /// </summary>
        public async Task<ItemTemplateBarcode?> FindTemplateBarcodeAsync(string barcodeValue, int organizationId, string? type = null)
        {
            // Value and organization must both match exactly; the type is matched only when one is
            // supplied.
            IQueryable<ItemTemplateBarcode> query = _context.ItemTemplateBarcodes
                .Where(b => b.BarcodeValue == barcodeValue && b.OrganizationId == organizationId);
            
            // A null, empty or whitespace-only type skips the type filter, so a barcode of any
            // type can match.
            if (!string.IsNullOrWhiteSpace(type))
            {
                query = query.Where(b => b.Type == type);
            }
            
            // No ordering is applied, so when the same value exists under several types, which
            // record is returned is not fixed.
            return await query
                .Include(b => b.ItemTemplate)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Find template by barcode value within the organization (any type)
        /// </summary>
        public async Task<ItemTemplate?> FindTemplateByBarcodeValueAsync(string barcodeValue, int organizationId)
        {
            // Matches on value alone, ignoring type, and also loads the template's category for
            // the caller.
            var barcode = await _context.ItemTemplateBarcodes
                .Where(b => b.BarcodeValue == barcodeValue && b.OrganizationId == organizationId)
                .Include(b => b.ItemTemplate)
                    .ThenInclude(t => t.Category)
                .FirstOrDefaultAsync();
                
            // Returns null when no barcode has this value in the organization.
            return barcode?.ItemTemplate;
        }

        /// <summary>
        /// Check if barcode value/type combination is unique in the organization
        /// </summary>
        public async Task<bool> IsBarcodeUniqueAsync(string barcodeValue, string type, int organizationId, int? excludeTemplateId = null)
        {
            // Uniqueness is per value, type and organization, so the same value stored under a
            // different type still counts as unique.
            var query = _context.ItemTemplateBarcodes
                .Where(b => b.BarcodeValue == barcodeValue && b.Type == type && b.OrganizationId == organizationId);

            // Excluding a template lets an edit of that template re-save its own barcodes without
            // colliding with them.
            if (excludeTemplateId.HasValue)
            {
                query = query.Where(b => b.ItemTemplateId != excludeTemplateId.Value);
            }

            var exists = await query.AnyAsync();
            return !exists;
        }

        /// <summary>
        /// Check if barcode conflicts with existing items/barcodes in the organization
        /// Returns conflict information if found, null otherwise
        /// </summary>
        public async Task<BarcodeConflictInfo?> CheckBarcodeConflictAsync(string barcodeValue, string type, int organizationId, int? excludeTemplateId = null)
        {
            // Check for exact barcode conflict (same value AND same type)
            var exactMatchQuery = _context.ItemTemplateBarcodes
                .Include(b => b.ItemTemplate)
                .Where(b => b.BarcodeValue == barcodeValue && b.Type == type && b.OrganizationId == organizationId);

            if (excludeTemplateId.HasValue)
            {
                exactMatchQuery = exactMatchQuery.Where(b => b.ItemTemplateId != excludeTemplateId.Value);
            }

            var exactMatch = await exactMatchQuery.FirstOrDefaultAsync();
            
            if (exactMatch != null)
            {
                var itemName = exactMatch.ItemTemplate.IsNameOverwritten && !string.IsNullOrEmpty(exactMatch.ItemTemplate.Name)
                    ? exactMatch.ItemTemplate.Name
                    : exactMatch.ItemTemplate.AutoGeneratedName ?? exactMatch.ItemTemplate.Name;

                return new BarcodeConflictInfo
                {
                    HasExactMatch = true,
                    HasValueMatch = true,
                    ConflictingItemName = itemName,
                    ConflictingBarcodeType = exactMatch.Type,
                    ConflictingTemplateId = exactMatch.ItemTemplateId
                };
            }

            // Check for value conflict (same barcode value, any type)
            var valueMatchQuery = _context.ItemTemplateBarcodes
                .Include(b => b.ItemTemplate)
                .Where(b => b.BarcodeValue == barcodeValue && b.OrganizationId == organizationId);

            if (excludeTemplateId.HasValue)
            {
                valueMatchQuery = valueMatchQuery.Where(b => b.ItemTemplateId != excludeTemplateId.Value);
            }

            var valueMatch = await valueMatchQuery.FirstOrDefaultAsync();

            if (valueMatch != null)
            {
                var itemName = valueMatch.ItemTemplate.IsNameOverwritten && !string.IsNullOrEmpty(valueMatch.ItemTemplate.Name)
                    ? valueMatch.ItemTemplate.Name
                    : valueMatch.ItemTemplate.AutoGeneratedName ?? valueMatch.ItemTemplate.Name;

                return new BarcodeConflictInfo
                {
                    HasExactMatch = false,
                    HasValueMatch = true,
                    ConflictingItemName = itemName,
                    ConflictingBarcodeType = valueMatch.Type,
                    ConflictingTemplateId = valueMatch.ItemTemplateId
                };
            }

            // Null means no other template in the organization uses this value under any type,
            // after the optional exclusion.
            return null;
        }

        /// <summary>
        /// Add a barcode to an existing template
        /// Validates uniqueness before adding
        /// </summary>
        public async Task<ItemTemplateBarcode> AddBarcodeAsync(int templateId, string barcodeValue, string type, bool isPrimary, int organizationId)
        {
            // Validate template exists and belongs to organization
            var template = await _context.ItemTemplates
                .Where(t => t.Id == templateId && t.OrganizationId == organizationId)
                .FirstOrDefaultAsync();

            // Checks the template before the barcode, so a wrong organization fails here rather
            // than with a uniqueness error.
            if (template == null)
            {
                throw new InvalidOperationException($"Template {templateId} not found or does not belong to organization {organizationId}");
            }

            // Validate barcode uniqueness
            var isUnique = await IsBarcodeUniqueAsync(barcodeValue, type, organizationId);
            if (!isUnique)
            {
                throw new InvalidOperationException($"Barcode '{barcodeValue}' with type '{type}' already exists in this organization");
            }

            // Determine if this should be primary
            var existingBarcodes = await _context.ItemTemplateBarcodes
                .Where(b => b.ItemTemplateId == templateId)
                .ToListAsync();

            var shouldBePrimary = isPrimary;

            // If this is the first barcode, automatically make it primary
            if (existingBarcodes.Count == 0)
            {
                shouldBePrimary = true;
                _logger.LogInformation(
                    "Automatically setting barcode as primary (first barcode for template {TemplateId})",
                    templateId);
            }
            
            // If this is the new primary, update existing primary flags
            if (shouldBePrimary)
            {
                // Clears every existing primary flag when the new barcode takes over. When the new
                // barcode is not primary, the existing flags are left as they are.
                foreach (var existing in existingBarcodes)
                {
                    existing.IsPrimary = false;
                }
            }

            var newBarcode = new ItemTemplateBarcode
            {
                ItemTemplateId = templateId,
                OrganizationId = organizationId,
                BarcodeValue = barcodeValue,
                Type = type,
                IsPrimary = shouldBePrimary,
                CreatedAt = DateTime.UtcNow
            };

            _context.ItemTemplateBarcodes.Add(newBarcode);
            // One SaveChangesAsync commits both the cleared flags and the new row, so the primary
            // switch and the insert are stored together.
            await _context.SaveChangesAsync();

            _logger.LogInformation(
                "Added barcode {BarcodeValue} ({Type}) to template {TemplateId}",
                barcodeValue, type, templateId);

            return newBarcode;
        }

        /// <summary>
        /// Remove a barcode from a template
        /// Ensures template still has at least one barcode
        /// </summary>
        public async Task<bool> RemoveBarcodeAsync(int barcodeId, int organizationId)
        {
            // Loads the template and its full barcode collection through the barcode, so a
            // successor primary can be chosen without another query.
            var barcode = await _context.ItemTemplateBarcodes
                .Where(b => b.Id == barcodeId && b.OrganizationId == organizationId)
                .Include(b => b.ItemTemplate)
                    .ThenInclude(t => t.Barcodes)
                .FirstOrDefaultAsync();

            if (barcode == null)
            {
                _logger.LogWarning(
                    "Barcode {BarcodeId} not found or does not belong to organization {OrganizationId}",
                    barcodeId, organizationId);
                // False covers both a missing id and a barcode owned by another organization.
                return false;
            }

            // If this is the primary barcode and there are other barcodes, mark another as primary
            if (barcode.IsPrimary && barcode.ItemTemplate.Barcodes.Count > 1)
            {
                // The successor is simply the first other barcode in the loaded collection's
                // order, not one picked by type or value.
                var newPrimary = barcode.ItemTemplate.Barcodes
                    .FirstOrDefault(b => b.Id != barcodeId);
                    
                if (newPrimary != null)
                {
                    newPrimary.IsPrimary = true;
                }
            }

            // Soft delete the barcode
            barcode.IsDeleted = true;
            // Soft delete: the row stays in the table, marked deleted with a UTC timestamp.
            barcode.DeletedAt = DateTime.UtcNow;
            
            await _context.SaveChangesAsync();

            _logger.LogInformation(
                "Soft-deleted barcode {BarcodeId} ({BarcodeValue}) from template {TemplateId}",
                barcodeId, barcode.BarcodeValue, barcode.ItemTemplateId);

            return true;
        }

        /// <summary>
        /// Set a barcode as the primary for its template
        /// </summary>
        public async Task<bool> SetPrimaryBarcodeAsync(int barcodeId, int templateId, int organizationId)
        {
            // Loads every barcode of the template in this organization, so the target's membership
            // and the flag reset come from the same list.
            var barcodes = await _context.ItemTemplateBarcodes
                .Where(b => b.ItemTemplateId == templateId && b.OrganizationId == organizationId)
                .ToListAsync();
                
            var targetBarcode = barcodes.FirstOrDefault(b => b.Id == barcodeId);
            // A barcode id that belongs to a different template is not in the list and ends up
            // here, returning false.
            if (targetBarcode == null)
            {
                _logger.LogWarning(
                    "Barcode {BarcodeId} not found for template {TemplateId} in organization {OrganizationId}",
                    barcodeId, templateId, organizationId);
                return false;
            }

            // Clear all primary flags for this template
            foreach (var barcode in barcodes)
            {
                barcode.IsPrimary = false;
            }

            // Set the target barcode as primary
            targetBarcode.IsPrimary = true;
            
            await _context.SaveChangesAsync();

            _logger.LogInformation(
                "Set barcode {BarcodeId} ({BarcodeValue}) as primary for template {TemplateId}",
                barcodeId, targetBarcode.BarcodeValue, templateId);

            return true;
        }

        /// <summary>
        /// Get all barcodes for a template (primary first, then by type and value)
        /// </summary>
        public async Task<List<ItemTemplateBarcode>> GetTemplateBarcodeAsync(int templateId)
        {
            // Filters by template only, with no organization check, and orders primary first, then
            // by type and value.
            return await _context.ItemTemplateBarcodes
                .Where(b => b.ItemTemplateId == templateId)
                .OrderByDescending(b => b.IsPrimary)
                .ThenBy(b => b.Type)
                .ThenBy(b => b.BarcodeValue)
                .ToListAsync();
        }

        /// <summary>
        /// Get distinct barcode types used in the organization
        /// </summary>
        public async Task<List<string>> GetDistinctBarcodeTypesAsync(int organizationId)
        {
            // Returns each type once, sorted alphabetically, which is useful for filling a type
            // picker.
            return await _context.ItemTemplateBarcodes
                .Where(b => b.OrganizationId == organizationId)
                .Select(b => b.Type)
                .Distinct()
                .OrderBy(t => t)
                .ToListAsync();
        }

        /// <summary>
        /// Generate next internal barcode for organization
        /// </summary>
        public async Task<string> GenerateNextInternalBarcodeAsync(int organizationId, string prefix = "INT")
        {
            // Find highest existing internal barcode for this organization
            var existingInternals = await _context.ItemTemplateBarcodes
                .Where(b => b.OrganizationId == organizationId && 
                           b.Type == "Internal" && 
                           b.BarcodeValue.StartsWith(prefix + "-"))
                .Select(b => b.BarcodeValue)
                .ToListAsync();

            var maxNumber = 0;
            
            foreach (var barcodeValue in existingInternals)
            {
                // Only values with exactly one hyphen and a numeric tail count. "INT-000042"
                // yields 42, while "INT-12-A" splits into three parts and is ignored.
                var parts = barcodeValue.Split('-');
                if (parts.Length == 2 && int.TryParse(parts[1], out int number))
                {
                    if (number > maxNumber)
                    {
                        maxNumber = number;
                    }
                }
            }

            // With 42 as the highest number, this produces "INT-000043". D6 pads to six digits but
            // does not truncate, so 1000000 prints in full.
            var nextNumber = maxNumber + 1;
            var newBarcode = $"{prefix}-{nextNumber:D6}";
            
            _logger.LogInformation(
                "Generated internal barcode {BarcodeValue} for organization {OrganizationId} (template)",
                newBarcode, organizationId);
                
            // The value is only returned, not stored, so repeated calls give the same code until a
            // barcode with it is saved.
            return newBarcode;
        }

        /// <summary>
        /// Synchronize all barcodes from a template to all associated items
        /// This clears existing item barcodes and replaces them with template barcodes
        /// </summary>
        public async Task SyncBarcodesToItemsAsync(int templateId, int organizationId)
        {
            // Get template barcodes
            var templateBarcodes = await _context.ItemTemplateBarcodes
                .Where(b => b.ItemTemplateId == templateId)
                .OrderByDescending(b => b.IsPrimary)
                .ThenBy(b => b.Type)
                .ToListAsync();

            // Get all active items for this template
            var items = await _context.Items
                .Include(i => i.Barcodes)
                .Where(i => i.TemplateId == templateId && 
                           i.OrganizationId == organizationId && 
                           !i.IsDeleted)
                .ToListAsync();

            _logger.LogInformation(
                "Syncing {BarcodeCount} barcodes from template {TemplateId} to {ItemCount} items",
                templateBarcodes.Count, templateId, items.Count);

            // Delete existing item barcodes to avoid unique constraint violations
            foreach (var item in items)
            {
                // Items with no barcode collection or an empty one are skipped. If the template
                // has no barcodes, items simply end up with none active.
                if (item.Barcodes != null && item.Barcodes.Any())
                {
                    _logger.LogDebug(
                        "Removing {Count} existing barcodes from item {ItemId}",
                        item.Barcodes.Count, item.Id);
                    
                    foreach (var barcode in item.Barcodes)
                    {
                        // Every existing item barcode is soft-deleted, including any not copied
                        // from the template.
                        barcode.IsDeleted = true;
                        barcode.DeletedAt = DateTime.UtcNow;
                    }
                }
            }

            // Save the deletion first to avoid constraint violations
            try
            {
                // The deletions are committed before any inserts. If this save throws, the rethrow
                // stops the method before new rows are added.
                await _context.SaveChangesAsync();
                _logger.LogInformation(
                    "Cleared existing barcodes from {ItemCount} items",
                    items.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "Failed to clear existing barcodes before sync for template {TemplateId}", 
                    templateId);
                throw; // Re-throw to handle at higher level
            }

            // Add new barcodes from template to all items
            foreach (var item in items)
            {
                // Each item gets a copy of every template barcode, with its IsPrimary flag. For
                // example, 3 barcodes and 4 items queue 12 inserts.
                foreach (var templateBarcode in templateBarcodes)
                {
                    var itemBarcode = new ItemBarcode
                    {
                        ItemId = item.Id,
                        OrganizationId = organizationId,
                        BarcodeValue = templateBarcode.BarcodeValue,
                        Type = templateBarcode.Type,
                        IsPrimary = templateBarcode.IsPrimary,
                        CreatedAt = DateTime.UtcNow
                    };

                    _context.ItemBarcodes.Add(itemBarcode);
                }
            }

            // Save the new barcodes
            try
            {
                // The two saves are separate, so if this one fails, the deletions committed by the
                // first save stay in place.
                await _context.SaveChangesAsync();
                _logger.LogInformation(
                    "Successfully synced barcodes from template {TemplateId} to {ItemCount} items",
                    templateId, items.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "Failed to add new barcodes during sync for template {TemplateId}. Template barcodes: {BarcodeValues}",
                    templateId, string.Join(", ", templateBarcodes.Select(b => $"{b.Type}:{b.BarcodeValue}")));
                throw;
            }
        }
    }
}

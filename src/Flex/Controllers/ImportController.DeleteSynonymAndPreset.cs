/*
 * Two POST endpoints delete an organization-scoped header synonym or preset for the signed-in user
 * and answer with JSON holding success and, on failure, a message. Each resolves the user first
 * and stops if none is found. Synonym deletion checks ownership in the database, then hands
 * removal to the header interpretation service. Preset deletion loads and removes the entity
 * itself. Exceptions are logged with the id and reported as a generic failure.
 */
using Flex.Data;
using Flex.Helpers;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using System.IO.Compression;

namespace Flex.Controllers
{
    public partial class ImportController : Controller
    {
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeleteSynonym(int id)
        {
            ApplicationUser? user = await _userManager.GetUserAsync(User);
            if (user is null) return Json(new { success = false, message = "User not found" });

            // Only rows whose OrganizationId equals the user's count, so another organization's
            // synonym gets the same reply as a missing id.
            bool exists = await _context.HeaderSynonyms.AnyAsync(s => s.Id == id && s.OrganizationId == user.OrganizationId);
            if (!exists)
                return Json(new { success = false, message = "Cannot delete built-in synonyms or synonym not found" });

            try
            {
                // The service receives only the id, so the check above is what limits deletion to
                // the user's organization.
                bool deleted = await _headerInterpretationService.DeleteSynonymAsync(id);
                if (!deleted)
                    return Json(new { success = false, message = "Cannot delete built-in synonyms or synonym not found" });
                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting synonym {Id}", id);
                return Json(new { success = false, message = "Error deleting synonym" });
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeletePreset(int id)
        {
            ApplicationUser? user = await _userManager.GetUserAsync(User);
            if (user is null) return Json(new { success = false, message = "User not found" });

            try
            {
                // Id and organization are matched in one query, so another organization's preset
                // reads as not found.
                PresetProperty? preset = await _context.PresetProperties
                    .FirstOrDefaultAsync(p => p.Id == id && p.OrganizationId == user.OrganizationId);
                if (preset is null)
                    return Json(new { success = false, message = "Preset not found" });

                // Remove only marks the entity; the delete runs at SaveChangesAsync, and any
                // failure there goes to the catch below.
                _context.PresetProperties.Remove(preset);
                await _context.SaveChangesAsync();
                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting preset {Id}", id);
                return Json(new { success = false, message = "Error deleting preset" });
            }
        }
    }
}

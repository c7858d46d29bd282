/*
 * Serves template lookups for pickers: a raw SQL list of current, undeleted templates ordered by
 * ancestry then name, and a JSON search endpoint that filters templates by search term, an
 * excluded id and the user's view rights, returning at most ten matches.
 */
using Flex.Core;
using Flex.Data;
using Flex.Helpers;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Flex.Controllers;

public partial class ItemTemplatesController : Controller
{
    private async Task<List<object>> LoadAllTemplateOptionsRawAsync()
    {
        // The left join keeps templates without a type, with null type name and colour, and
        // grouping by ancestry lets the ordering sort on it.
        return await QueryHelper.ExecuteListAsync(_connMgr, @"
                SELECT t.item_template_id, t.name, tt.name AS type_name, tt.color
                FROM flex.item_templates t
                LEFT JOIN flex.item_template_types tt ON tt.item_template_type_id = t.item_template_type_id
                WHERE t.deleted_at IS NULL AND t.is_current = TRUE
                GROUP BY t.ancestry, t.item_template_id, t.name, tt.name, tt.color
                ORDER BY t.ancestry, t.name");
    }

    [HttpGet]
    public async Task<IActionResult> SearchTemplates(string? term, int excludeId = 0)
    {
        var user = await _userManager.GetUserAsync(User);
        // Without a resolved user, the response is empty rather than JSON.
        if (user == null)
        {
            return new EmptyResult();
        }
        // Take(10) runs after filtering, so up to ten matches come back in the order LoadAll
        // returns them.
        return Json(
            (await LoadAll(null, null, null, null, e => term.RequiredAndContainsAny(
                    e.name,
                    (e.type_name as string)!,
                    (e.properties as List<ItemTemplateProperty>)!.Select(x => x.text!)
                ) && e.item_template_id != excludeId && user.CanViewTemplate(e)))
            .Take(10)
            .Select(e => new { id = e.item_template_id, name = e.name, type = e.type_name, color = e.color, }));
    }
}

/*
 * Builds the state drop-down for an organization. The blocked-state codes stored comma-separated
 * in its settings row are read and removed from a fixed 51-entry list of US states plus DC, which
 * sits behind an empty placeholder option. IsStateBlocked checks a code against a list fetched
 * earlier, so callers can load the blocked list once and test many codes without more queries.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public class StateService : IStateService
{
    private readonly ApplicationDbContext _context;

    public StateService(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<SelectListItem>> GetAvailableStatesAsync(int organizationId)
    {
        // Get blocked states from organization settings
        var blockedStates = await GetBlockedStatesAsync(organizationId);

        // Create all states and filter out blocked ones
        var availableStates = new List<SelectListItem>
        {
            new SelectListItem { Value = "", Text = "-- Select State --" }
        };

        // Entries keep AllStates order, and the text equals the code because each entry's name is
        // its code.
        availableStates.AddRange(
            AllStates
                .Where(s => !blockedStates.Contains(s.Code))
                .Select(s => new SelectListItem { Value = s.Code, Text = s.Name })
        );

        return availableStates;
    }

    public async Task<List<string>> GetBlockedStatesAsync(int organizationId)
    {
        var settings = await _context.OrganizationSettings
            .FirstOrDefaultAsync(s => s.OrganizationId == organizationId);

        // No settings row or an empty value means nothing is blocked.
        if (settings == null || string.IsNullOrEmpty(settings.BlockedStates))
        {
            return new List<string>();
        }

        // Split neither trims nor changes case, so codes must be stored exactly, as in "CA,NY";
        // "CA, NY" yields " NY", which matches nothing.
        return settings.BlockedStates.Split(',').ToList();
    }

    public bool IsStateBlocked(string stateCode, List<string> blockedStates)
    {
        // Matching is exact and case-sensitive, e.g. "ny" is not blocked by "NY".
        return blockedStates.Contains(stateCode);
    }

    // All 50 US states and DC
    private static readonly List<(string Code, string Name)> AllStates = new()
    {
        ("AL", "AL"),
        ("AK", "AK"),
        ("AZ", "AZ"),
        ("AR", "AR"),
        ("CA", "CA"),
        ("CO", "CO"),
        ("CT", "CT"),
        ("DE", "DE"),
        ("FL", "FL"),
        ("GA", "GA"),
        ("HI", "HI"),
        ("ID", "ID"),
        ("IL", "IL"),
        ("IN", "IN"),
        ("IA", "IA"),
        ("KS", "KS"),
        ("KY", "KY"),
        ("LA", "LA"),
        ("ME", "ME"),
        ("MD", "MD"),
        ("MA", "MA"),
        ("MI", "MI"),
        ("MN", "MN"),
        ("MS", "MS"),
        ("MO", "MO"),
        ("MT", "MT"),
        ("NE", "NE"),
        ("NV", "NV"),
        ("NH", "NH"),
        ("NJ", "NJ"),
        ("NM", "NM"),
        ("NY", "NY"),
        ("NC", "NC"),
        ("ND", "ND"),
        ("OH", "OH"),
        ("OK", "OK"),
        ("OR", "OR"),
        ("PA", "PA"),
        ("RI", "RI"),
        ("SC", "SC"),
        ("SD", "SD"),
        ("TN", "TN"),
        ("TX", "TX"),
        ("UT", "UT"),
        ("VT", "VT"),
        ("VA", "VA"),
        ("WA", "WA"),
        ("WV", "WV"),
        ("WI", "WI"),
        ("WY", "WY"),
        ("DC", "DC")
    };
}

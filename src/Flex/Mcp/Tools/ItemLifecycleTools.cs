using System.ComponentModel;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Flex.ViewModels.Items;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>
/// Write tool letting an MCP agent deactivate the member's items — retire a
/// wrong item number, an item group, or a catalogue entry — through the same
/// engine the Items page's Deactivate action uses.
/// </summary>
[McpServerToolType]
public sealed class ItemLifecycleTools
{
    private readonly IMcpCallerContext _caller;
    private readonly IItemBulkActionService _bulkActions;

    public ItemLifecycleTools(IMcpCallerContext caller, IItemBulkActionService bulkActions)
    {
        _caller = caller;
        _bulkActions = bulkActions;
    }

    [McpServerTool(Name = "deactivate_item", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description(
        "Deactivate (soft-delete) an item - the Items page's Deactivate and DELETE /api/v1/items/{id}: the item leaves the " +
        "catalogue and list_items/get_item, its physical inventory rows and history are untouched, and a user can restore it " +
        "from Items -> Deactivated Items in the app. A parent group that still contains active items is refused; repeat with " +
        "cascadeChildren=true to deactivate the group and its items together (each restorable individually). Confirm with the " +
        "user first. Requires ManageInventory. Attributed to the API key's creator. " +
        "Returns the item id and a confirmation (mentions cascaded children when any).")]
    public async Task<McpItemDeactivated> DeactivateItem(
        [Description("Item id from list_items.")] int itemId,
        [Description("For a parent group: true also deactivates its active child items instead of refusing (default false).")] bool cascadeChildren = false,
        CancellationToken ct = default)
    {
        // Permission is checked before the actor is resolved, so the deactivation is attributed to
        // the actor only after the permission check.
        _caller.RequirePermission("ManageInventory");
        ApplicationUser actor = await _caller.RequireActorAsync(ct);

        DeactivateTemplateResult result = await _bulkActions.DeactivateAsync(itemId, cascadeChildren, actor, ct);
        // Only NotFound and RequiresCascade become errors; every other outcome falls through and
        // is reported as a success carrying the service's own message.
        switch (result.Outcome)
        {
            case DeactivateTemplateOutcome.NotFound:
                throw new McpException("The requested item does not exist.");
            case DeactivateTemplateOutcome.RequiresCascade:
                // The service's refusal text is kept, and the appended hint tells the agent the
                // one parameter that turns this refusal into a cascade.
                throw new McpException(result.Message + " Repeat with cascadeChildren=true to deactivate the group and its items together.");
        }

        // The id echoes the caller's input rather than a value from the result; ChildCount is
        // reported as the number of cascaded children.
        return new McpItemDeactivated(itemId, result.ChildCount, result.Message);
    }
}

/// <summary>The deactivated item.</summary>
public sealed record McpItemDeactivated(
    int ItemId,
    int DeactivatedChildCount,
    string Message);

using Flex.Models;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Flex.ViewModels;

/// <summary>
/// The prefills the Create page is opened with (an item, a kit, a template, a job, the two ends);
/// <see cref="ToLocationTransferViewModel"/> turns them into the transfer form the page posts.
/// </summary>
public class CreateTransferViewModel
{
    public int SourceLocationId { get; set; }
    public int DestinationLocationId { get; set; }
    public int? ItemId { get; set; }
    public int Quantity { get; set; } = 1;
    public int? TemplateId { get; set; }
    public int? KitId { get; set; }
    public List<int> KitIds { get; set; } = new();
    public string? KitName { get; set; }
    public int? JobId { get; set; }

    public string? SourceLocationName { get; set; }
    public string? DestinationLocationName { get; set; }
    public string? ItemName { get; set; }

    public ModelStateDictionary ModelState { get; set; } = new();
    public List<Job> AvailableJobs { get; set; } = new();

    /// <summary>The transfer form with these prefills; a given item becomes its first line.</summary>
    public MultiItemTransferViewModel ToLocationTransferViewModel()
    {
        var form = new MultiItemTransferViewModel
        {
            SourceLocationId = SourceLocationId,
            SourceLocationName = SourceLocationName,
            DestinationLocationId = DestinationLocationId,
            DestinationLocationName = DestinationLocationName,
            TemplateId = TemplateId,
            KitId = KitId,
            KitName = KitName,
            JobId = JobId,
        };
        if (ItemId is int itemId)
        {
            form.SelectedItemIds.Add(itemId);
            form.Items.Add(new TransferItemViewModel { ItemId = itemId, ItemName = ItemName ?? "", Quantity = Quantity });
        }
        return form;
    }
}

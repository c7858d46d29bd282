/*
 * Records one modifier option chosen for a job item, storing the group and option names and a
 * per-unit upcharge on the row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

public class JobItemModifierSelection : ISyncable
{
    public int Id { get; set; }

    public int JobItemId { get; set; }
    public Guid? JobItemSyncId { get; set; }
    public virtual JobItem JobItem { get; set; } = null!;

    /// <summary>
    /// The option link is optional, but GroupName and OptionName are required, so the selection
    /// keeps its text even when no option row is linked.
    /// </summary>
    public int? ModifierOptionId { get; set; }
    public Guid? ModifierOptionSyncId { get; set; }
    public virtual ItemTemplateModifierOption? ModifierOption { get; set; }

    [Required, StringLength(100)]
    public string GroupName { get; set; } = null!;

    [Required, StringLength(150)]
    public string OptionName { get; set; } = null!;

    public decimal UnitUpcharge { get; set; }

    public int Quantity { get; set; } = 1;

    public bool IsDeleted { get; set; } = false;

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; } = 0;
    public bool IsPendingSync { get; set; } = false;
}

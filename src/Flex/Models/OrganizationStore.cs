using Flex.Models.Core;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

/// <summary>
/// Links a Store to an Organization. Users with StoreLocation permission scope
/// can see all locations belonging to the organization. This join entity allows
/// stores to opt in or out of being linked to a specific organization.
/// </summary>
[Table("OrganizationStores")]
public class OrganizationStore : BaseEntity
{
    /// <summary>
    /// The link between store and organization is its own row. Nothing here makes the
    /// organization/store pair unique.
    /// </summary>
    [Key]
    public int Id { get; set; }

    public int OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;

    /// <summary>
    /// Both keys are plain ints with required navigations, so a link always names an existing store
    /// and organization.
    /// </summary>
    public int StoreId { get; set; }
    public virtual Store Store { get; set; } = null!;

    /// <summary>Upon organization creation, the creator is auto-linked to their store.</summary>
    public bool CreatedOnFormation { get; set; }

    /// <summary>
    /// Set to UTC at construction time.
    /// </summary>
    public DateTime LinkedAsOf { get; set; } = DateTime.UtcNow;
}

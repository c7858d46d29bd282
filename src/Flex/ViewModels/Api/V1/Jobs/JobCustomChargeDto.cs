/*
 * Holds one custom job charge: its price, both discount figures and the effective price, all
 * carried as supplied.
 */
namespace Flex.ViewModels.Api.V1.Jobs;

public class JobCustomChargeDto
{
    public int Id { get; set; }
    public Guid SyncId { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public decimal Price { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal EffectivePrice { get; set; }
}

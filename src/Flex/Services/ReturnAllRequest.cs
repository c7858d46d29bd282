namespace Flex.Services
{
    /// <summary>
    /// Returns every item of a job or sales order (IItemReturnService.ReturnAllItemsAsync).
    /// </summary>
    public class ReturnAllRequest
    {
        public string EntityType { get; set; } = string.Empty;
        public int EntityId { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        /// <summary>Origin used instead of a deleted or unavailable source location.</summary>
        public int? OverrideLocationId { get; set; }
        public List<ServiceRefundEntry> ServiceLines { get; set; } = new();
    }

    /// <summary>
    /// Cancels a job or sales order and returns all its items (IItemReturnService.CancelAndReturnAllAsync).
    /// </summary>
    public class CancelAndReturnRequest
    {
        public string EntityType { get; set; } = string.Empty;
        public int EntityId { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public int OrganizationId { get; set; }
    }
}

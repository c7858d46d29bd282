namespace Flex.Services
{
    /// <summary>
    /// A billed labor or charge line of a job offered for refund in the return modal.
    /// </summary>
    public class RefundableServiceLine
    {
        /// <summary>"Labor" or "Charge".</summary>
        public string Type { get; set; } = string.Empty;
        /// <summary>LaborItem.Id or CustomCharge.Id, depending on Type.</summary>
        public int Id { get; set; }
        public string? Description { get; set; }
        /// <summary>The amount the invoice billed for the line.</summary>
        public decimal Amount { get; set; }
    }
}

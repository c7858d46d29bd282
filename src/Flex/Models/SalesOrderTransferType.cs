namespace Flex.Models
{
    /// <summary>
    /// Constants for Transfer.SalesOrderTransferType string values
    /// </summary>
    public static class SalesOrderTransferType
    {
        /// <summary>
        /// Stored as text on Transfer.SalesOrderTransferType.
        /// </summary>
        public const string Shipment = "Shipment";
        public const string Return = "Return";
        public const string Replacement = "Replacement";
    }
}

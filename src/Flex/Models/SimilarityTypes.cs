namespace Flex.Models
{
    /// <summary>
    /// Constants for SimilarityType string values.
    /// Used to classify the nature of a similarity relationship between items.
    /// </summary>
    public static class SimilarityTypes
    {
        /// <summary>
        /// Stored as text in SimilarityType; the exact strings must match the stored values.
        /// </summary>
        public const string Substitute = "Substitute";
        public const string Upgrade = "Upgrade";
        public const string Downgrade = "Downgrade";
        public const string Alternative = "Alternative";
        public const string Compatible = "Compatible";
    }
}

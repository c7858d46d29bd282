using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    /// <summary>
    /// Result of AI-powered assignment operation
    /// </summary>
    public class AssignmentResult
    {
        /// <summary>
        /// Filled in by assignment code. This type only holds the outcome.
        /// </summary>
        public int AssignedCount { get; set; }
        public int SkippedCount { get; set; }
        public List<string> Warnings { get; set; } = new();
        public List<string> Errors { get; set; } = new();
        public List<string> NewOptionsAdded { get; set; } = new();
        /// <summary>
        /// Derived from Errors alone. Warnings and skipped items still count as success.
        /// </summary>
        public bool Success => Errors.Count == 0;
    }

    /// <summary>
    /// Maps a custom property name to an existing list item ID
    /// </summary>
    public class PropertyMapping : Dictionary<string, int?>
    {
    }
}

using Microsoft.EntityFrameworkCore;

using Flex.Data;
using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// A surface's answer to the pricing pencil for one line.
    /// </summary>
    public class LinePricingStatus
    {
        /// <summary>
        /// True when the line's price was set by hand rather than resolved from the matrix.
        /// </summary>
        public bool IsManual { get; set; }

        /// <summary>
        /// IsConfigured can be true while IsManual is false, meaning the line's price comes from
        /// the pricing matrix.
        /// </summary>
        public bool IsConfigured { get; set; }

        /// <summary>
        /// The tooltip sentence.
        /// </summary>
        public string? TierLabel { get; set; }
    }
    /// <summary>
    /// Result of re-pairing one job against the pricing matrix.
    /// </summary>
    public class RepriceResult
    {
        /// <summary>
        /// Nothing else reported when set; LinesRepriced then counts whatever ids were added.
        /// </summary>
        public bool Frozen { get; set; }
        /// <summary>
        /// Derived from the list, so each changed job item should be added once; two entries for
        /// one id count as two.
        /// </summary>
        public int LinesRepriced => ChangedJobItemIds.Count;
        public List<int> ChangedJobItemIds { get; } = new();
    }
}

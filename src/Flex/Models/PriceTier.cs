using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    /// <summary>
    /// Defines pricing tiers for customers
    /// </summary>
    public enum PriceTier
    {
        /// <summary>
        /// Standard pricing - Regular retail pricing
        /// </summary>
        [Display(Name = "Standard")]
        Standard = 0,

        /// <summary>
        /// Silver tier - First level discount/special pricing
        /// </summary>
        [Display(Name = "Silver")]
        Silver = 1,

        /// <summary>
        /// Gold tier - Second level discount/special pricing
        /// </summary>
        [Display(Name = "Gold")]
        Gold = 2,

        /// <summary>
        /// Platinum tier - Highest level discount/special pricing
        /// </summary>
        [Display(Name = "Platinum")]
        Platinum = 3,

        /// <summary>
        /// Custom - Individually negotiated pricing
        /// </summary>
        [Display(Name = "Custom")]
        Custom = 4
    }
}
